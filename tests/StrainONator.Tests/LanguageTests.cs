/*
 * Points MelonLoader's user data at a temp folder, writes a settings file that picks Spanish, and
 * loads the mod's config from it. ModText.T then must translate listed texts, use the second
 * argument to choose among texts with the same English, and return unlisted texts unchanged;
 * ModText.F must translate an interpolated template with its values kept. The finally block
 * restores the folder and default settings, since they are global.
 */
using System.IO;
using BrateVo;
using MelonLoader.Utils;
using Xunit;

namespace StrainONator.Tests;

/// <summary>
/// Tests sharing this collection never run in parallel, which matters because they change global
/// config state.
/// </summary>
[Collection("ModConfig")]
public class LanguageTests
{
    [Fact]
    public void SpanishComesFromSpanishTextAndUnlistedTextsStayEnglish()
    {
        string folder = Directory.CreateTempSubdirectory("son-language-").FullName;
        // The previous folder is kept so that later tests see the usual user data path.
        string previous = MelonEnvironment.UserDataDirectory;
        try
        {
            MelonEnvironment.UserDataDirectory = folder;
            // Only the General section's Language key is set; every other setting keeps its
            // default.
            File.WriteAllText(Path.Combine(folder, SettingsFile.Filename),
                "[Strain-o-nator_General]\nLanguage = \"Spanish\"\n");
            ModConfig.Load();

            Assert.Equal("Siguiente", ModText.T("Next"));
            // "Account" picks a different translation of "Registered" than the one without it.
            Assert.Equal("Registro completado", ModText.T("Registered", "Account"));
            Assert.Equal("Registrados", ModText.T("Registered"));
            Assert.Equal("Not a listed text.", ModText.T("Not a listed text."));
            Assert.Equal("Uso: max dealerfriends | max supplierfriends",
                ModText.T("Usage: max dealerfriends | max supplierfriends"));
            string name = "Base Pseudo", quantity = "3";
            // The template is matched with its values in place of the holes, and the same values
            // are put back into the Spanish text.
            Assert.Equal("Base Pseudo - Agrega 3 a tu inventario.",
                ModText.F($"{name} - Adds {quantity} to your inventory."));
            Assert.True(ModText.Is("Siguiente", "Next"));
        }
        finally
        {
            MelonEnvironment.UserDataDirectory = previous;
            // Fresh default settings replace the Spanish ones loaded above.
            ModConfig.Settings = new ModSettings();
            Directory.Delete(folder, true);
        }
    }
}
