// Stand-in for Il2CppScheduleOne.PlayerScripts.PlayerInventory: the hotbar slots and cash slot; adds items into stacks and free slots.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.PlayerScripts
{
    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public const int INVENTORY_SLOT_COUNT = 8;

        public Il2CppSystem.Collections.Generic.List<HotbarSlot> hotbarSlots = new();

        public ItemSlot cashSlot = new ItemSlot();

        public bool EquippingEnabled { get; protected set; } = true;

        public PlayerInventory()
        {
            for (var i = 0; i < INVENTORY_SLOT_COUNT; i++)
            {
                hotbarSlots.Add(new HotbarSlot());
            }
        }

        public CashInstance cashInstance => cashSlot?.ItemInstance?.TryCast<CashInstance>();

        public void SetEquippingEnabled(bool enabled) => EquippingEnabled = enabled;

        public Il2CppSystem.Collections.Generic.List<ItemSlot> GetAllInventorySlots()
        {
            var slots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
            foreach (var slot in hotbarSlots)
            {
                slots.Add(slot);
            }
            if (cashSlot != null)
            {
                slots.Add(cashSlot);
            }
            return slots;
        }

        public uint GetAmountOfItem(string id)
        {
            uint total = 0;
            foreach (var slot in hotbarSlots)
            {
                if (slot.ItemInstance != null && string.Equals(slot.ItemInstance.Definition?.ID, id, StringComparison.OrdinalIgnoreCase))
                {
                    total += (uint)slot.ItemInstance.Quantity;
                }
            }
            return total;
        }

        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1)
        {
            if (item == null)
            {
                return false;
            }
            var room = 0;
            foreach (var slot in hotbarSlots)
            {
                if (slot.IsLocked || slot.IsAddLocked)
                {
                    continue;
                }
                if (slot.ItemInstance == null)
                {
                    room += item.Definition.StackLimit;
                }
                else if (slot.ItemInstance.CanStackWith(item, false))
                {
                    room += Math.Max(0, item.Definition.StackLimit - slot.ItemInstance.Quantity);
                }
            }
            return room >= quantity;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddItemToInventory(ItemInstance item)
        {
            if (item == null)
            {
                return;
            }
            var left = item.Quantity;
            var limit = Math.Max(1, item.Definition.StackLimit);
            foreach (var slot in hotbarSlots)
            {
                if (left <= 0)
                {
                    return;
                }
                if (slot.ItemInstance != null && !slot.IsLocked && !slot.IsAddLocked && slot.ItemInstance.CanStackWith(item, false))
                {
                    var add = Math.Min(left, limit - slot.ItemInstance.Quantity);
                    if (add > 0)
                    {
                        slot.ChangeQuantity(add, false);
                        left -= add;
                    }
                }
            }
            foreach (var slot in hotbarSlots)
            {
                if (left <= 0)
                {
                    return;
                }
                if (slot.ItemInstance == null && !slot.IsLocked && !slot.IsAddLocked)
                {
                    var add = Math.Min(left, limit);
                    slot.SetStoredItem(item.GetCopy(add), false);
                    left -= add;
                }
            }
        }
    }

    public class HotbarSlot : ItemSlot
    {
    }
}
