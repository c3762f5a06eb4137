/*
 * Lets the phone app pick strain samples from the player's inventory by click, shift-click
 * quick-add, or drag, either from its own bound entry visuals or from the game's native item drag.
 * Entries lists eligible slots, and Validate re-checks a captured Reference against the live
 * inventory before a selection reaches the owner. One Active instance, set by SetTarget, receives
 * the Harmony prefixes on ItemUIManager: SlotClicked is routed to InterceptClick, and Update and
 * LateUpdate go through SonPhoneInventoryGuard. Custom drags keep their state in _drag and _ghost,
 * native drags in _nativeDrag and _nativeManager. CancelDrag clears both, and Dispose detaches
 * Active and cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrateVo;

// Owns native dragging and an exact-visual ghost.
internal sealed class SonPhoneInventory(SonPhoneApp owner, Action<SonPhoneInventory.Reference>? queueSample = null) : IDisposable
{
    private readonly SonPhoneApp _owner = owner;
    private readonly Action<Reference>? _queueSample = queueSample;
    /// <summary>
    /// Set by SetTarget; Dispose clears it only while it still points at this instance, so
    /// disposing an older instance leaves a newer one's registration intact.
    /// </summary>
    internal static SonPhoneInventory? Active { get; private set; }
    /// <summary>
    /// True during a custom drag or while _nativeDrag holds a nonzero native source pointer;
    /// InterceptClick refuses quick-add in either case.
    /// </summary>
    internal bool Dragging => _drag != null || _nativeDrag.NativeSource != 0;
    private readonly SonPhoneDragState _nativeDrag = new();
    private Reference? _drag;
    private Image? _ghost;
    private RectTransform? _target;
    private ItemUIManager? _nativeManager;
    private bool _disposed;

    /// <summary>
    /// Captured when the player clicks or starts a drag; the slot's contents can change afterwards,
    /// so Validate checks it again before use.
    /// </summary>
    internal sealed record Reference(ItemSlot Source, string ItemId, string RecipeKey);
    internal sealed record Entry(Reference Reference, SonPrototypeChoice Choice, int Count, Sprite? Icon);

    /// <summary>
    /// Yields one entry per slot holding at least one unit of an item whose ID matches a prototype.
    /// Null, empty, locked and removal-locked slots are skipped, and a missing inventory gives an
    /// empty array. Prototype ItemIds must be unique, or ToDictionary throws.
    /// </summary>
    internal static Entry[] Entries()
    {
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        if (inventory == null) return [];
        var prototypes = SonService.Prototypes().ToDictionary(p => p.ItemId, StringComparer.Ordinal);
        var entries = new List<Entry>();
        foreach (var slot in inventory.GetAllInventorySlots())
        {
            var item = slot?.ItemInstance;
            if (slot == null || item == null || item.Quantity < 1 || slot.IsLocked || slot.IsRemovalLocked ||
                !prototypes.TryGetValue(item.Definition.ID, out var choice)) continue;
            entries.Add(new(new(slot, choice.ItemId, choice.Key), choice, item.Quantity, item.Definition.Icon));
        }
        return entries.ToArray();
    }

    /// <summary>
    /// Builds one pointer:id:count part per entry joined by "|"; two snapshots give equal strings
    /// only when they list the same slots, items and counts in the same order.
    /// </summary>
    internal static string Signature(IEnumerable<Entry> entries) =>
        string.Join("|", entries.Select(e => e.Reference.Source.Pointer + ":" + e.Reference.ItemId + ":" + e.Count));

    /// <summary>
    /// Throws if there is no inventory or no prototype has the key; SingleOrDefault also throws
    /// when more than one matches. Every slot is projected for SonPhoneRules.ValidateSample, with
    /// empty slots as "" and 0 and both lock flags merged. The sample must meet the required count
    /// for the choice's kind.
    /// </summary>
    internal static SonPrototypeChoice Validate(Reference reference)
    {
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        if (inventory == null) throw new InvalidOperationException(ModText.T("Sample is no longer in your inventory."));
        var prototypes = SonService.Prototypes();
        var choice = prototypes.SingleOrDefault(p => p.Key == reference.RecipeKey) ??
            throw new InvalidOperationException(ModText.T("This strain is not eligible for registration."));
        var inventoryItems = inventory.GetAllInventorySlots().ToArray().Select(slot => new SonPhoneRules.InventoryItem(
            slot.Pointer.ToInt64(), slot.ItemInstance?.Definition.ID ?? "", slot.ItemInstance?.Quantity ?? 0, slot.IsLocked || slot.IsRemovalLocked));
        SonPhoneRules.ValidateSample(new(reference.Source.Pointer.ToInt64(), reference.ItemId, reference.RecipeKey), inventoryItems,
            prototypes.ToDictionary(p => p.Key, p => p.ItemId, StringComparer.Ordinal), SonSampleRules.Required(choice.Kind));
        return choice;
    }

    /// <summary>
    /// Compares queued recipe keys against the keys of entries holding at least the required count;
    /// a key appears once per qualifying slot.
    /// </summary>
    internal static void ValidateQueue(IEnumerable<SonSubmission> submissions) =>
        SonPhoneRules.ValidateQueue(submissions.Select(s => s.RecipeKey),
            Entries().Where(e => e.Count >= SonSampleRules.Required(e.Choice.Kind)).Select(e => e.Choice.Key));


    /// <summary>
    /// Ignored after Dispose; otherwise also makes this instance the Active one.
    /// </summary>
    internal void SetTarget(RectTransform? target)
    {
        if (_disposed) return;
        _target = target; Active = this;
    }

    /// <summary>
    /// Callbacks from a disposed or superseded instance do nothing.
    /// </summary>
    private void Run(Action action)
    {
        if (!_disposed && ReferenceEquals(Active, this)) _owner.Run(action);
    }

    /// <summary>
    /// Validate runs inside the action, so a failed check stops Apply from running.
    /// </summary>
    internal void Click(Reference reference, bool allowQuickAdd = true)
    {
        if (_disposed || !ReferenceEquals(Active, this) || !_owner.IsOpen()) return;
        var quickAdd = allowQuickAdd && SonPhoneSampleSelection.QuickAdd(Input.GetKey(KeyCode.LeftShift), Input.GetKey(KeyCode.RightShift));
        Run(() => { Validate(reference); SonPhoneSampleSelection.Apply(reference, quickAdd, _owner.SelectSample, _queueSample); });
    }

    internal void Bind(RectTransform visual, Entry entry)
    {
        // A click that ends a drag is ignored, so a drop is not also a click; only left clicks may
        // quick-add.
        SonPhoneUi.Trigger(visual.gameObject, EventTriggerType.PointerClick,
            (PointerEventData data) => { if (!data.dragging) Click(entry.Reference, data.button == PointerEventData.InputButton.Left); });
        SonPhoneUi.Trigger(visual.gameObject, EventTriggerType.BeginDrag, (PointerEventData data) => Run(() =>
        {
            // Any leftover custom or native drag is cleared before a new one starts; without a
            // root no drag begins.
            Validate(entry.Reference); CancelDrag(); if (_owner.Root == null) return;
            try
            {
                // Centre anchors make the anchoredPosition set by MoveGhost match the root's local
                // point; SetAsLastSibling draws the ghost above its siblings. On an exception, the
                // half-built ghost is destroyed and the error rethrown.
                _drag = entry.Reference; _ghost = SonPhoneUi.Picture(_owner.Root, entry.Icon, 48);
                _ghost!.rectTransform.anchorMin = _ghost.rectTransform.anchorMax = new(.5f, .5f); _ghost.rectTransform.sizeDelta = new(48, 48);
                _ghost.color = new(1, 1, 1, .8f); _ghost.transform.SetAsLastSibling(); MoveGhost(data);
            }
            catch { CancelDrag(); throw; }
        }));
        SonPhoneUi.Trigger(visual.gameObject, EventTriggerType.Drag, (PointerEventData data) => Run(() => MoveGhost(data)));
        SonPhoneUi.Trigger(visual.gameObject, EventTriggerType.EndDrag, (PointerEventData data) => Run(() =>
        {
            // The dragged reference and the hit test are read before CancelDrag clears them; a
            // selection happens only for a drop inside the target.
            var dropped = _drag; var inside = Contains(data.position, data.pressEventCamera); CancelDrag();
            if (dropped != null && inside) _owner.SelectSample(dropped);
        }));
    }

    /// <summary>
    /// Returns true, which skips the game's SlotClicked, only for a shift-click while this instance
    /// is active, has a queue callback, the phone is open, the target is visible and no drag runs.
    /// The slot must also be a player inventory slot holding a prototype item.
    /// </summary>
    internal bool InterceptClick(ItemUIManager manager, ItemSlotUI ui)
    {
        if (_disposed || !ReferenceEquals(Active, this) || _queueSample == null || !_owner.IsOpen() || _target == null ||
            !_target.gameObject.activeInHierarchy || Dragging || manager.IsCurrentlyDragging ||
            !SonPhoneSampleSelection.QuickAdd(Input.GetKey(KeyCode.LeftShift), Input.GetKey(KeyCode.RightShift))) return false;
        var source = ui?.assignedSlot;
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        // Slots are matched by native pointer, not by wrapper identity.
        if (source == null || inventory == null || !inventory.GetAllInventorySlots().ToArray()
                .Any(slot => slot != null && slot.Pointer == source.Pointer)) return false;
        var id = source.ItemInstance?.Definition.ID;
        var prototype = SonService.Prototypes().FirstOrDefault(p => p.ItemId == id);
        if (prototype == null) return false;
        Click(new(source, prototype.ItemId, prototype.Key));
        return true;
    }

    private void MoveGhost(PointerEventData data)
    {
        if (_ghost == null || _owner.Root == null) return;
        // If the point can't be mapped, the ghost keeps its last position.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_owner.Root, data.position, data.pressEventCamera, out var local))
            _ghost.rectTransform.anchoredPosition = local;
    }

    /// <summary>
    /// True only when the active target contains the point.
    /// </summary>
    private bool Contains(Vector2 position, Camera? camera)
    {
        if (_target == null || !_target.gameObject.activeInHierarchy || !RectTransformUtility.RectangleContainsScreenPoint(_target, position, camera)) return false;
        // Controls can scroll away from earlier clip ancestors; the viewport is the only position-stable parent.
        var scroll = _target.GetComponentInParent<ScrollRect>(); return scroll == null || scroll.viewport == null || RectTransformUtility.RectangleContainsScreenPoint(scroll.viewport, position, camera);
    }

    internal bool Intercept(ItemUIManager manager)
    {
        // With no native drag in progress, the observer is reset to pointer 0 and the manager is
        // forgotten.
        if (_disposed || !_owner.IsOpen() || _target == null || !manager.IsCurrentlyDragging || manager.draggedSlot == null) { _nativeDrag.Observe(0, false); _nativeManager = null; return false; }
        var canvas = _target.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera for the screen-point tests.
        var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        var inside = Contains(Input.mousePosition, camera);
        _nativeDrag.Observe(manager.draggedSlot.Pointer.ToInt64(), inside);
        // The manager is kept only while over the target, so CancelNativeDrag ends only drags that
        // reached it.
        _nativeManager = inside ? manager : null; if (!inside) return false;
        if (Input.GetMouseButtonUp(0))
        {
            // The source and ID are read before CancelNativeDrag ends the native drag.
            var source = manager.draggedSlot.assignedSlot;
            var id = source?.ItemInstance?.Definition.ID;
            CancelNativeDrag();
            Run(() =>
            {
                var prototype = SonService.Prototypes().FirstOrDefault(p => p.ItemId == id);
                // Thrown inside Run, so the failure goes to the owner's handling.
                if (source == null || prototype == null) throw new InvalidOperationException(ModText.T("Select an eligible prototype sample."));
                _owner.SelectSample(new(source, prototype.ItemId, prototype.Key));
            });
        }
        return true;
    }

    /// <summary>
    /// Fields are cleared before Destroy, so state stays reset even if Destroy throws; finally
    /// still cancels any native drag.
    /// </summary>
    internal void CancelDrag()
    {
        _drag = null;
        var ghost = _ghost;
        _ghost = null;
        try { if (ghost != null) UnityEngine.Object.Destroy(ghost.gameObject); }
        finally { CancelNativeDrag(); }
    }

    private void CancelNativeDrag()
    {
        var manager = _nativeManager;
        _nativeManager = null;
        var slot = manager != null && manager.IsCurrentlyDragging ? manager.draggedSlot : null;
        // Pointer is 0 when there is no manager or it is no longer dragging;
        // _nativeDrag.TakeCancellation decides whether to end the drag.
        long pointer = slot is not null ? slot.Pointer.ToInt64() : 0L;
        if (_nativeDrag.TakeCancellation(pointer) && manager != null)
        {
            // Cash drags need EndCashDrag; all other drags use EndDrag.
            if (manager.IsDraggingCash) { manager.EndCashDrag(); return; }
            manager.EndDrag();
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        if (ReferenceEquals(Active, this)) Active = null;
        _target = null;
        CancelDrag();
    }
}

[HarmonyPatch(typeof(ItemUIManager), nameof(ItemUIManager.SlotClicked))]
internal static class SonPhoneInventoryClickPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(ItemUIManager __instance, ItemSlotUI ui)
    {
        // Returning false skips the game's SlotClicked. With no Active instance the game runs
        // normally.
        var inventory = SonPhoneInventory.Active;
        if (inventory == null) return true;
        try { return !inventory.InterceptClick(__instance, ui); }
        catch (Exception ex) { SonPhoneAppRuntime.Report(ModText.T("Sample selection failed: ") + ex.Message); return false; }
    }
}

/// <summary>
/// Update and LateUpdate run only when SonPhoneInventoryGuard.Allow returns true; Priority.First
/// orders these prefixes ahead of others.
/// </summary>
[HarmonyPatch(typeof(ItemUIManager), nameof(ItemUIManager.Update))]
internal static class SonPhoneInventoryUpdatePatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(ItemUIManager __instance) => SonPhoneInventoryGuard.Allow(__instance);
}

[HarmonyPatch(typeof(ItemUIManager), nameof(ItemUIManager.LateUpdate))]
internal static class SonPhoneInventoryLateUpdatePatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(ItemUIManager __instance) => SonPhoneInventoryGuard.Allow(__instance);
}
