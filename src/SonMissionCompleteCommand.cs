/*
 * Console command "son missioncomplete" that marks every SON mission complete in the current save.
 * It checks, in order: the exact arguments, the developer-console setting, inventory readiness, an
 * active single-player progression, and that no SON transaction or Manny phone handoff is running.
 * It then copies the planned tutorial and unlock state into the save, announces the change, and
 * resynchronizes Manny's dialogue and the tutorials. Any failure is shown as a console command
 * error and logged in full.
 */
using S1API.Console;

namespace BrateVo;

public sealed class SonMissionCompleteCommand : BaseConsoleCommand
{
   public override string CommandWord => "son";
   public override string CommandDescription => ModText.T("Complete all SON missions (requires EnableDeveloperConsole).");
   public override string ExampleUsage => "son missioncomplete";

   public override void ExecuteCommand(List<string> args)
   {
      try
      {
         if (!SonMissionCompleteRules.Matches(args)) throw new InvalidOperationException(ModText.T("Usage: son missioncomplete"));
         if (!ModConfig.Settings.EnableDeveloperConsole) throw new InvalidOperationException(ModText.T("EnableDeveloperConsole is false. Enable it in UserData/Strain-o-nator.cfg (General) or a compatible settings manager, then restart."));
         InventoryExchange.RequireReady();
         if (!SonProgression.Active)
            throw new InvalidOperationException(ModText.T("Load a single-player save before completing SON missions."));
         if (SonTransactions.Busy || SonMannySequence.OwnsPhone)
            throw new InvalidOperationException(ModText.T("Finish the current SON interaction before completing missions."));

         SonSave save = SonService.Save;
         // The plan is computed from the current save and game minute; only its Tutorials and
         // Unlock values are written back before listeners are notified.
         SonMissionCompleteRules.Completion saveState = SonMissionCompleteRules.Plan(save, SonService.GameMinute);
         save.Tutorials = saveState.Tutorials;
         save.Unlock = saveState.Unlock;
         SonService.NotifyChanged();
         SonProgressionHooks.Safe(SonMannySequence.EnsureDialogue);
         SonProgressionHooks.Safe(SonTutorials.Synchronize);
         Il2CppScheduleOne.Console.Log((Il2CppSystem.Object)(Il2CppSystem.String)ModText.T("All SON missions completed. Base-game missions are unchanged."), (UnityEngine.Object)null);
         BrateVoMod.Log.Msg("Developer console: all SON missions completed.");
      }
      catch (Exception error)
      {
         // Every rejection, including usage and configuration errors, ends up here: the player
         // sees the message and the mod log gets the full exception.
         Il2CppScheduleOne.Console.LogCommandError(error.Message);
         BrateVoMod.Log.Msg("son missioncomplete rejected: " + error);
      }
   }
}
