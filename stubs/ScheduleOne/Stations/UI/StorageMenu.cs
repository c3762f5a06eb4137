// Stand-in for Il2CppScheduleOne.UI.StorageMenu: the storage menu that shows a slot owner's or an opened storage's slots with a title and close callback.
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI;

public class StorageMenu : Il2CppScheduleOne.DevUtilities.Singleton<StorageMenu>
{
    public class MenuState : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<ItemSlot> SecondarySlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();

        public void SetQuickMoveSecondarySlots(Il2CppSystem.Collections.Generic.List<ItemSlot> slots) => SecondarySlots = slots;
    }

    public bool IsOpen;
    public StorageEntity OpenedStorageEntity;
    public IItemSlotOwner OpenedOwner;
    public ItemSlotUI[] SlotsUIs = new ItemSlotUI[0];
    public GridLayoutGroup SlotGridLayout;
    public RectTransform Container;
    public RectTransform SlotContainer;
    public RectTransform CloseButtonContainer;
    public TextMeshProUGUI TitleLabel;
    public TextMeshProUGUI SubtitleLabel;
    public MenuState State = new MenuState();
    public Il2CppSystem.Action onClosed;

    public void Open(string title, string subtitle, IItemSlotOwner owner, Il2CppSystem.Action onClosed = null)
    {
        OpenedOwner = owner;
        this.onClosed = onClosed;
        if (TitleLabel != null)
        {
            TitleLabel.text = title;
        }
        if (SubtitleLabel != null)
        {
            SubtitleLabel.text = subtitle;
        }
        IsOpen = true;
        gameObject?.SetActive(true);
    }

    // An opened storage entity: its name, its slots in the slot UIs, quick moves between it and the player's inventory.
    public void Open(StorageEntity entity)
    {
        Open(entity.StorageEntityName, entity.StorageEntitySubtitle, entity);
        OpenedStorageEntity = entity;
        for (var i = 0; i < SlotsUIs.Length; i++)
        {
            SlotsUIs[i].gameObject.SetActive(i < entity.ItemSlots.Count);
            if (i < entity.ItemSlots.Count)
            {
                SlotsUIs[i].AssignSlot(entity.ItemSlots[i]);
            }
        }
        var player = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerInventory>.Instance;
        Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.Items.ItemUIManager>.Instance?.EnableQuickMove(player?.GetAllInventorySlots(), entity.ItemSlots);
    }

    public void Close()
    {
        if (!IsOpen)
        {
            return;
        }
        var entity = OpenedStorageEntity;
        IsOpen = false;
        foreach (var ui in SlotsUIs)
        {
            ui?.ClearSlot();
        }
        OpenedStorageEntity = null;
        OpenedOwner = null;
        gameObject?.SetActive(false);
        var callback = onClosed;
        onClosed = null;
        callback?.Invoke();
        entity?.Close();
    }
}
