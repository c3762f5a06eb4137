/*
 * Starts the example host in a child process for each test, runs console commands through Run, and
 * checks the log it returns, then the cfg or save files the host leaves behind. ExampleHost can be
 * started with settings such as ExampleHost.Developer or a preset ModSettings; with no settings,
 * the first run has no cfg at all.
 */
using System.IO;
using System.Linq;
using BrateVo;
using Xunit;

namespace StrainONator.Tests;

// The jobs that the console can drive, through the example host in a child process: what the player sees, then the cfg/save/world.
public class StartTests
{
    [Fact] // Job 1
    public void TheFirstStartWritesTheDefaultCfgAndTheNextLoadsItsDeveloperSettings()
    {
        using var host = new ExampleHost();
        string first = host.Run("give strainonator.filter");

        // The first run writes the missing cfg and loads, but refuses the give command because the
        // developer console is off.
        Assert.Contains("Missing config created with current defaults", first);
        Assert.Contains("Loaded. Beta V 0.1.2 single-player build.", first);
        Assert.Contains("Command error: EnableDeveloperConsole is false.", first);
        string cfg = File.ReadAllText(host.Cfg);
        // The written cfg must match the rendered defaults exactly.
        Assert.Equal(SettingsFile.Render(new ModSettings()), cfg);

        File.WriteAllText(host.Cfg, cfg.Replace("EnableDeveloperConsole = false", "EnableDeveloperConsole = true")
            .Replace("VerboseLogging = false", "VerboseLogging = true"));
        // After the console and verbose logging are switched on in the file, the next run loads
        // them: it creates no cfg and carries out the give.
        string second = host.Run("give strainonator.filter");

        Assert.DoesNotContain("Missing config", second);
        Assert.Contains("Restored 0 strain definitions", second);
        Assert.Contains("Added 1x Heisenberg-O-Nator to inventory", second);
    }

    [Fact] // Job 2
    public void TheBypassCommandSavesItsSettingWithoutTheDeveloperConsole()
    {
        using var host = new ExampleHost(new ModSettings { BypassSONRequirements = true });
        string before = File.ReadAllText(host.Cfg);
        // This host is not started with ExampleHost.Developer, yet the bypass command still works
        // and saves its setting.
        string log = host.Run("bypasssonrequirements false");

        Assert.Contains("SON requirements bypass disabled and saved.", log);
        // Only the bypass line in the cfg changes.
        Assert.Equal(before.Replace("BypassSONRequirements = true", "BypassSONRequirements = false"), File.ReadAllText(host.Cfg));
    }

    [Fact] // Job 4
    public void HelpListsTheSonCommandsAndGiveAddsModItemsButRefusesUnknownOnes()
    {
        using var host = new ExampleHost(ExampleHost.Developer);
        // One command lists help, one gives a known item code and one gives an unknown code.
        string log = host.Run("help son", "give Basepseudo 2", "give nosuchthing 2");

        Assert.Contains("\nstart son - Completes missions up to Warehouse unlock.", log);
        Assert.Contains("\nunlock all s&d - Unlocks all suppliers and dealers.", log);
        Assert.Contains("Added 2x Base Pseudo to inventory", log);
        Assert.Contains("Command error: Unrecognized item code 'nosuchthing'", log);
    }

    [Fact] // Job 4
    public void MaxAndUnlockBefriendTheDealerAndSupplierAndTheirCustomersOnce()
    {
        using var host = new ExampleHost(ExampleHost.Developer);
        // "max dealerfriends" runs again after the others so the last line can show nothing
        // changes the second time.
        string log = host.Run("max dealerfriends", "max supplierfriends", "unlock all s&d", "max dealerfriends");

        Assert.Contains("Friendship set to 100%: 1 dealers (1 updated). Connected customers: 1 (1 unlocked, 1 friendships updated).", log);
        Assert.Contains("Friendship set to 100%: 1 suppliers (1 updated). Supplier unlock requests: 1. Connected customers: 1 (1 unlocked,", log);
        Assert.Contains("Supplier/dealer unlock complete: 1 native unlock requests, 1 already unlocked.", log);
        // The end of the log belongs to the repeated command: 0 dealers updated and 0 customers
        // unlocked.
        Assert.EndsWith("1 dealers (0 updated). Connected customers: 1 (0 unlocked, 0 friendships updated). Recruitment and assignments were not changed.",
            log.TrimEnd());
    }

    [Fact] // Job 14
    public void FreeOnatorsComeByVanToTheBarnDockOnceSonIsUnlocked()
    {
        using var host = new ExampleHost(ExampleHost.Developer);
        // The first request comes before "son missioncomplete" and is refused; the second one,
        // made after it, is delivered to the dock.
        string log = host.Run("give onators barn", "son missioncomplete", "give onators barn");

        Assert.Contains("Command error: Complete Manny's introduction and register in SON first.", log);
        Assert.Contains("using dock arrival", log);
        Assert.Contains("Free Onator supplies requested for Barn. The van is ready at the loading dock.", log);
        // Exactly one intent receipt is written under Modded/SonShipping, and it records no bank
        // change because the supplies are free.
        string receipt = Assert.Single(Directory.GetFiles(Path.Combine(host.Save, "Modded", "SonShipping"), "*.son-intent.json"));
        Assert.Contains("\"BankDeltaCents\":0,", File.ReadAllText(receipt));
    }

    [Fact] // Job 15
    public void StartSonCompletesOneMissionASecondUpToMannysMessage()
    {
        using var host = new ExampleHost(ExampleHost.Developer);
        // The log is split on the echoed command, so runs[0] is the text before the first command
        // and runs[1] through runs[7] are the seven calls.
        string[] runs = host.Run(Enumerable.Repeat("start son", 7).ToArray()).Split("> start son");

        Assert.Contains("start son: advancing missions to the warehouse.", runs[1]);
        // A second call while the first is still advancing is refused.
        Assert.Contains("Command error: start son is already running.", runs[2]);
        // Manny's prompt has not appeared by the fourth call, appears by the sixth, and is still
        // shown on the seventh.
        Assert.DoesNotContain("Read Manny's message", runs[4]);
        Assert.Contains("Read Manny's message, then bring him your phone.", runs[6]);
        Assert.Contains("Read Manny's message, then bring him your phone.", runs[7]);
    }
}
