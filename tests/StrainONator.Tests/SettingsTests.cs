/*
 * Checks how SettingsFile writes, reads and guards the cfg: defaults are written with comments and
 * read back unchanged, bad values throw InvalidDataException, a legacy price is upgraded only
 * once, and a bad edit is replaced by the previous text. Each test gets its own temporary folder,
 * which Dispose deletes. The "ModConfig" collection makes xUnit run these tests one after another
 * with the other tests in that collection, because the last test changes
 * MelonEnvironment.UserDataDirectory and ModConfig.Settings, which are shared.
 */
using System.IO;
using BrateVo;
using MelonLoader.Utils;
using Xunit;

namespace StrainONator.Tests;

[Collection("ModConfig")]
public class SettingsTests : System.IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test has its own empty folder and never
    /// sees another test's cfg.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("son-settings-").FullName;
    private string Cfg => Path.Combine(_folder, SettingsFile.Filename);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void DefaultsAreWrittenWithCommentsAndParseBackUnchanged()
    {
        // The cfg does not exist yet, so LoadOrCreate writes the defaults; the text it returns
        // must match the file on disk exactly.
        var (settings, text) = SettingsFile.LoadOrCreate(Cfg, string.Empty);

        Assert.Equal(text, File.ReadAllText(Cfg));
        Assert.Contains("# Real seconds after both pours", text);
        ModSettings parsed = SettingsFile.Parse(text);
        foreach (SettingDefinition setting in SettingsCatalog.All)
        {
            // Each catalog entry is checked two ways: the loaded settings and the reparsed
            // settings agree, and both equal the entry's declared default.
            Assert.Equal(setting.Read(settings), setting.Read(parsed));
            Assert.Equal(setting.Default, setting.Read(parsed));
        }
    }

    /// <summary>
    /// The four rows cover a zero processing time, a fee with a fraction of a cent, a language the
    /// code does not know, and a departure hour of 22.
    /// </summary>
    [Theory]
    [InlineData("Strain-o-nator_Processing", "ChemicalRefineryProcessingSeconds", "0.0")]
    [InlineData("Strain-o-nator_Strains", "RegistrationFee", "10.005")]
    [InlineData("Strain-o-nator_General", "Language", "\"French\"")]
    [InlineData("Strain-o-nator_Shipping", "DepartureHour", "22")]
    public void OutOfRangeFractionalCentOrUnknownValuesAreRefused(string section, string key, string value)
    {
        // The replacement puts the bad value right after "key = " and pushes the old value onto a
        // new line that starts with "#", so the key keeps only the injected value.
        string text = SettingsFile.Render(new ModSettings()).Replace(
            "\n" + key + " = ", "\n" + key + " = " + value + "\n#", System.StringComparison.Ordinal);
        // The section header must be in the rendered text, so the parse fails because of the value
        // and not because a section is missing.
        Assert.Contains(section, text);

        Assert.Throws<InvalidDataException>(() => SettingsFile.Parse(text));
    }

    [Fact]
    public void LegacyPricesAreUpgradedOnceAndLaterEditsKept()
    {
        // The file holds only the one old price; loading it turns 3600.0 into 2312.5.
        File.WriteAllText(Cfg, "[Strain-o-nator_Equipment]\nChemicalRefineryPrice = 3600.0\n");
        var (upgraded, text) = SettingsFile.LoadOrCreate(Cfg, string.Empty);
        Assert.Equal(2312.5m, upgraded.ChemicalRefineryPrice);

        // After the upgrade, writing 3600.0 back by hand is kept on the next load, so the upgrade
        // does not run again over the player's edit.
        File.WriteAllText(Cfg, text.Replace("ChemicalRefineryPrice = 2312.5", "ChemicalRefineryPrice = 3600.0"));
        Assert.Equal(3600m, SettingsFile.LoadOrCreate(Cfg, string.Empty).Settings.ChemicalRefineryPrice);
    }

    [Fact]
    public void ABadEditIsRejectedAndThePreviousTextRestored()
    {
        string previous = SettingsFile.LoadOrCreate(Cfg, string.Empty).Text;
        File.WriteAllText(Cfg, previous.Replace("VerboseLogging = false", "VerboseLogging = 3"));

        // A number where a boolean belongs makes AcceptOrRestore throw and put the previous text
        // back in the file.
        Assert.Throws<InvalidDataException>(() => SettingsFile.AcceptOrRestore(Cfg, previous));
        Assert.Equal(previous, File.ReadAllText(Cfg));

        // An edit made through WithBypassSONRequirements is accepted, and the parsed settings it
        // returns carry the new value.
        File.WriteAllText(Cfg, SettingsFile.WithBypassSONRequirements(previous, true));
        Assert.True(SettingsFile.AcceptOrRestore(Cfg, previous).BypassSONRequirements);
    }

    [Fact]
    public void ASettingsManagerSaveAppliesTheBypassAtOnceAndABadEditIsRestored()
    {
        // Kept so the finally block can restore the shared directory for later tests.
        string previous = MelonEnvironment.UserDataDirectory;
        try
        {
            MelonEnvironment.UserDataDirectory = _folder;
            // Load reads or creates the cfg in the redirected directory, which is the same file
            // Cfg points to.
            ModConfig.Load();
            string loaded = File.ReadAllText(Cfg);
            var mod = new BrateVoMod();

            File.WriteAllText(Cfg, loaded.Replace("BypassSONRequirements = false", "BypassSONRequirements = true"));
            mod.OnPreferencesSaved(Cfg);
            Assert.True(ModConfig.Settings.BypassSONRequirements);

            string accepted = File.ReadAllText(Cfg);
            Assert.Contains("DeliveryHour = 22", accepted);
            // DeliveryHour 24 is refused: the save handler puts back the accepted text and keeps
            // the settings already applied, including the bypass.
            File.WriteAllText(Cfg, accepted.Replace("DeliveryHour = 22", "DeliveryHour = 24"));
            mod.OnPreferencesSaved(Cfg);
            Assert.Equal(accepted, File.ReadAllText(Cfg));
            Assert.True(ModConfig.Settings.BypassSONRequirements);
        }
        finally
        {
            MelonEnvironment.UserDataDirectory = previous;
            // Resets the shared settings so later tests in the collection start from the defaults.
            ModConfig.Settings = new ModSettings();
        }
    }
}
