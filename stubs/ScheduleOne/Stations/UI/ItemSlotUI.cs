// Stand-in for Il2CppScheduleOne.UI.ItemSlotUI: the UI of one item slot: the slot it shows, its item UI and lock state.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Items;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI;

public class ItemSlotUI : MonoBehaviour
{
    public ItemSlot assignedSlot;
    public RectTransform Rect;
    public Image Background;
    public GameObject LockContainer;
    public ItemUI ItemUI;
    public bool IsBeingDragged;
    public bool LockVisible;

    public void AssignSlot(ItemSlot s)
    {
        assignedSlot = s;
        UpdateUI();
    }

    public void ClearSlot()
    {
        assignedSlot = null;
        UpdateUI();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateUI()
    {
        if (ItemUI != null)
        {
            ItemUI.Setup(assignedSlot?.ItemInstance);
        }
        SetLockVisible(assignedSlot != null && assignedSlot.IsLocked);
    }

    public void SetLockVisible(bool vis)
    {
        LockVisible = vis;
        LockContainer?.SetActive(vis);
    }

    public RectTransform DuplicateIcon(Transform parent, int overriddenQuantity = -1)
    {
        var icon = new GameObject("DuplicateIcon").AddComponent<RectTransform>();
        icon.SetParent(parent, false);
        return icon;
    }
}
