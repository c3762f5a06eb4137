/*
 * Turns finished station output into tutorial steps. A completed native mix reports the
 * mixing-finished step for the strain in the output slot, and for meth also the prototype step. On
 * the chemistry station, the prefix records the completed cook's product ID and the output
 * quantity before finalization. The postfix queues that record under the station pointer, and
 * Update reports the liquid step once output of that product rises and the strain is registered.
 * Records expire after 15 seconds of game time, and Clear drops them all.
 */
using HarmonyLib;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using BrateVo;
using UnityEngine;

namespace BrateVo;

internal static class SonTutorialNativeMixing
{
    internal static void Completed(MixingStation station, MixOperation operation)
    {
        SonProgressionHooks.Safe(() =>
        {
            // Acts only once the operation has left the station and output exists. An output item
            // with no known strain reports nothing.
            if (operation == null || station.CurrentMixOperation != null || station.OutputSlot.Quantity <= 0) return;
            var strain = SonProgressionHooks.Strain(station.OutputSlot.ItemInstance?.Definition.ID);
            if (strain == null) return;
            SonProgression.NotifyStep("mixing.finished", strain.Kind);
            if (strain.Kind == StrainKind.Meth) SonProgression.NotifyStep("prototype.produced", strain.Kind);
        });
    }
}

[HarmonyPatch(typeof(ChemistryStation), nameof(ChemistryStation.RpcLogic___FinalizeOperation_2166136261))]
internal static partial class SonTutorialChemistryOutput
{
    /// <summary>
    /// Keyed by station pointer, so a later finalize on the same station replaces its earlier
    /// record.
    /// </summary>
    private static readonly Dictionary<nint, Output> Pending = [];

    internal sealed record Output(ChemistryStation Station, nint Operation, string Id, int Before, float Expires);

    /// <summary>
    /// Yields null when there is no operation, it is incomplete, or the recipe lacks a product ID,
    /// so the postfix queues nothing.
    /// </summary>
    private static void Prefix(ChemistryStation __instance, out Output? __state) => __state = SonProgressionHooks.Try(() =>
    {
        var operation = __instance.CurrentCookOperation;
        var id = operation?.Recipe?.Product?.Item?.ID;
        return operation == null || !operation.IsComplete() || id == null ? null :
            new Output(__instance, operation.Pointer, id, __instance.OutputSlot.Quantity, Time.time + 15f);
    });

    private static void Postfix(ChemistryStation __instance, Output? __state) => SonProgressionHooks.Safe(() =>
    {
        if (__state == null) return;
        Pending[__instance.Pointer] = __state;
        // Checked at once because finalization has already run. An unmet record stays queued for
        // later Update calls.
        Update();
    });

    // Registered pseudo cooked into its liquid counts once the liquid lands in the station's output.
    internal static void Update()
    {
        // Iterates a snapshot because entries are removed inside the loop.
        foreach (var (key, pending) in Pending.ToArray())
        {
            try
            {
                if (pending.Station == null || pending.Station.IsDestroyed || Time.time > pending.Expires) { Pending.Remove(key); continue; }
                var slot = pending.Station.OutputSlot;
                // With Before at 2, the output must reach 3 or more of the same product ID. A
                // different item or an unchanged count leaves the record queued.
                if (slot.Quantity <= pending.Before || slot.ItemInstance?.Definition.ID != pending.Id) continue;
                Pending.Remove(key);
                var strain = SonProgressionHooks.Strain(pending.Id);
                // The record is consumed even when the strain is unknown or unregistered, so such
                // output never reports.
                if (strain != null && StrainPersistence.Data.Registered.Contains(strain.Key))
                    SonProgression.NotifyStep("meth.liquid", strain.Kind);
            }
            catch (Exception e) { Pending.Remove(key); SonProgressionHooks.Report("chemistry output", e); }
        }
    }

    internal static void Clear() => Pending.Clear();
}
