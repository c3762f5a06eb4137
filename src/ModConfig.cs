/*
 * Keeps the mod's settings and the cfg text they came from as shared static state. Load fills both
 * from the cfg in MelonLoader's user data folder, and Saved re-reads that file after an outside
 * save. Until Load has run, Text is null and Saved returns at once.
 */
using MelonLoader;
using MelonLoader.Utils;

namespace BrateVo
{
    /// <summary>Strain-o-nator.cfg in MelonLoader's UserData folder, loaded once at start.</summary>
    internal static class ModConfig
    {
        internal static ModSettings Settings { get; set; } = new();
        internal static string Text { get; set; }
        internal static string Path => System.IO.Path.Combine(
            MelonEnvironment.UserDataDirectory, SettingsFile.Filename);

        internal static void Load()
        {
            (Settings, Text) = SettingsFile.LoadOrCreate(
                Path, string.Empty, message => MelonLogger.Msg(message));
        }
    }

    /// <summary>A settings manager saved the cfg: keep a valid edit, restore the previous text otherwise.</summary>
    internal static class SettingsPreferences
    {
        internal static void Saved(string filepath)
        {
            // Full paths are compared ordinally, so a save of any other file is ignored, and so is
            // this file spelled with different casing.
            if (ModConfig.Text == null || !string.Equals(System.IO.Path.GetFullPath(filepath),
                    System.IO.Path.GetFullPath(ModConfig.Path), System.StringComparison.Ordinal))
            {
                return;
            }
            try
            {
                ModSettings accepted = SettingsFile.AcceptOrRestore(ModConfig.Path, ModConfig.Text);
                // This method copies only the bypass flag from the accepted settings; every other
                // live value stays as it was loaded.
                ModConfig.Settings.BypassSONRequirements = accepted.BypassSONRequirements;
                // Text is re-read so that a later console command edits the file as it now stands,
                // whether the edit was kept or restored.
                ModConfig.Text = System.IO.File.ReadAllText(ModConfig.Path);
            }
            catch (System.IO.InvalidDataException exception)
            {
                MelonLogger.Warning(exception.Message);
            }
        }
    }
}
