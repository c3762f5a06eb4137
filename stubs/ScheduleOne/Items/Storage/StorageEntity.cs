// Stand-in for Il2CppScheduleOne.Storage.StorageEntity: a storage container that owns item slots and can be opened and closed.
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

        public void Open() => IsOpened = true;

        public void Close() => IsOpened = false;
    }
}
