/*
 * Provides the developer console command "start son" and the rules it relies on. ExecuteCommand
 * checks the argument, the EnableDeveloperConsole setting, and that a save and the rank manager
 * are loaded, then hands over to SonStartSequence. Any exception is shown as a console error and
 * logged in full to the mod log. StartIntroduction raises the player to the configured minimum
 * rank by adding exactly the missing XP. It then sends the intro invite, syncs dialogue and
 * tutorials, and reports which step the player has reached.
 */
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;
using S1API.Console;
using S1API.Leveling;
using UnityEngine;
using GameConsole = Il2CppScheduleOne.Console;

namespace BrateVo;

/// <summary>Starts unlock gates without granting an account, debt, license, cash, or phone item.</summary>
public static class SonDeveloperRules
{
    /// <summary>Returns the additional experience needed to meet the required cumulative total.</summary>
    public static int RequiredXP(int current, int required)
    {
        if (current < 0 || required < 0) throw new ArgumentOutOfRangeException(nameof(current));
        // For current 900 and required 1200 this returns 300; a player already at or above the
        // total needs 0.
        return Math.Max(0, required - current);
    }

    /// <summary>Marks an uninvited unlock as qualified and invited when the gate is enabled.</summary>
    public static SonUnlockProgress Start(SonUnlockProgress progress, bool enabled, long gameMinute)
    {
        SonUnlockRules.Validate(progress);
        if (!enabled) throw new InvalidOperationException(ModText.T("Set EnableDeveloperConsole to true in Strain-o-nator.cfg or a compatible settings manager, then restart the game."));
        if (gameMinute < 0) throw new ArgumentOutOfRangeException(nameof(gameMinute));
        // Progress that is already invited is returned unchanged, and an existing qualification
        // minute is kept rather than overwritten.
        return progress.Invited ? progress : progress with
        {
            QualifiedAtMinute = progress.QualifiedAtMinute ?? gameMinute,
            Invited = true
        };
    }
}

/// <summary>Console command that advances missions, unlocks shop items and starts SON.</summary>
public sealed class SonDeveloperCommand : BaseConsoleCommand
{
    public override string CommandWord => "start";

    public override string CommandDescription =>
        ModText.T("Advance missions to the warehouse, unlock shop items and start SON (requires EnableDeveloperConsole).");

    public override string ExampleUsage => "start son";

    public override void ExecuteCommand(List<string> args)
    {
        try
        {
            // Exactly one argument is accepted, compared case-insensitively, so "start SON" works
            // but "start son now" does not.
            if (args.Count != 1 || !args[0].Equals("son", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(ModText.T("Usage: start son"));
            if (!ModConfig.Settings.EnableDeveloperConsole)
                throw new InvalidOperationException(ModText.T("EnableDeveloperConsole is false. Enable it in UserData/Strain-o-nator.cfg (General) or a compatible settings manager, then restart."));
            InventoryExchange.RequireReady();
            if (!SonProgression.Active)
                throw new InvalidOperationException(ModText.T("Load a single-player save before starting SON."));
            if (!LevelManager.Exists)
                throw new InvalidOperationException(ModText.T("The game's rank manager is not ready."));

            SonStartSequence.Start();
        }
        catch (Exception exception)
        {
            // The console shows only the message, while the mod log receives the whole exception.
            GameConsole.LogCommandError(exception.Message);
            BrateVoMod.Log.Msg("start son rejected: " + exception);
        }
    }

    internal static void StartIntroduction()
    {
        // Precondition checks complete before any irreversible rank/unlock change.
        var requiredRank = new FullRank((Rank)SonService.Settings.MinimumRank, SonService.Settings.MinimumRankTier);
        if (LevelManager.CurrentRank < requiredRank)
        {
            int required = LevelManager.GetTotalXPForRank(requiredRank);
            int additional = SonDeveloperRules.RequiredXP(LevelManager.TotalXP, required);
            // A lower rank with no XP gap means the two values disagree, so this throws before
            // AddXP changes anything.
            if (additional == 0)
                throw new InvalidOperationException(ModText.T("The game's rank and XP disagree. Rank was not changed."));
            LevelManager.AddXP(additional);
            // XP has already been added when this throws, so the message reports the rank change
            // as pending rather than failed.
            if (LevelManager.CurrentRank < requiredRank)
                throw new InvalidOperationException(ModText.T("Rank update is still pending. Run start son again once it finishes."));
        }

        // Progress is read before Invite, so the Registered and PhoneInstalled branches describe
        // the earlier state, while the Invited branch reads the save again to see the invite's
        // effect.
        SonUnlockProgress progress = SonService.Save.Unlock;
        SonIntroMix.Invite(true);
        SonMannySequence.EnsureDialogue();
        SonTutorials.Synchronize();
        SonService.NotifyChanged();
        // Messages are tested in order: registered, installed, invited, then whether the developer
        // intro tutorial key has been recorded.
        string message = progress.Registered ? ModText.T("SON is already registered. Existing progress was preserved.")
            : progress.PhoneInstalled ? ModText.T("SON is installed. Open the app to register.")
            : SonService.Save.Unlock.Invited ? ModText.T("Read Manny's message, then bring him your phone.") :
            SonService.Save.Tutorials.ContainsKey("son.intro.developer")
                ? ModText.T("Waiting for Manny's conversation to receive the introduction. It will retry automatically.")
                : ModText.T("Buy a Mixing Station Mk1 or Mk2 and create a new strain with three or more mixers to receive Manny's introduction.");
        GameConsole.Log((Il2CppSystem.String)message, null);
        BrateVoMod.Log.Msg("Developer console: " + message);
    }
}
