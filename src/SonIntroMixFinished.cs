/*
 * Harmony prefix and postfix around the mixing station's output RPC that mark the three-step mix
 * as done. The prefix snapshots the input product, the output count and the depth the result would
 * have. The postfix compares against that snapshot once the output exists.
 */
using HarmonyLib;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.ObjectScripts;

namespace BrateVo;

[HarmonyPatch(typeof(MixingStation), nameof(MixingStation.RpcLogic___TryCreateOutputItems_2166136261))]
static class SonIntroMixFinished
{
    /// <summary>
    /// Yields null, which skips the postfix check, unless the player is neither invited nor done
    /// mixing, the station is a mixer and the input product is reachable from a known base.
    /// </summary>
    private static void Prefix(MixingStation __instance, out Receipt __state) =>
        __state = SonProgressionHooks.Try(() =>
            !SonTransactions.Saving && !SonService.Save.Unlock.Invited && !SonIntroMix.Mixed &&
            __instance.NPCUserObject == null &&
            SonIntroMixRules.Mixer(__instance.ItemInstance?.Definition.ID ?? "") &&
            __instance.CurrentMixOperation is { Quantity: >= 1 } op &&
            !NativeGeneticsMixing.Handles(op) &&
            SonIntroMix.Depth(op.ProductID) is var depth && depth >= 0
                ? new Receipt(op.ProductID, __instance.OutputSlot.Quantity, depth + 1)
                : null);

    private static void Postfix(MixingStation __instance, Receipt __state) =>
        SonProgressionHooks.Safe(() =>
        {
            // Requires the output stack to have grown with a different product. The output's depth
            // is recomputed because a shorter path may exist: an input at depth 2 gives a receipt
            // of 3, but an output already reachable in one step fails.
            if (!SonTransactions.Saving && __state != null && __state.Depth >= 3 &&
                __instance.OutputSlot.Quantity > __state.Quantity &&
                __instance.OutputSlot.ItemInstance?.Definition.TryCast<ProductDefinition>() is { } output &&
                output.ID != __state.Input && SonIntroMix.Depth(output.ID) >= 3)
            {
                SonService.Save.Tutorials["son.intro.threemix"] = 1;
                SonService.NotifyChanged();
                SonTutorials.Synchronize();
            }
        });

    internal sealed record Receipt(string Input, int Quantity, int Depth);
}
