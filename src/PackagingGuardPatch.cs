/*
 * Harmony prefixes and postfixes take over a packaging station's slot filtering, UI refresh, begin
 * buttons, state check, visuals, packing, mode toggle and native task start, plus drag grab and
 * release. Most hooks first ask PseudoPackagingDispatch whether it claims the call (filtering and
 * UI ask PackagingInventoryCompatibility before that), then ReGenePackaging for stations it
 * reports as relevant, and only otherwise let the game's method run. A prefix returning false
 * skips the original, so any __result it set is what callers receive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;

namespace BrateVo;

/// <summary>
/// Lets a basic packaging station take supplier seeds in its product slot and the empty seed vial
/// in its packaging slot, instead of the game's own filter check.
/// </summary>
[HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.DoesItemMatchHardFilters))]
internal static class ReGenePackagingFilterPatch
{
    [HarmonyPrefix]
    private static bool Prefix(ItemSlot __instance, ItemInstance item, ref bool __result)
    {
        // The first handler that claims the call decides the result, so compatibility handling
        // takes precedence over the pseudo dispatch.
        if (PackagingInventoryCompatibility.OutputFilter(__instance, item, out bool output))
        {
            __result = output;
            return false;
        }
        if (PseudoPackagingDispatch.TryFilter(__instance, item, out bool pseudo))
        {
            __result = pseudo;
            return false;
        }

        // A null slot owner or an owner that is not a packaging station falls through to the
        // game's filter.
        PackagingStation station = __instance.SlotOwner?.TryCast<PackagingStation>();
        if (station == null || item?.Definition == null)
            return true;

        // Slots are identified by comparing native pointers, not wrapper references, so a seed
        // only counts in the product slot and a vial only in the packaging slot.
        bool seed = station.ProductSlot.Pointer == __instance.Pointer
            && ReGeneItems.TrySupplierSeed(item.Definition.ID, out _);
        bool vial = station.PackagingSlot.Pointer == __instance.Pointer
            && item.Definition.ID == "strainonator.emptyseedvial";
        if (!seed && !vial)
            return true;

        // Mk2 stations refuse both items outright.
        if (station.TryCast<PackagingStationMk2>() != null)
        {
            __result = false;
            return false;
        }

        // Accepts only while unlocked and with no save or fault in progress, and only if every
        // hard filter passes; an unpackaged-product filter counts as passed for a seed, and a
        // category filter accepting the baggie's category counts as passed for the vial, so a
        // packaging slot restricted to baggies still admits the vial.
        __result = SonService.Unlocked
            && !ReGeneRuntime.Saving && !ReGeneRuntime.Faulted
            && !SonTransactions.Faulted
            && __instance.HardFilters.ToArray().All(f =>
                (seed && f.TryCast<ItemFilter_UnpackagedProduct>() is not null) ||
                (vial && f.TryCast<ItemFilter_Category>()?.AcceptedCategories
                    .Contains(GeneticsItems.Get("baggie").Category) == true) ||
                f.DoesItemMatchFilter(item));
        return false;
    }
}

[HarmonyPatch(typeof(PackagingStationCanvas), nameof(PackagingStationCanvas.UpdateUI))]
internal static class ReGenePackagingUIPatch
{
    [HarmonyPrefix]
    private static bool Prefix(PackagingStationCanvas __instance)
    {
        // Either handler claiming the canvas suppresses the game's UI refresh.
        if (PackagingInventoryCompatibility.Defer(__instance)) return false;
        if (PseudoPackagingDispatch.TryUpdateUI(__instance)) return false;
        if (!ReGenePackaging.Relevant(__instance.Station)) return true;
        ReGenePackaging.UpdateUI(__instance);
        return false;
    }
}

[HarmonyPatch]
internal static class ReGenePackagingBeginPatch
{
    [HarmonyTargetMethods]
    private static IEnumerable<MethodBase> Targets()
    {
        // The button, first-run and repeat entry points share one prefix, so all three routes
        // start the custom flow.
        foreach (string name in new[]
        {
            nameof(PackagingStationCanvas.BeginButtonPressed),
            nameof(PackagingStationCanvas.BeginPackagingTask),
            nameof(PackagingStationCanvas.RepeatPackagingTask)
        })
            yield return AccessTools.Method(typeof(PackagingStationCanvas), name);
    }

    [HarmonyPrefix]
    private static bool Prefix(PackagingStationCanvas __instance)
    {
        if (PseudoPackagingDispatch.TryBegin(__instance)) return false;
        if (!ReGenePackaging.Relevant(__instance.Station)) return true;
        ReGenePackaging.Begin(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(PackagingStation), nameof(PackagingStation.GetState))]
internal static class ReGenePackagingStateCheckPatch
{
    [HarmonyPrefix]
    private static bool Prefix(PackagingStation __instance, ref PackagingStation.EState __result)
    {
        if (PseudoPackagingDispatch.TryState(__instance, out var state)) { __result = state; return false; }
        if (!ReGenePackaging.Relevant(__instance)) return true;
        // Reports CanBegin or MissingItems purely from ReGenePackaging.CanStart, never from the
        // station's native contents.
        __result = ReGenePackaging.CanStart(__instance, out _)
            ? PackagingStation.EState.CanBegin : PackagingStation.EState.MissingItems;
        return false;
    }
}

[HarmonyPatch]
internal static class ReGenePackagingProductGuardPatch
{
    /// <summary>
    /// Visual updates, single packing and unpacking are all skipped on claimed stations, so the
    /// game cannot alter slots the custom flow manages.
    /// </summary>
    [HarmonyTargetMethods]
    private static IEnumerable<MethodBase> Targets() => AccessTools.GetDeclaredMethods(typeof(PackagingStation))
        .Where(m => m.Name is nameof(PackagingStation.UpdateProductVisuals)
            or nameof(PackagingStation.UpdatePackagingVisuals)
            or nameof(PackagingStation.PackSingleInstance)
            or nameof(PackagingStation.Unpack));

    [HarmonyPrefix]
    private static bool Prefix(PackagingStation __instance)
        => !PseudoPackagingDispatch.Owns(__instance) && !ReGenePackaging.Relevant(__instance);
}

[HarmonyPatch(typeof(PackagingStationCanvas), nameof(PackagingStationCanvas.ToggleMode))]
internal static class ReGenePackagingModePatch
{
    [HarmonyPrefix]
    private static bool Prefix(PackagingStationCanvas __instance)
        => !PseudoPackagingDispatch.Owns(__instance.Station)
            && !ReGenePackaging.Relevant(__instance.Station);
}

[HarmonyPatch]
internal static class ReGenePackagingNativeTaskGuardPatch
{
    [HarmonyTargetMethods]
    private static IEnumerable<MethodBase> Targets()
    {
        // Both base and Mk2 StartTask are listed because the Mk2 override would otherwise bypass
        // the guard.
        yield return AccessTools.Method(typeof(PackagingStation), nameof(PackagingStation.StartTask));
        yield return AccessTools.Method(typeof(PackagingStationMk2), nameof(PackagingStationMk2.StartTask));
    }

    [HarmonyPrefix]
    private static bool Prefix(PackagingStation __instance, ref Task __result)
    {
        if (!PseudoPackagingDispatch.Owns(__instance)
            && !ReGenePackaging.Relevant(__instance)) return true;
        // Claimed stations get a null task instead of the native minigame.
        __result = null;
        return false;
    }
}

[HarmonyPatch(typeof(Draggable), nameof(Draggable.StartClick))]
internal static class ReGenePackagingGrabPatch
{
    [HarmonyPrefix]
    private static void Prefix(Draggable __instance, RaycastHit hit)
    {
        // Every drag start is offered to both handlers; each decides whether the draggable
        // concerns it.
        PseudoPackaging.Grab(__instance, hit); ReGenePackaging.Grab(__instance, hit);
    }
}

[HarmonyPatch(typeof(Draggable), nameof(Draggable.EndClick))]
internal static class ReGenePackagingReleasePatch
{
    /// <summary>
    /// Records whether the object was held before EndClick runs.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(Draggable __instance, out bool __state)
        => __state = __instance.IsHeld;

    [HarmonyPostfix]
    private static void Postfix(Draggable __instance, bool __state)
    {
        // Release fires only on a real transition from held to not held, ignoring clicks that
        // never grabbed anything.
        if (!__state || __instance.IsHeld) return;
        PseudoPackaging.Release(__instance); ReGenePackaging.Release(__instance);
    }
}
