// Stand-in for Il2CppScheduleOne.Storage.StorageEntity: a storage container that makes and owns its item slots on Awake; opened and closed in the storage menu.
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.Storage
{
    public class StorageEntity : MonoBehaviour, IItemSlotOwner
    {
        public enum EAccessSettings
        {
            Closed,
            SinglePlayerOnly,
            Full
        }

        public string StorageEntityName { get; set; } = "Storage";

        public string StorageEntitySubtitle { get; set; } = string.Empty;

        public int SlotCount { get; set; } = 5;

        public int DisplayRowCount { get; set; } = 1;

        public bool SlotsAreFilterable { get; set; } = true;

        public EAccessSettings AccessSettings { get; set; } = EAccessSettings.Full;

        public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; set; } = new();

        public bool IsOpened { get; private set; }

        // The player opens it: the storage menu shows its slots.
        public void Open()
        {
            if (IsOpened)
            {
                return;
            }
            IsOpened = true;
            Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.StorageMenu>.Instance?.Open(this);
        }

        public void Close()
        {
            if (!IsOpened)
            {
                return;
            }
            IsOpened = false;
            var menu = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.StorageMenu>.Instance;
            if (menu != null && menu.OpenedStorageEntity == this)
            {
                menu.Close();
            }
        }

        protected virtual void Awake()
        {
            var own = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
            foreach (var slot in ItemSlots.ToArray().Where(s => ReferenceEquals(s.SlotOwner, this)))
            {
                own.Add(slot);
            }
            ItemSlots = own;
            while (ItemSlots.Count < SlotCount)
            {
                new ItemSlot().SetSlotOwner(this);
            }
        }
    }
}
