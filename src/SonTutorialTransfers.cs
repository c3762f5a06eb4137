/*
 * Turns item movements in the inventory UI into tutorial progress. Begin snapshots every slot a
 * drag could touch into one shared gesture keyed by native slot pointer. End, given the same
 * gesture, rereads those slots and asks SonTutorialTransferRules which slots were loaded or
 * emptied, then reports matching steps through SonProgression. Begin and End must be paired, and
 * nested pairs share one gesture until the outermost End runs. Separately, the refinery observer
 * derives steps from a filter station's saved batch and slot contents, and a Harmony postfix marks
 * the station-opened step when the mixing station panel opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Stations;

namespace BrateVo;

internal static class SonTutorialTransfers
{
    /// <summary>
    /// Non-null from the first Begin until the outermost End, Clear or a failed Begin; Before
    /// records only while it is set.
    /// </summary>
    private static Gesture? _gesture;
    internal static bool InProgress => _gesture != null;
    internal static Gesture? Begin(ItemUIManager manager)
    {
        // Returns null and opens nothing while progression is off, any transaction, exchange or
        // station runtime is busy, or strain persistence is not ready; End ignores a null gesture,
        // so callers can pass the result straight back.
        if (!SonProgression.Active || SonTransactions.Saving || SonTransactions.Busy || InventoryExchange.IsBusy ||
            ReGeneRuntime.Busy || SporeChamberRuntime.Busy || NativeFiltration.Busy || !StrainPersistence.Ready ||
            StrainPersistence.Failed) return null;
        // A nested Begin reuses the open gesture and adds to its snapshot; Depth counts the Begins
        // that End must unwind before evaluating.
        var gesture = _gesture ??= new();
        gesture.Depth++;
        try
        {
            // Covers both UI slot lists, the player's inventory, the dragged and hovered slots and
            // the open station's slots; because Before keeps the first reading per pointer,
            // overlaps between these sources are harmless.
            if (manager.PrimarySlots != null) foreach (var s in manager.PrimarySlots) Before(s);
            if (manager.SecondarySlots != null) foreach (var s in manager.SecondarySlots) Before(s);
            var player = PlayerSingleton<PlayerInventory>.Instance;
            if (player != null) foreach (var s in player.GetAllInventorySlots()) Before(s);
            Before(manager.draggedSlot?.assignedSlot);
            Before(manager.HoveredSlot?.assignedSlot);
            var mix = Singleton<MixingStationInterface>.Instance;
            if (mix != null && mix.IsOpen && mix.Station != null)
            {
                Before(mix.Station.ProductSlot); Before(mix.Station.MixerSlot);
                Before(mix.Station.OutputSlot);
                // Custom station types keep extra slots in their runtimes, added only when the
                // open station is of that type.
                if (MethMixerRegistration.IsStation(mix.Station))
                    foreach (var slot in MethMixerRuntime.Get(mix.Station).Slots) Before(slot);
                if (ReGeneRegistration.IsStation(mix.Station))
                    foreach (var slot in ReGeneRuntime.Get(mix.Station).Slots) Before(slot);
                if (mix.Station.ItemInstance?.Definition.ID ==
                        "strainonator.sporechamber")
                    Before(SporeChamberRuntime.Get(mix.Station).Ingredient.Slot);
                if (NativeFiltration.IsFilter(mix.Station))
                    Before(RefineryRuntime.Get(mix.Station).BeakerSlot.Slot);
            }
        }
        catch { _gesture = null; throw; }
        return gesture;
    }
    internal static void Clear() => _gesture = null;
    /// <summary>
    /// An empty slot reads as an empty id, default quality and its quantity; items without quality
    /// also get default quality.
    /// </summary>
    private static Snapshot Read(ItemSlot slot)
    {
        var id = slot.ItemInstance?.Definition.ID ?? "";
        var q = slot.ItemInstance?.TryCast<QualityItemInstance>()?.Quality ?? default;
        return new(slot, id, (int)q, slot.Quantity);
    }
    internal static void Before(ItemSlot? slot)
    {
        if (slot is null) return;
        // Only the first snapshot per pointer is kept, so later Before calls during the gesture
        // cannot overwrite the pre-gesture state.
        var gesture = _gesture; if (gesture is not null && !gesture.Before.ContainsKey(slot.Pointer)) gesture.Before.Add(slot.Pointer, Read(slot));
    }
    internal static void End(Gesture? gesture, Exception? error)
    {
        // A gesture that was cleared or replaced is stale and is ignored.
        if (gesture is null || !ReferenceEquals(gesture, _gesture)) return;
        // A failure at any nesting level marks the whole gesture failed, so nothing is reported
        // for it.
        gesture.Failed |= error != null;
        // Two Begins then two Ends: the first End drops Depth to 1 and returns, and the second
        // reaches 0, clears the shared gesture and evaluates. The busy checks are repeated because
        // state may have changed during the gesture.
        if (--gesture.Depth != 0) return; _gesture = null;
        if (gesture.Failed || !SonProgression.Active || SonTransactions.Saving || SonTransactions.Busy ||
            InventoryExchange.IsBusy || ReGeneRuntime.Busy || SporeChamberRuntime.Busy || NativeFiltration.Busy ||
            !StrainPersistence.Ready || StrainPersistence.Failed) return;
        // Each recorded slot is reread and paired with its snapshot; the before and after arrays
        // keep the same order so the rules can compare the whole set of slots.
        var pairs = gesture.Before.Values.Select(before => (before, after: Read(before.Slot))).ToArray();
        var before = pairs.Select(p => ToItem(p.before)).ToArray();
        var after = pairs.Select(p => ToItem(p.after)).ToArray();
        foreach (var p in pairs)
        {
            var pointer = p.before.Slot.Pointer.ToInt64();
            // The first Moved call, with both flags true, decides whether this slot counts as
            // loaded and passes its current contents. The second decides whether it counts as
            // collected, with the last flag set only for spore chamber slots, and passes the
            // pre-gesture snapshot so Collected sees what left.
            if (SonTutorialTransferRules.Moved(before, after, pointer, true, true)) Loaded(p.after.Slot);
            var source = StationFor(p.before.Slot);
            var sporeChamber = source?.ItemInstance?.Definition.ID ==
                "strainonator.sporechamber";
            if (SonTutorialTransferRules.Moved(before, after, pointer, false, sporeChamber))
                Collected(p.before);
        }
        // Re-observes the open station and refreshes objectives so the displayed steps match the
        // new slot contents.
        SonTutorialInputs.ObserveActive(Singleton<MixingStationInterface>.Instance);
        SonTutorials.RefreshObjectives();
    }
    /// <summary>
    /// The vial check runs independently; after it, the first matching station branch returns, so a
    /// slot is scored for one station type at most.
    /// </summary>
    private static void Loaded(ItemSlot slot)
    {
        if (slot.Quantity > 0 && PseudoVialItems.TryVial(slot.ItemInstance?.Definition.ID, out _))
            SonProgression.NotifyStep("meth.unpack", StrainKind.Meth);
        // Reports only when no batch runs, the moved item is accepted and slot 0 holds a prepared
        // item whose strain supplies the kind. Every filled accepting slot then reports, so
        // loading a reagent into slot 2 also reports inputs.primary for slot 0.
        if (ReGeneRuntime.FindSlot(slot, out var runtime, out var index))
        {
            if (runtime.Save.Batch != null || !runtime.AcceptsInput(index, slot.ItemInstance) ||
                    !ReGeneItems.TryPrepared(runtime.Slots[0].ItemInstance?.Definition.ID, out var growthStrain)) return;
            for (var i = 0; i < runtime.Slots.Length; i++)
                if (runtime.Slots[i].Quantity > 0 && runtime.AcceptsInput(i, runtime.Slots[i].ItemInstance))
                    SonProgression.NotifyStep(i switch
                    {
                        0 => "inputs.primary",
                        1 => "inputs.container",
                        2 => "inputs.reagent",
                        _ => "inputs.ingredient"
                    }, growthStrain.Kind);
            return;
        }
        // The step follows the item id: glucos first, then a registered base input, otherwise any
        // accepted item counts as an ingredient.
        if (slot.ItemInstance != null && MethMixerRuntime.Filter(slot, slot.ItemInstance, out var accepted) && accepted)
        {
            var id = slot.ItemInstance.Definition.ID;
            SonProgression.NotifyStep(id == "strainonator.glucos" ? "meth.load.glucos" :
                MethMixerItems.TryInput(id, out _) ? "meth.load.base" : "meth.load.ingredient",
                StrainKind.Meth);
            return;
        }
        if (RefineryBeakerSlot.Find(slot, out var beaker))
        {
            // The beaker counts as the container only while no batch runs and the saved state has
            // a beaker.
            if (beaker.Runtime.Save.Batch == null && beaker.Runtime.Save.Beaker)
                SonProgression.NotifyStep("inputs.container", StrainKind.Meth);
            return;
        }
        if (SporeChamberIngredientSlot.Find(slot, out var ingredient))
        {
            // Needs at least IngredientCost items in the slot and no running batch.
            if (ingredient.Runtime.Save.Batch == null && slot.Quantity >= SporeChamberRules.IngredientCost &&
                    GeneticsItems.IsIngredient(slot.ItemInstance?.Definition))
                SonProgression.NotifyStep("inputs.ingredient", StrainKind.Spores);
            return;
        }
        // Remaining cases use the vanilla product and mixer slots of a filter or spore chamber.
        var station = StationFor(slot);
        if (station == null) return;
        if (NativeFiltration.IsFilter(station))
        {
            if (slot.Pointer == station.ProductSlot.Pointer &&
                GeneticsStations.CanFilter(slot.ItemInstance))
                SonProgression.NotifyStep("inputs.primary", StrainKind.Meth);
            if (slot.Pointer == station.MixerSlot.Pointer &&
                slot.ItemInstance?.Definition.ID == "strainonator.refiningagent")
                SonProgression.NotifyStep("inputs.reagent", StrainKind.Meth);
        }
        else if (station.ItemInstance?.Definition.ID == "strainonator.sporechamber" &&
                SporeChamberRuntime.AcceptsSyringe(slot.ItemInstance))
        {
            if (slot.Pointer == station.ProductSlot.Pointer)
                SonProgression.NotifyStep("inputs.primary", StrainKind.Spores);
            // The secondary step needs both slots to hold items that can stack with each other.
            if (station.ProductSlot.ItemInstance != null && station.MixerSlot.ItemInstance != null &&
                    station.ProductSlot.ItemInstance.CanStackWith(station.MixerSlot.ItemInstance, false))
                SonProgression.NotifyStep("inputs.secondary", StrainKind.Spores);
        }
    }
    /// <summary>
    /// Prefers the open panel's station when the slot is one of its three vanilla slots; otherwise
    /// the slot owner cast to MixingStation, null for any other owner.
    /// </summary>
    private static MixingStation? StationFor(ItemSlot slot)
    {
        var panel = Singleton<MixingStationInterface>.Instance;
        var open = panel != null && panel.IsOpen ? panel.Station : null;
        if (open != null && (slot.Pointer == open.ProductSlot.Pointer ||
                slot.Pointer == open.MixerSlot.Pointer || slot.Pointer == open.OutputSlot.Pointer)) return open;
        return slot.SlotOwner?.TryCast<MixingStation>();
    }
    private static void Collected(Snapshot source)
    {
        // A spawn station output counts only when the id equals a registered spore strain's key
        // plus ".spawn".
        if (source.Slot.SlotOwner?.TryCast<MushroomSpawnStation>() is { } spawn &&
                source.Slot.Pointer == spawn.OutputSlot.Pointer && SonProgressionHooks.Strain(source.Id) is { Kind: StrainKind.Spores } strain &&
                source.Id == strain.Key + ".spawn" &&
                StrainPersistence.Data.Registered.Contains(strain.Key))
            SonProgression.NotifyStep("spawn.incubated", StrainKind.Spores);
        var station = StationFor(source.Slot);
        // Output collection is judged by the station's own item id; the meth mixer counts only
        // prototype outputs, and the ReGene and Coke stations take the kind from the collected
        // item's strain.
        if (station != null && source.Slot.Pointer == station.OutputSlot.Pointer) switch (station.ItemInstance?.Definition.ID)
        {
            case "strainonator.filter": SonProgression.NotifyStep("output.collected", StrainKind.Meth); break;
            case "strainonator.sporechamber": SonProgression.NotifyStep("output.collected", StrainKind.Spores); break;
            case "strainonator.methmixer":
                if (!source.Id.EndsWith(".methprototype", StringComparison.Ordinal)) break;
                SonProgression.NotifyStep("meth.collected", StrainKind.Meth); break;
            case "strainonator.regeneonator" or "strainonator.cokeonator":
                if (SonProgressionHooks.Strain(source.Id) is { } item) SonProgression.NotifyStep("output.collected", item.Kind); break;
        }
        // A prepared item taken from a packaging station's output reports the seed step for its
        // kind.
        if (source.Slot.SlotOwner?.TryCast<PackagingStation>() is { } packaging &&
                source.Slot.Pointer == packaging.OutputSlot.Pointer &&
                ReGeneItems.TryPrepared(source.Id, out var prepared))
            SonProgression.NotifyStep("seed.collected", prepared.Kind);
    }
    /// <summary>
    /// The pointer becomes the 64-bit identity that lets the rules match a slot's before and after
    /// entries.
    /// </summary>
    internal static SonTutorialTransferRules.Item ToItem(Snapshot s) =>
        new(s.Slot.Pointer.ToInt64(), s.Id, s.Quality, s.Quantity);

    internal sealed record Snapshot(ItemSlot Slot, string Id, int Quality, int Quantity);

    /// <summary>
    /// Depth counts open Begins, Failed records any error, and Before holds the first snapshot of
    /// each slot by pointer.
    /// </summary>
    internal sealed class Gesture
    {
        internal int Depth;
        internal bool Failed;
        internal readonly Dictionary<nint, Snapshot> Before = new();
    }
}

internal static class SonTutorialRefineryInputs
{
    /// <summary>
    /// Observes only with no transfer gesture in progress and nothing busy, and only for an open
    /// panel showing a filter station; afterwards the refinery objective is refreshed.
    /// </summary>
    internal static void ObserveActive(MixingStationInterface? panel)
    {
        if (!SonProgression.Active || SonTransactions.Saving || SonTutorialTransfers.InProgress ||
            NativeFiltration.Busy || InventoryExchange.IsBusy || !StrainPersistence.Ready ||
            StrainPersistence.Failed || panel == null || !panel.IsOpen ||
            !NativeFiltration.IsFilter(panel.Station)) return;
        Observe(panel.Station); SonTutorials.RefreshRefineryObjective();
    }
    internal static void Observe(MixingStation station)
    {
        // Ghost, uninitialised or destroyed stations are skipped.
        if (!SonProgression.Active || SonTransactions.Saving || !StrainPersistence.Ready || StrainPersistence.Failed ||
            !NativeFiltration.IsFilter(station) || station.isGhost || !station.Initialized ||
            station.IsDestroyed) return;
        var runtime = RefineryRuntime.Get(station); var save = runtime.Save; var batch = save.Batch;
        // With a batch present the inputs are done; each pour counts once its fraction reaches 1
        // or processing starts, so a processing batch marks every step in this branch.
        if (batch != null)
        {
            SonTutorials.RefineryStep("machine.inputs");
            if (batch.MethFraction >= 1f || batch.Processing) SonTutorials.RefineryStep("refinery.meth.poured");
            if (batch.ReagentFraction >= 1f || batch.Processing) SonTutorials.RefineryStep("refinery.cellurator.poured");
            if (batch.Processing) SonTutorials.RefineryStep("machine.processing");
        }
        else if (save.HasOutput && station.OutputSlot.Quantity > 0 &&
            GeneticsStations.IsMethBase(station.OutputSlot.ItemInstance))
        {
            // A meth-base output left with no batch implies every earlier step, so all are marked
            // together.
            SonTutorials.RefineryStep("machine.inputs");
            SonTutorials.RefineryStep("machine.poured");
            SonTutorials.RefineryStep("machine.processing");
            SonTutorials.RefineryStep("meth.refined");
        }
        else
        {
            // With the station idle, each input slot is judged on its own contents.
            if (station.ProductSlot.Quantity > 0 && GeneticsStations.CanFilter(station.ProductSlot.ItemInstance))
                SonTutorials.RefineryStep("inputs.primary");
            if (station.MixerSlot.Quantity > 0 &&
                station.MixerSlot.ItemInstance?.Definition.ID == "strainonator.refiningagent")
                SonTutorials.RefineryStep("inputs.reagent");
            // The container step needs the saved beaker flag and an empty beaker item in the
            // beaker slot.
            if (save.Beaker && runtime.BeakerSlot.Slot.Quantity > 0 && runtime.BeakerSlot.Slot.ItemInstance?.Definition.ID == "strainonator.emptybeaker")
                SonTutorials.RefineryStep("inputs.container");
        }
    }
}

/// <summary>
/// Runs last among postfixes on Open, inside SonProgressionHooks.Safe, and marks the opened step
/// only if the panel actually ended up open on a non-ghost station.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.Open))]
internal static class SonTutorialStationOpened
{
    [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
    private static void Postfix(MixingStationInterface __instance) => SonProgressionHooks.Safe(() =>
    {
        if (__instance.IsOpen && __instance.Station != null && !__instance.Station.isGhost)
        {
            SonTutorials.StationStep(__instance.Station.ItemInstance?.Definition.ID, "station.opened");
            SonTutorialInputs.ObserveActive(__instance);
        }
    });
}
