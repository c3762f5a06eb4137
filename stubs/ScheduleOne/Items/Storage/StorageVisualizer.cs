// Stand-in for Il2CppScheduleOne.Storage.StorageVisualizer: shows the contents of watched slots as stored items under a container.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.Storage
{
    public class StorageVisualizer : MonoBehaviour
    {
        private readonly System.Collections.Generic.List<ItemSlot> _slots = new();

        public Il2CppReferenceArray<StorageGrid> StorageGrids { get; set; }

        public Transform ItemContainer { get; set; }

        public bool FullRefreshOnItemRemoved { get; set; }

        public bool BlockRefreshes { get; set; }

        public Il2CppSystem.Collections.Generic.Dictionary<StorableItemInstance, Il2CppSystem.Collections.Generic.List<StoredItem>> activeStoredItems { get; } = new();

        public void AddSlot(ItemSlot slot, bool refresh = false)
        {
            if (slot == null || _slots.Contains(slot))
            {
                return;
            }
            _slots.Add(slot);
            if (refresh)
            {
                RefreshVisuals();
            }
        }

        public void RefreshVisuals()
        {
            if (BlockRefreshes)
            {
                return;
            }
            foreach (var shown in activeStoredItems.Values)
            {
                foreach (var stored in shown)
                {
                    if (stored != null)
                    {
                        Destroy(stored.gameObject);
                    }
                }
            }
            activeStoredItems.Clear();
            if (ItemContainer == null)
            {
                return;
            }
            foreach (var slot in _slots)
            {
                var instance = slot.Quantity > 0 ? slot.ItemInstance?.TryCast<StorableItemInstance>() : null;
                var prefab = instance?.StoredItem;
                if (prefab == null)
                {
                    continue;
                }
                var clone = Instantiate(prefab, ItemContainer, false);
                clone.InitializeStoredItem(instance, null, Vector2.zero, 0f);
                if (!activeStoredItems.ContainsKey(instance))
                {
                    activeStoredItems[instance] = new Il2CppSystem.Collections.Generic.List<StoredItem>();
                }
                activeStoredItems[instance].Add(clone);
            }
        }
    }
}
