// Stand-in for Il2CppScheduleOne.UI.Items.ItemUIManager: the manager of slot clicks, drags and quick moves between item slots, as far as the target slot takes the item.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.UI.Items;

public class ItemUIManager : Il2CppScheduleOne.DevUtilities.Singleton<ItemUIManager>
{
    public Canvas Canvas;
    public ItemSlotUI ItemSlotUIPrefab;
    public RectTransform CashQuantityPrompt;
    public RectTransform ItemQuantityPrompt;
    public Il2CppSystem.Collections.Generic.List<ItemSlot> PrimarySlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
    public Il2CppSystem.Collections.Generic.List<ItemSlot> SecondarySlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
    public bool QuickMoveEnabled;
    public ItemSlotUI HoveredSlot;
    public ItemSlotUI draggedSlot;
    public int draggedAmount;
    public bool customDragAmount;
    public RectTransform tempIcon;
    public bool isDraggingCash;
    public float draggedCashAmount;
    public bool controllerQuickMoveSingle;
    public Coroutine quantityChangePopRoutine;

    public bool IsDraggingCash => isDraggingCash;

    public bool IsCurrentlyDragging => draggedSlot != null || isDraggingCash;

    public void EnableQuickMove(Il2CppSystem.Collections.Generic.List<ItemSlot> primarySlots, Il2CppSystem.Collections.Generic.List<ItemSlot> secondarySlots = null)
    {
        PrimarySlots = primarySlots ?? new Il2CppSystem.Collections.Generic.List<ItemSlot>();
        SecondarySlots = secondarySlots ?? new Il2CppSystem.Collections.Generic.List<ItemSlot>();
        QuickMoveEnabled = true;
    }

    public ItemSlotUI GetHoveredItemSlot() => HoveredSlot;

    public void SetDraggedAmount(int amount)
    {
        draggedAmount = amount;
        customDragAmount = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SlotClicked(ItemSlotUI ui)
    {
        if (ui?.assignedSlot == null)
        {
            return;
        }
        if (draggedSlot == null)
        {
            if (ui.assignedSlot.ItemInstance == null || ui.assignedSlot.IsLocked || ui.assignedSlot.IsRemovalLocked)
            {
                return;
            }
            draggedSlot = ui;
            draggedAmount = ui.assignedSlot.Quantity;
            customDragAmount = false;
            ui.IsBeingDragged = true;
            return;
        }
        HoveredSlot = ui;
        EndDrag();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndDrag()
    {
        var source = draggedSlot?.assignedSlot;
        var target = HoveredSlot?.assignedSlot;
        if (source?.ItemInstance != null && target != null && target != source && draggedAmount > 0)
        {
            Move(source, target, Math.Min(draggedAmount, source.Quantity));
        }
        if (draggedSlot != null)
        {
            draggedSlot.IsBeingDragged = false;
        }
        draggedSlot = null;
        draggedAmount = 0;
        customDragAmount = false;
        if (tempIcon != null)
        {
            Destroy(tempIcon.gameObject);
            tempIcon = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndCashDrag()
    {
        isDraggingCash = false;
        draggedCashAmount = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Il2CppSystem.Collections.Generic.List<ItemSlot> GetQuickMoveSlots(ItemSlot sourceSlot)
    {
        var result = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
        if (!QuickMoveEnabled || sourceSlot == null)
        {
            return result;
        }
        var targets = PrimarySlots.Contains(sourceSlot) ? SecondarySlots : PrimarySlots;
        foreach (var slot in targets)
        {
            if (slot != null && !slot.IsLocked && !slot.IsAddLocked)
            {
                result.Add(slot);
            }
        }
        return result;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ControllerQuickMoveSlot() => QuickMove(HoveredSlot, false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ControllerQuickMoveSlotSingle() => QuickMove(HoveredSlot, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ControllerDiscardSlot()
    {
        var slot = HoveredSlot?.assignedSlot;
        if (slot?.ItemInstance != null && !slot.IsLocked && !slot.IsRemovalLocked)
        {
            slot.ClearStoredInstance(false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ControllerGrabAllSlot() => QuickMove(HoveredSlot, false);

    private void QuickMove(ItemSlotUI ui, bool single)
    {
        var source = ui?.assignedSlot;
        if (source?.ItemInstance == null || source.IsLocked || source.IsRemovalLocked)
        {
            return;
        }
        var remaining = single ? 1 : source.Quantity;
        foreach (var target in GetQuickMoveSlots(source))
        {
            if (remaining <= 0 || source.ItemInstance == null)
            {
                break;
            }
            remaining -= Move(source, target, remaining);
        }
    }

    // Moves up to amount from source into target, as many as the target's filters and capacity take.
    private static int Move(ItemSlot source, ItemSlot target, int amount)
    {
        amount = Math.Min(amount, target.GetCapacityForItem(source.ItemInstance));
        if (amount <= 0)
        {
            return 0;
        }
        if (target.ItemInstance == null)
        {
            target.SetStoredItem(source.ItemInstance.GetCopy(amount), false);
        }
        else
        {
            target.ChangeQuantity(amount, false);
        }
        source.ChangeQuantity(-amount, false);
        return amount;
    }
}
