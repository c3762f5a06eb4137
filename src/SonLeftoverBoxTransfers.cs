/*
 * Routes the game's inventory UI input away from slots owned by SonLeftoverBoxMenu, so items can
 * only leave the box, into slots outside it. Harmony prefixes on ItemUIManager call Click and
 * QuickMove and skip the game's method when these report the input as handled. DragFrame and
 * EndDrag follow the prefix convention of returning true to let the game run. A click on a filled
 * box slot starts a drag owned by this class and marked by _gesture. DragFrame drives that drag
 * each frame until a left release calls Transfer, which hands the amount to
 * SonLeftoverBoxMenu.Collect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;
using S1Interaction = Il2CppScheduleOne.Interaction.InteractableObject;
using Il2CppScheduleOne.Interaction;
using Il2CppTMPro;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrateVo;

static class SonLeftoverBoxTransfers
{
    /// <summary>
    /// Frame number of DragFrame's last full pass, so drag input is read only once per frame.
    /// </summary>
    static int _handledFrame = -1;
    /// <summary>
    /// True while a drag started by Click on a box slot is in progress.
    /// </summary>
    static bool _gesture;
    /// <summary>
    /// draggedSlot is read first, so the dragged cash slot's displayed balance can be set back to
    /// its real balance after the drag is cancelled.
    /// </summary>
    internal static void CancelVisual(ItemUIManager manager)
    {
        var sourceUi = manager.draggedSlot;
        manager.isDraggingCash = false;
        manager.draggedCashAmount = 0;
        if (manager.CashQuantityPrompt != null)
            manager.CashQuantityPrompt.gameObject.SetActive(false);
        if (manager.ItemQuantityPrompt != null)
            manager.ItemQuantityPrompt.gameObject.SetActive(false);
        if (manager.quantityChangePopRoutine != null)
        {
            manager.StopCoroutine(manager.quantityChangePopRoutine);
            manager.quantityChangePopRoutine = null;
        }
        SonVanTransfers.CancelDrag(manager);
        _gesture = false;
        var cash = sourceUi?.assignedSlot?.ItemInstance
            ?.TryCast<Il2CppScheduleOne.ItemFramework.CashInstance>();
        var ownedCashUi = sourceUi?.ItemUI?.TryCast<Il2CppScheduleOne.UI.Items.ItemUI_Cash>();
        if (cash != null && ownedCashUi != null)
            ownedCashUi.SetDisplayedBalance(cash.Balance);
    }
    /// <summary>
    /// Touches the manager only when the drag or the menu involves the box, so ordinary inventory
    /// drags are left alone; _gesture is cleared either way.
    /// </summary>
    internal static void Cancel()
    {
        var manager = Singleton<ItemUIManager>.Instance;
        if (manager != null && (_gesture ||
            SonLeftoverBoxMenu.IsOpen || SonLeftoverBoxMenu.Owns(manager.draggedSlot?.assignedSlot)))
            CancelVisual(manager);
        _gesture = false;
    }
    /// <summary>
    /// Exceptions from a transfer go to SonLeftoverBoxMenu.Report instead of reaching the game's UI
    /// code.
    /// </summary>
    static void Run(System.Action action)
    {
        try { action(); }
        catch (Exception exception) { SonLeftoverBoxMenu.Report(exception); }
    }
    static void Transfer(ItemSlot source, ItemSlot target, int amount)
    {
        // Nothing moves into a box slot, including from one box slot to another, and a source that
        // For does not map to cargo is ignored.
        if (target == null || amount < 1 || SonLeftoverBoxMenu.Owns(target)) return;
        var cargo = SonLeftoverBoxMenu.For(source);
        if (cargo != null)
            SonLeftoverBoxMenu.Collect(cargo, amount, [target]);
    }
    internal static bool QuickMove(ItemUIManager manager, ItemSlot source)
    {
        // While the menu is open, every quick move is claimed, even from player slots, and true is
        // returned whether or not anything moved. controllerQuickMoveSingle moves one item;
        // otherwise the whole stack goes to the player slots.
        if (!SonLeftoverBoxMenu.IsOpen && !SonLeftoverBoxMenu.Owns(source)) return false;
        Cancel();
        var cargo = SonLeftoverBoxMenu.For(source);
        if (cargo != null && source.Quantity > 0 && !source.IsLocked &&
            !source.IsRemovalLocked)
        {
            Run(() => SonLeftoverBoxMenu.Collect(cargo,
                manager.controllerQuickMoveSingle ? 1 : source.Quantity,
                SonVanTransfers.PlayerSlots));
        }
        return true;
    }
    internal static bool Click(ItemUIManager manager, ItemSlotUI ui)
    {
        // A drag that involves the box is finished here; the amount is read before CancelVisual
        // clears the drag.
        if (ui?.assignedSlot is not ItemSlot target) return false;
        if (manager.draggedSlot?.assignedSlot is ItemSlot source &&
            (SonLeftoverBoxMenu.Owns(source) || SonLeftoverBoxMenu.Owns(target) ||
             _gesture))
        {
            int amount = manager.draggedAmount;
            CancelVisual(manager);
            Run(() => Transfer(source, target, amount));
            return true;
        }
        if (!SonLeftoverBoxMenu.IsOpen && !SonLeftoverBoxMenu.Owns(target)) return false;
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ||
            manager.controllerQuickMoveSingle)
            return QuickMove(manager, target);
        if (!SonLeftoverBoxMenu.Owns(target)) return false;
        // Empty or locked box slots swallow the click.
        if (target.Quantity < 1 || target.IsLocked || target.IsRemovalLocked)
            return true;
        // Starts a whole-stack drag owned by this class. raycastTarget is turned off on the icon's
        // graphics, so the icon under the cursor does not block detection of the hovered slot.
        CancelVisual(manager);
        _gesture = true;
        manager.draggedSlot = ui;
        manager.draggedAmount = target.Quantity;
        ui.IsBeingDragged = true;
        manager.tempIcon = ui.DuplicateIcon(manager.Canvas.transform, manager.draggedAmount);
        foreach (var graphic in manager.tempIcon.GetComponentsInChildren<Graphic>(true))
            graphic.raycastTarget = false;
        manager.tempIcon.position = Input.mousePosition;
        manager.customDragAmount = false;
        return true;
    }
    internal static bool DragFrame(ItemUIManager manager)
    {
        // With nothing dragged, the game's drag code runs.
        if (manager.draggedSlot?.assignedSlot is not ItemSlot source)
        {
            _gesture = false;
            return true;
        }
        var hovered = manager.GetHoveredItemSlot()?.assignedSlot;
        if (!_gesture && !SonLeftoverBoxMenu.Owns(source) && !SonLeftoverBoxMenu.Owns(hovered))
            return true;
        // A second call in the same frame skips the game's code without handling input again.
        if (_handledFrame == Time.frameCount) return false;
        _handledFrame = Time.frameCount;
        if (manager.tempIcon != null) manager.tempIcon.position = Input.mousePosition;
        float scroll = Input.mouseScrollDelta.y;
        // Scrolling steps the amount by one, clamped between 1 and the stack size. Right click
        // halves it with integer division, never below 1, so 7 becomes 3 and 1 stays 1.
        if (scroll != 0)
            manager.SetDraggedAmount(Math.Clamp(manager.draggedAmount + Math.Sign(scroll),
                1, source.Quantity));
        if (Input.GetMouseButtonDown(1))
            manager.SetDraggedAmount(Math.Max(1, manager.draggedAmount / 2));
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            CancelVisual(manager);
            return false;
        }
        // On left release the amount goes to the slot under the cursor; with no slot there,
        // Transfer does nothing.
        if (Input.GetMouseButtonUp(0))
        {
            int amount = manager.draggedAmount;
            CancelVisual(manager);
            Run(() => Transfer(source, hovered, amount));
        }
        return false;
    }
    /// <summary>
    /// Ends a box-related drag itself and skips the game's end-drag handling.
    /// </summary>
    internal static bool EndDrag(ItemUIManager manager)
    {
        if (_gesture || SonLeftoverBoxMenu.Owns(manager.draggedSlot?.assignedSlot) ||
            SonLeftoverBoxMenu.Owns(manager.GetHoveredItemSlot()?.assignedSlot))
        {
            Cancel();
            return false;
        }
        return true;
    }
}
/// <summary>
/// Priority.First makes these prefixes run ahead of other prefixes on the same methods.
/// </summary>
[HarmonyPatch(typeof(ItemUIManager), nameof(ItemUIManager.SlotClicked))]
static class SonLeftoverBoxClickPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool Prefix(ItemUIManager __instance, ItemSlotUI ui)
        => !SonLeftoverBoxTransfers.Click(__instance, ui);
}
/// <summary>
/// Returning an empty list means the game finds no quick-move targets while the box is involved.
/// </summary>
[HarmonyPatch(typeof(ItemUIManager), nameof(ItemUIManager.GetQuickMoveSlots))]
static class SonLeftoverBoxQuickMovePatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool Prefix(ItemSlot sourceSlot,
        ref Il2CppSystem.Collections.Generic.List<ItemSlot> __result)
    {
        if (!SonLeftoverBoxMenu.Owns(sourceSlot) && !SonLeftoverBoxMenu.IsOpen)
            return true;
        __result = new();
        return false;
    }
}
/// <summary>
/// A controller grab on a hovered slot is handled like a click.
/// </summary>
[HarmonyPatch(typeof(ItemUIManager), nameof(ItemUIManager.ControllerGrabAllSlot))]
static class SonLeftoverBoxControllerGrabPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool Prefix(ItemUIManager __instance) =>
        __instance.HoveredSlot == null || !SonLeftoverBoxTransfers.Click(__instance, __instance.HoveredSlot);
}
/// <summary>
/// One prefix serves both controller quick-move methods, with the single variant told apart by the
/// original method's name. controllerQuickMoveSingle is restored in finally, so the game's own
/// value survives the call, and the original method never runs past the guard.
/// </summary>
[HarmonyPatch]
static class SonLeftoverBoxControllerMovePatch
{
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ItemUIManager),
            nameof(ItemUIManager.ControllerQuickMoveSlot));
        yield return AccessTools.Method(typeof(ItemUIManager),
            nameof(ItemUIManager.ControllerQuickMoveSlotSingle));
    }
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool Prefix(ItemUIManager __instance, System.Reflection.MethodBase __originalMethod)
    {
        var hoveredUi = __instance.HoveredSlot;
        var hoveredSlot = hoveredUi?.assignedSlot;
        if (hoveredSlot == null || (!SonLeftoverBoxMenu.IsOpen &&
            !SonLeftoverBoxMenu.Owns(hoveredSlot)))
            return true;
        bool wasSingle = __instance.controllerQuickMoveSingle;
        __instance.controllerQuickMoveSingle = __originalMethod.Name ==
            nameof(ItemUIManager.ControllerQuickMoveSlotSingle);
        try { SonLeftoverBoxTransfers.QuickMove(__instance, hoveredSlot); }
        finally { __instance.controllerQuickMoveSingle = wasSingle; }
        return false;
    }
}
/// <summary>
/// Discarding is blocked while the hovered or dragged slot belongs to the box.
/// </summary>
[HarmonyPatch(typeof(ItemUIManager), nameof(ItemUIManager.ControllerDiscardSlot))]
static class SonLeftoverBoxDiscardPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool Prefix(ItemUIManager __instance) =>
        !SonLeftoverBoxMenu.Owns(__instance.HoveredSlot?.assignedSlot) &&
        !SonLeftoverBoxMenu.Owns(__instance.draggedSlot?.assignedSlot);
}
