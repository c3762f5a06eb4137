/*
 * Harmony patches and capture/complete hook pairs watch inventory gestures, slot edits, seed batch
 * steps, refinery pours and receiver use, and report tutorial steps through
 * SonProgression.NotifyStep. Each pair snapshots state before the original method runs, using
 * SonProgressionHooks.Try, and compares it afterwards inside Safe. A step fires only on a
 * transition seen across one call. The transfer gesture opens a SonTutorialTransfers gesture, slot
 * mutations feed it through Before, and the finalizer closes it along with any exception.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using UnityEngine;
namespace BrateVo;

[HarmonyPatch]
static class SonTutorialTransferGesture
{
    /// <summary>
    /// AccessTools.Method resolves each of the six ItemUIManager methods by name alone.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods() { foreach (string name in new[] { nameof(ItemUIManager.SlotClicked), nameof(ItemUIManager.ControllerQuickMoveSlot), nameof(ItemUIManager.ControllerQuickMoveSlotSingle), nameof(ItemUIManager.EndDrag), nameof(ItemUIManager.Update), nameof(ItemUIManager.LateUpdate) }) yield return AccessTools.Method(typeof(ItemUIManager), name); }
    /// <summary>
    /// Priority 800 puts this prefix ahead of lower-priority prefixes, so the gesture is opened
    /// before they run.
    /// </summary>
    [HarmonyPriority(800)]
    static void Prefix(ItemUIManager __instance, MethodBase __originalMethod, object[] __args, out SonTutorialTransfers.Gesture? __state)
    {
        // The frame flag marks the per-frame Update and LateUpdate calls; commit is true when
        // either mouse button was pressed or released this frame.
        bool frame = __originalMethod.Name is nameof(ItemUIManager.LateUpdate) or nameof(ItemUIManager.Update), commit = Input.GetMouseButtonDown(0) || Input.GetMouseButtonUp(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonUp(1);
        // Poll only around a drag/hover; an empty idle LateUpdate cannot contribute evidence.
        __state = frame && (!commit || __instance.draggedSlot == null && __instance.HoveredSlot == null) ? null
            : SonProgressionHooks.Try(() => SonTutorialTransfers.Begin(__instance));
        // For the click and quick-move methods, the first argument is the clicked ItemSlotUI, and
        // its slot is recorded before the original changes it. Update and LateUpdate take no
        // arguments, so nothing is recorded for them.
        if (__state != null && __args.FirstOrDefault() is ItemSlotUI target) SonProgressionHooks.Safe(() => SonTutorialTransfers.Before(target.assignedSlot));
    }
    /// <summary>
    /// The finalizer runs even when the original throws, and End receives that exception. It also
    /// receives a null state when no gesture was opened.
    /// </summary>
    static void Finalizer(SonTutorialTransfers.Gesture? __state, Exception? __exception)
    {
        // If End itself fails, Clear drops the gesture so its evidence cannot carry into the next
        // one.
        try { SonTutorialTransfers.End(__state, __exception); } catch (Exception ex) { SonTutorialTransfers.Clear(); SonProgressionHooks.Report("tutorial transfer", ex); }
    }
}

[HarmonyPatch]
static class SonTutorialSlotMutation
{
    /// <summary>
    /// Before sees the slot's contents ahead of each set, quantity change or clear.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods() { foreach (string name in new[] { nameof(ItemSlot.SetStoredItem), nameof(ItemSlot.ChangeQuantity), nameof(ItemSlot.ClearStoredInstance) }) yield return AccessTools.Method(typeof(ItemSlot), name); }
    static void Prefix(ItemSlot __instance) => SonProgressionHooks.Safe(() => SonTutorialTransfers.Before(__instance));
}

static class SonTutorialTrashReleased
{
    /// <summary>
    /// An already released or missing batch yields null, so Completed has nothing to compare.
    /// </summary>
    internal static void Capture(ReGeneRuntime __instance, out ReGeneBatch? __state) => __state = SonProgressionHooks.Try(delegate { var b = __instance.Save.Batch; return b == null || b.TrashReleased ? null : b; });
    internal static void Completed(ReGeneBatch? __state) => SonProgressionHooks.Safe(delegate
    {
        // The captured batch is the same object, so a TrashReleased that flipped to true during
        // the call is visible here.
        if (__state?.TrashReleased != true) return;
        var record = StrainPersistence.Data.Strains.FirstOrDefault(s => s.Key == __state.RecipeKey);
        if (record != null) SonProgression.NotifyStep("seed.trash", record.Kind);
    });
}

static class SonTutorialSeedManipulation
{
    internal sealed record Evidence(ReGeneBatch Batch, bool Cap, ReGenePhase Phase);
    internal static void Capture(out Evidence? __state) => __state = SonProgressionHooks.Try(delegate { var batch = ReGeneSession.Runtime?.Save.Batch; return batch == null ? null : new Evidence(batch, batch.CapRemoved, batch.Phase); });
    internal static void Completed(Evidence? __state) => SonProgressionHooks.Safe(delegate
    {
        // The method returns early unless the cap state or the phase changed during the call.
        if (__state == null || (__state.Cap == __state.Batch.CapRemoved && __state.Phase == __state.Batch.Phase)) return;
        var record = StrainPersistence.Data.Strains.FirstOrDefault(s => s.Key == __state.Batch.RecipeKey);
        if (record == null) return;
        if (!__state.Cap && __state.Batch.CapRemoved) SonProgression.NotifyStep("seed.cap", record.Kind);
        // Only the Transfer to Inject phase change counts as docking.
        if (__state.Phase == ReGenePhase.Transfer && __state.Batch.Phase == ReGenePhase.Inject) SonProgression.NotifyStep("seed.docked", record.Kind);
    });
}

static class SonTutorialRefineryPour
{
    internal sealed record Evidence(RefineryBatch Batch, float Meth, float Reagent);
    internal static void Capture(RefineryRuntime ____runtime, out Evidence? __state) => __state = SonProgressionHooks.Try(delegate { var b = ____runtime?.Save.Batch; return b == null ? null : new Evidence(b, b.MethFraction, b.ReagentFraction); });
    internal static void Completed(Evidence? __state) => SonProgressionHooks.Safe(delegate
    {
        if (__state == null) return;
        // A step fires only when a fraction crosses 1 during the call. For example, 0.8 before and
        // 1.0 after fires, while 1.0 before never fires again.
        if (__state.Meth < 1 && __state.Batch.MethFraction >= 1) SonProgression.NotifyStep("refinery.meth.poured", StrainKind.Meth);
        if (__state.Reagent < 1 && __state.Batch.ReagentFraction >= 1) SonProgression.NotifyStep("refinery.cellurator.poured", StrainKind.Meth);
    });
}

static class SonTutorialReceiverInteraction
{
    internal sealed record Evidence(bool Beaker, bool Output);
    internal static void Capture(RefineryRuntime __instance, out Evidence? __state) => __state = SonProgressionHooks.Try(() => new Evidence(__instance.Save.Beaker, __instance.Save.HasOutput));
    internal static void Completed(RefineryRuntime __instance, Evidence? __state) => SonProgressionHooks.Safe(delegate
    {
        if (__state == null) return;
        if (!__state.Beaker && __instance.Save.Beaker) SonProgression.NotifyStep("inputs.container", StrainKind.Meth);
        // Collection requires the output flag to clear and the output slot to be empty.
        if (__state.Output && !__instance.Save.HasOutput && __instance.Station.OutputSlot.Quantity == 0) SonProgression.NotifyStep("output.collected", StrainKind.Meth);
    });
}
