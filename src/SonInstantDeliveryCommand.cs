/*
 * Intercepts console submissions with a Harmony prefix to handle "set sondeliveriesinstant
 * true/false" before the game processes it. Handle returns true for commands it does not
 * recognise, so the game runs them. It returns false for its own command, whether applied or
 * rejected, so the game's handler is skipped.
 */
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;

using System.Collections.Generic;
using HarmonyLib;
using GameConsole = Il2CppScheduleOne.Console;

namespace BrateVo;

internal static class SonInstantDeliveryCommand
{
    internal static bool Handle(IReadOnlyList<string> args)
    {
        int mode = SonConsoleRules.InstantDeliveryMode(args);
        // Mode 0 means the command is not this one; a negative mode means malformed input, 1
        // enables instant deliveries, and any other positive value disables them.
        if (mode == 0) return true;
        try
        {
            if (mode < 0)
                throw new InvalidOperationException(
                    ModText.T("Usage: set sondeliveriesinstant true/false"));
            if (!ModConfig.Settings.EnableDeveloperConsole)
                throw new InvalidOperationException(ModText.T(
                    "EnableDeveloperConsole is false. Enable it in UserData/Strain-o-nator.cfg and restart."));
            InventoryExchange.RequireReady();
            if (!SonProgression.Active || !SonService.Ready
                || !SonTransactions.PersistenceConfigured)
                throw new InvalidOperationException(ModText.T(
                    "Load a single-player save before changing SON delivery times."));
            SonTransactions.RequireStationIdle();
            // Changing the flag during an exchange or save is refused; the flag lives in the save
            // data, so it persists only once the game is saved.
            if (SonShipping.Busy || SonTransactions.Saving)
                throw new InvalidOperationException(ModText.T(
                    "Wait for the current exchange or save to finish."));

            SonService.Save.DeliveriesInstant = mode == 1;
            // Notifies shipping that travel settings changed; the console text says only new
            // bookings use normal times after disabling.
            SonShipping.TravelChanged();
            GameConsole.Log((Il2CppSystem.String)(mode == 1
                ? ModText.T("Instant SON deliveries enabled for this save. Delivery waits and shipping hours are bypassed. Normal charges and parking checks still apply. Save the game to keep this setting.")
                : ModText.T("Instant SON deliveries disabled for this save. New bookings use normal shipping times. Save the game to keep this setting.")), null);
        }
        catch (Exception exception)
        {
            GameConsole.LogCommandError(exception.Message);
        }
        return false;
    }
}

[HarmonyPatch(typeof(GameConsole), "SubmitCommand",
    typeof(Il2CppSystem.Collections.Generic.List<string>))]
internal static class SonInstantDeliveryPatch
{
    /// <summary>
    /// Priority 800 equals Harmony's Priority.First, so this prefix runs ahead of lower-priority
    /// prefixes; a null list lets the original method run.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(800)]
    private static bool Prefix(Il2CppSystem.Collections.Generic.List<string> __0)
        => __0 is null || SonInstantDeliveryCommand.Handle(__0.ToArray());
}
