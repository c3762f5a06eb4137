/*
 * Moves items between the player's carried inventory and a shipping van's cargo and sample slots
 * by taking over the item UI's click, drag, quick-move and discard handling. Click, QuickMove and
 * DragFrame decide whether a gesture involves a van, cancel the native drag, and send the action
 * through Run into Transfer, Collect or Deposit. Collect and Deposit check state, build slot edits
 * holding before and after item copies, and commit them with SonTransactions.Execute, passing an
 * apply callback and a rollback callback. The static fields _gesture and _handledFrame tie a drag
 * started here to the per-frame handling. The Harmony prefixes at the end run at first priority
 * and skip the native method whenever the van logic handles the input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BrateVo;

internal static class SonVanTransfers
{
    /// <summary>
    /// Frame number of the last drag frame processed here, so a second DragFrame call in the same
    /// frame suppresses native handling without reading input again.
    /// </summary>
    private static int _handledFrame = -1;
    /// <summary>
    /// True while a drag started by Click is in progress, so Click and DragFrame keep handling it
    /// even when neither slot belongs to a van; CancelDrag clears it, and so does DragFrame once
    /// nothing is dragged.
    /// </summary>
    private static bool _gesture;
    private static ItemUIManager Manager => Il2CppScheduleOne.DevUtilities.Singleton<ItemUIManager>.Instance;
    /// <summary>
    /// Rebuilt on every access; used to check that a slot is carried and to find the slot index
    /// recorded in each edit.
    /// </summary>
    internal static ItemSlot[] PlayerSlots => InventoryExchange.Inventory.GetAllInventorySlots().ToArray();

    /// <summary>
    /// Requires a parked van with open storage and an unlocked cargo slot whose item ID and
    /// quantity still equal the manifest binding, otherwise it throws before planning anything.
    /// </summary>
    internal static void Collect(SonVanRuntime.CargoSlot binding, int requested, ItemSlot[] destinations)
    {
        SonTransactions.RequireReady();
        var van = binding.Van;
        SonShipping.RequireProperty(van.PropertyId); van.Verify();
        if (!van.ReadyForCargo || !van.Vehicle.Storage.IsOpened)
            throw new InvalidOperationException(ModText.T("Wait until the van has parked, then open its storage to collect cargo."));
        var source = binding.Slot;
        if (source.IsLocked || source.IsRemovalLocked) throw new InvalidOperationException(ModText.T("Cargo slot is locked."));
        var order = SonService.Save.Deliveries.Single(d => d.Id == binding.OrderId);
        var cargo = order.Cargo[binding.Line];
        if (source.ItemInstance == null || source.Quantity != binding.Quantity || source.ItemInstance.Definition.ID != cargo.ItemId)
            throw new InvalidOperationException(ModText.T("The shipping manifest no longer matches this slot."));

        // Destinations are narrowed to carried, add-unlocked slots that pass both filters,
        // deduplicated by native pointer, so callers may pass any slot set, including the whole
        // inventory.
        var carried = PlayerSlots.Select(s => s.Pointer).ToHashSet();
        destinations = destinations.Where(s => carried.Contains(s.Pointer) && !s.IsLocked && !s.IsAddLocked &&
            s.DoesItemMatchHardFilters(source.ItemInstance) && s.DoesItemMatchPlayerFilters(source.ItemInstance))
            .DistinctBy(s => s.Pointer).ToArray();
        // Negative capacities count as zero. Their sum and the request, capped at the bound
        // quantity, go to PlanCollection, whose Quantity is what gets distributed below.
        var capacities = destinations.Select(s => Math.Max(0, s.GetCapacityForItem(source.ItemInstance, true))).ToArray();
        var available = capacities.Sum();
        var transfer = SonDeliveryRules.PlanCollection(order, Guid.NewGuid(), binding.Line,
            Math.Min(requested, binding.Quantity), available, SonTransactions.CashAvailableCents, SonService.GameMinute);
        var remaining = transfer.Quantity;
        var edits = new List<SonTransactions.Edit>();
        // Greedy fill in destination order: with 15 to move and capacities [10, 0, 20], the first
        // slot gets 10, the second is skipped and the third gets 5. A stack's new copy is existing
        // plus amount, and checked arithmetic throws on overflow.
        for (var i = 0; i < destinations.Length && remaining > 0; i++)
        {
            var amount = Math.Min(remaining, capacities[i]);
            if (amount == 0) continue;
            var slot = destinations[i];
            var current = slot.ItemInstance?.GetCopy();
            var after = current == null ? source.ItemInstance.GetCopy(amount)
                : current.GetCopy(checked(current.Quantity + amount));
            edits.Add(new(slot, "player", Array.FindIndex(PlayerSlots, s => s.Pointer == slot.Pointer), current, after));
            remaining -= amount;
        }
        // Thrown before Execute, so no slot has changed yet.
        if (remaining != 0) throw new InvalidOperationException(ModText.T("Not enough inventory space for this transfer."));
        var sourceBefore = source.ItemInstance.GetCopy();
        // Taking the whole bound quantity empties the source slot (After is null); taking 15 of 20
        // leaves a copy of 5.
        edits.Add(new(source, "van:" + van.PropertyId, Array.FindIndex(van.NativeSlots, s => s.Pointer == source.Pointer),
            sourceBefore, binding.Quantity == transfer.Quantity ? null : sourceBefore.GetCopy(binding.Quantity - transfer.Quantity)));
        // Execute receives a Collection receipt with the cash debit negated, plus the edits, an
        // apply step that installs the confirmed order, and a rollback that restores the unchanged
        // order.
        var final = SonDeliveryRules.ConfirmCollection(order, transfer);
        SonTransactions.Execute(SonTransactions.Receipt(transfer.Id, order.Id, SonJournalKind.Collection, 0, -transfer.CashDebitCents, binding.Line, transfer.Quantity, cargo.ItemId, order.Revision), edits,
            () => SonShipping.Replace(final), () => SonShipping.Replace(order));
        SonProgressionHooks.Safe(() => SonProgression.NotifyPurchase(cargo.ItemId));
        SonShipping.RefreshVans();
    }

    /// <summary>
    /// Moves a carried prototype into the van's empty sample slot and registers its strain. The
    /// slot edits, the pickup update and the registration are committed together.
    /// </summary>
    internal static void Deposit(SonVanRuntime van, ItemSlot source)
    {
        SonTransactions.RequireReady();
        SonShipping.RequireProperty(van.PropertyId); van.Verify();
        if (!van.Vehicle.Storage.IsOpened || source.IsLocked || source.IsRemovalLocked || !PlayerSlots.Any(s => s.Pointer == source.Pointer))
            throw new InvalidOperationException(ModText.T("Drag a carried prototype into the open shipping van."));
        if (!van.AcceptsSample(source.ItemInstance))
            throw new InvalidOperationException(ModText.T("This van only accepts a matching, uncollected booked prototype."));
        var item = source.ItemInstance;
        // First throws when no arrived, collectible pickup for this property still has an
        // uncollected sample of this item; Run reports that exception like the others.
        var pickup = SonService.Save.Pickups.First(p => p.PropertyId == van.PropertyId && p.Status == SonPickupStatus.Arrived &&
            SonShippingRules.CanCollect(p.Visit, SonService.GameMinute) && p.Samples.Any(s => !s.Collected && s.ItemId == item.Definition.ID));
        // Index of the first uncollected matching sample. It selects the sample to mark and
        // becomes the receipt's line.
        var i = Array.FindIndex(pickup.Samples, s => !s.Collected && s.ItemId == item.Definition.ID);
        var sample = pickup.Samples[i];
        var original = StrainPersistence.Data.Strains.SingleOrDefault(s => s.Key == sample.RecipeKey);
        // The strain must exist, not be registered yet, and still be a current prototype: meth
        // through MethMixerItems, every other kind through SonService.Prototypes.
        if (original == null || StrainPersistence.Data.Registered.Contains(original.Key) ||
            original.Kind == StrainKind.Meth && !MethMixerItems.IsPrototype(sample.ItemId, original) ||
            original.Kind != StrainKind.Meth && !SonService.Prototypes().Any(p => p.Key == sample.RecipeKey && p.ItemId == sample.ItemId))
            throw new InvalidOperationException(ModText.T("The booked sample is no longer eligible for registration."));
        var sampleSlot = van.SampleSlot;
        if (sampleSlot.IsLocked || sampleSlot.IsAddLocked || sampleSlot.ItemInstance != null || !sampleSlot.DoesItemMatchHardFilters(item))
            throw new InvalidOperationException(ModText.T("The sample slot is unavailable."));
        // Only the required count goes into the van; the rest stays in the player's slot, which is
        // cleared when nothing remains.
        var required = SonSampleRules.Required(original.Kind);
        var remaining = SonSampleRules.Remaining(original.Kind, item.Quantity);
        // Snapshots taken before any change; the rollback rebuilds both dictionaries from them.
        var originalPending = StrainPersistence.Data.SupplierSubmissions.ToArray();
        var originalTutorials = SonService.Save.Tutorials.ToArray();
        var id = Guid.NewGuid();
        // Marks the sample collected under this receipt id. The pickup's revision rises by one and
        // it becomes Complete only when every sample is collected.
        var samples = pickup.Samples.ToArray(); samples[i] = sample with { Collected = true, ReceiptId = id };
        var updatedPickup = pickup with { Samples = samples, Revision = pickup.Revision + 1,
            Status = samples.All(s => s.Collected) ? SonPickupStatus.Complete : SonPickupStatus.Arrived };
        var before = item.GetCopy(item.Quantity);
        var delivered = before.GetCopy(required);
        var edits = new[]
        {
            new SonTransactions.Edit(source, "player", Array.FindIndex(PlayerSlots, s => s.Pointer == source.Pointer), before, remaining == 0 ? null : before.GetCopy(remaining)),
            new SonTransactions.Edit(sampleSlot, "van:" + van.PropertyId, Array.FindIndex(van.NativeSlots, s => s.Pointer == sampleSlot.Pointer), null, delivered)
        };
        // The apply step checks that the player slot now holds the expected remainder, registers
        // the strain, confirms it shows as registered, then stores the updated pickup. It throws
        // if either check fails.
        SonTransactions.Execute(SonTransactions.Receipt(id, pickup.Id, SonJournalKind.Sample, 0, 0,
            i, required, sample.ItemId, pickup.Revision), edits, () =>
            {
                if (!SonTransactions.Same(source.ItemInstance, edits[0].After))
                    throw new InvalidOperationException(ModText.T("Prototype removal was not confirmed; registration cancelled."));
                SonService.RegisterStrain(sample.RecipeKey, sample.Name);
                if (!StrainPersistence.Data.Registered.Contains(sample.RecipeKey)) throw new InvalidOperationException(ModText.T("Registration was rejected."));
                SonShipping.Replace(updatedPickup);
            }, () =>
            {
                SonShipping.Replace(pickup);
                StrainPersistence.Data.Registered.Remove(sample.RecipeKey);
                var index = StrainPersistence.Data.Strains.FindIndex(s => s.Key == original.Key);
                StrainPersistence.Data.Strains[index] = original;
                StrainPersistence.Data.SupplierSubmissions.Clear();
                foreach (var entry in originalPending) StrainPersistence.Data.SupplierSubmissions.Add(entry.Key, entry.Value);
                SonService.Save.Tutorials.Clear();
                foreach (var entry in originalTutorials) SonService.Save.Tutorials.Add(entry.Key, entry.Value);
                GeneticsItems.Rename(original);
                // ReGene and Ghost share one item builder and meth has its own; no other kind is
                // rebuilt here.
                switch (original.Kind)
                {
                    case StrainKind.ReGene: case StrainKind.Ghost: ReGeneItems.Ensure(original); break;
                    case StrainKind.Meth: MethMixerItems.Ensure(original); break;
                }
                GeneticsItems.RefreshDescriptions();
                GeneticsItems.RefreshProducts();
                MethRecipes.RefreshAvailability();
                SporeProcessing.RefreshAll();
                ProductCatalog.Refresh();
            });
        // Runs only after Execute returns: records what was submitted, advances progression and
        // sends the contact message.
        van.TrackSubmitted(sampleSlot, delivered);
        SonProgression.NotifyStep("strain_registered", original.Kind);
        // The plural suffix is dropped when required is 1.
        SonShippingContact.Say(ModText.F($"Received {required} {sample.Name} prototype{(required == 1 ? "" : "s")}. Your strain is registered and available in SON. Any remaining samples stay with you."));
        SonShipping.RefreshVans();
    }

    /// <summary>
    /// Handles a drop: nothing happens for an amount below 1, a missing target or the same slot.
    /// Drops from a van slot collect into that single target; drops onto a van must land on its
    /// sample input.
    /// </summary>
    private static void Transfer(ItemSlot source, ItemSlot target, int amount)
    {
        if (amount < 1 || target == null || source.Pointer == target.Pointer) return;
        var from = SonVanRuntime.For(source); var to = SonVanRuntime.For(target);
        if (from != null)
        {
            var binding = from.Cargo(source);
            if (binding == null || source.Quantity < 1 || source.IsLocked || source.IsRemovalLocked) return;
            Collect(binding, amount, new[] { target });
        }
        else if (to != null) { if (!to.IsSampleInput(target)) throw new InvalidOperationException(ModText.T("Deposit booked prototypes in an empty sample slot.")); Deposit(to, source); }
    }

    /// <summary>
    /// Keeps gesture failures out of the patched UI methods. Every failure goes to ReportError, and
    /// it is logged only when ReportError returns true.
    /// </summary>
    private static void Run(Action action)
    {
        try { action(); }
        catch (Exception ex) { if (SonShippingContact.ReportError(ex.Message)) BrateVoMod.Log.Warning("Shipping interaction: " + ex.Message); }
    }

    /// <summary>
    /// Returns false so native quick-move runs only when no van is involved. Otherwise the drag is
    /// cancelled and true is returned, even for an empty or locked source. Van cargo is collected
    /// into any carried slot, one unit in controller-single mode and the whole stack otherwise;
    /// carried items go to the open van as a sample.
    /// </summary>
    internal static bool QuickMove(ItemUIManager manager, ItemSlot source)
    {
        var from = SonVanRuntime.For(source); var open = SonVanRuntime.OpenVan;
        if (from == null && open == null) return false;
        CancelDrag(manager);
        if (source.Quantity < 1 || source.IsLocked || source.IsRemovalLocked) return true;
        Run(() =>
        {
            if (from != null) { var binding = from.Cargo(source); if (binding == null) return; Collect(binding, manager.controllerQuickMoveSingle ? 1 : source.Quantity, PlayerSlots); }
            else if (open != null) Deposit(open, source);
        });
        return true;
    }

    /// <summary>
    /// True means handled, and the prefix then skips native SlotClicked. The click either drops an
    /// active drag, routes a shift-click to QuickMove, or starts a custom drag from a van cargo
    /// slot or an acceptable prototype.
    /// </summary>
    internal static bool Click(ItemUIManager manager, ItemSlotUI ui)
    {
        var source = manager.draggedSlot?.assignedSlot; var target = ui?.assignedSlot; if (target == null) return false;
        if (source != null && (SonVanRuntime.Owns(source) || SonVanRuntime.Owns(target) || _gesture))
        {
            var amount = manager.draggedAmount;
            CancelDrag(manager);
            Run(() => Transfer(source, target, amount));
            return true;
        }
        var open = SonVanRuntime.OpenVan;
        if (open != null && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))) return QuickMove(manager, target);
        // Slots outside any van that the open van would not accept go back to native handling.
        if (SonVanRuntime.For(target) == null && (open == null || !open.AcceptsSample(target.ItemInstance))) return false;
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || manager.controllerQuickMoveSingle)
            return QuickMove(manager, target);
        // Van-related clicks on empty or locked slots, or on van slots without a cargo binding
        // such as the sample slot, are consumed with no effect.
        if (target.Quantity < 1 || target.IsLocked || target.IsRemovalLocked) return true;
        var targetRuntime = SonVanRuntime.For(target);
        if (targetRuntime != null && targetRuntime.Cargo(target) == null) return true;

        // Starts a drag by setting the manager's own fields for the whole stack. Raycasts on the
        // icon are turned off so the hovered slot beneath it can still be found.
        CancelDrag(manager);
        _gesture = true;
        manager.draggedSlot = ui;
        manager.draggedAmount = target.Quantity;
        ui.IsBeingDragged = true;
        manager.tempIcon = ui.DuplicateIcon(manager.Canvas.transform, manager.draggedAmount);
        foreach (var graphic in manager.tempIcon.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
        manager.tempIcon.position = Input.mousePosition;
        manager.customDragAmount = false;
        return true;
    }

    /// <summary>
    /// Returning true lets the native drag update run; false suppresses it. Only drags that involve
    /// a van or were started here are handled.
    /// </summary>
    internal static bool DragFrame(ItemUIManager manager)
    {
        var source = manager.draggedSlot?.assignedSlot;
        if (source == null) { _gesture = false; return true; }
        var target = manager.GetHoveredItemSlot()?.assignedSlot;
        if (!_gesture && !SonVanRuntime.Owns(source) && !SonVanRuntime.Owns(target)) return true;
        if (_handledFrame == Time.frameCount) return false;
        _handledFrame = Time.frameCount;
        if (manager.tempIcon != null) manager.tempIcon.position = Input.mousePosition;
        var scroll = Input.mouseScrollDelta.y;
        // The scroll wheel changes the amount by one, kept within 1 to the source quantity. A
        // right click halves it with a floor of 1, so 7 becomes 3 and 1 stays 1.
        if (scroll != 0) manager.SetDraggedAmount(Math.Clamp(manager.draggedAmount + Math.Sign(scroll), 1, source.Quantity));
        if (Input.GetMouseButtonDown(1)) manager.SetDraggedAmount(Math.Max(1, manager.draggedAmount / 2));
        if (Input.GetKeyDown(KeyCode.Escape))
        { CancelDrag(manager); _handledFrame = Time.frameCount; return false; }
        // Releasing the left button drops on whatever slot is hovered; a null target is ignored by
        // Transfer.
        if (Input.GetMouseButtonUp(0))
        {
            var amount = manager.draggedAmount;
            CancelDrag(manager);
            _handledFrame = Time.frameCount;
            Run(() => Transfer(source, target, amount));
        }
        return false;
    }

    /// <summary>
    /// Returns at once for a null manager. Otherwise it clears every drag field on the manager and
    /// destroys the temporary icon, which is what stops native drag handling from seeing a drag.
    /// </summary>
    internal static void CancelDrag(ItemUIManager manager)
    {
        if (manager == null) return;
        if (manager.draggedSlot != null) manager.draggedSlot.IsBeingDragged = false;
        if (manager.tempIcon != null) Object.Destroy(manager.tempIcon.gameObject);
        manager.tempIcon = null; manager.draggedSlot = null; manager.draggedAmount = 0; manager.customDragAmount = false;
        _gesture = false;
    }

    /// <summary>
    /// Cancels the drag when a custom gesture runs while this van's storage is open, or when the
    /// dragged slot belongs to this van.
    /// </summary>
    internal static void CancelFor(SonVanRuntime van)
    {
        var manager = Manager; if (manager == null) return;
        if ((_gesture && van.Vehicle != null && van.Vehicle.Storage?.IsOpened == true) || SonVanRuntime.For(manager.draggedSlot?.assignedSlot) == van)
            CancelDrag(manager);
    }
}

/// <summary>
/// Native SlotClicked runs only when Click reports that it did not handle the click.
/// </summary>
[HarmonyPatch(typeof(ItemUIManager), nameof(ItemUIManager.SlotClicked))]
internal static class SonVanClickPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(ItemUIManager __instance, ItemSlotUI ui) => !SonVanTransfers.Click(__instance, ui);
}

/// <summary>
/// When the source slot is in a van or a van is open, the prefix returns an empty list and the
/// native method is skipped, so native quick-move finds no destinations.
/// </summary>
[HarmonyPatch(typeof(ItemUIManager), nameof(ItemUIManager.GetQuickMoveSlots))]
internal static class SonVanQuickMovePatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(ItemUIManager __instance, ItemSlot sourceSlot, ref Il2CppSystem.Collections.Generic.List<ItemSlot> __result)
    {
        if (!SonVanRuntime.Owns(sourceSlot) && SonVanRuntime.OpenVan == null) return true;
        __result = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
        return false;
    }
}

[HarmonyPatch]
internal static class SonVanControllerMovePatch
{
    /// <summary>
    /// Both controller quick-move variants share one prefix.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ItemUIManager), nameof(ItemUIManager.ControllerQuickMoveSlot));
        yield return AccessTools.Method(typeof(ItemUIManager), nameof(ItemUIManager.ControllerQuickMoveSlotSingle));
    }

    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(ItemUIManager __instance, MethodBase __originalMethod)
    {
        var slot = __instance.HoveredSlot?.assignedSlot;
        if (slot == null || (!SonVanRuntime.Owns(slot) && SonVanRuntime.OpenVan == null)) return true;
        var original = __instance.controllerQuickMoveSingle;
        // Sets the single-unit flag from whichever method was called, so QuickMove moves one unit
        // for the Single variant; finally restores the previous value even when QuickMove throws.
        __instance.controllerQuickMoveSingle = __originalMethod.Name == nameof(ItemUIManager.ControllerQuickMoveSlotSingle);
        try { SonVanTransfers.QuickMove(__instance, slot); }
        finally { __instance.controllerQuickMoveSingle = original; }
        return false;
    }
}

/// <summary>
/// Controller discard is blocked while the hovered or dragged slot belongs to a van.
/// </summary>
[HarmonyPatch(typeof(ItemUIManager), nameof(ItemUIManager.ControllerDiscardSlot))]
internal static class SonVanDiscardPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(ItemUIManager __instance) => !SonVanRuntime.Owns(__instance.HoveredSlot?.assignedSlot) && !SonVanRuntime.Owns(__instance.draggedSlot?.assignedSlot);
}
