// Stand-in for Il2CppScheduleOne.ItemFramework.ItemSlot: holds one item stack, applies filters and locks, and raises its change events.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemSlot : Il2CppSystem.Object
    {
        private ItemInstance _hooked;

        public ItemSlot()
        {
        }

        public ItemSlot(bool canPlayerSetFilter)
        {
            CanPlayerSetFilter = canPlayerSetFilter;
        }

        public ItemInstance ItemInstance { get; protected set; }

        public IItemSlotOwner SlotOwner { get; protected set; }

        public bool CanPlayerSetFilter { get; set; }

        public bool IsLocked { get; set; }

        public bool IsAddLocked { get; protected set; }

        public bool IsRemovalLocked { get; protected set; }

        public Il2CppSystem.Collections.Generic.List<ItemFilter> HardFilters { get; set; } = new();

        public SlotFilter PlayerFilter { get; protected set; } = new();

        public Il2CppSystem.Action onItemDataChanged { get; set; }

        public Il2CppSystem.Action onItemInstanceChanged { get; set; }

        public int Quantity => ItemInstance?.Quantity ?? 0;

        public void SetSlotOwner(IItemSlotOwner owner)
        {
            SlotOwner = owner;
            if (owner != null && !owner.ItemSlots.Contains(this))
            {
                owner.ItemSlots.Add(this);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void SetStoredItem(ItemInstance instance, bool _internal = false)
        {
            Unhook();
            ItemInstance = instance;
            if (instance != null)
            {
                _hooked = instance;
                instance.DataChangedHooks += ItemDataChanged;
                instance.ClearRequestHooks += ClearItemInstanceRequested;
            }
            onItemInstanceChanged?.Invoke();
            ItemDataChanged();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void InsertItem(ItemInstance item)
        {
            if (ItemInstance == null)
            {
                SetStoredItem(item);
            }
            else
            {
                ChangeQuantity(item.Quantity);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void AddItem(ItemInstance item, bool _internal = false)
        {
            if (ItemInstance == null)
            {
                SetStoredItem(item, _internal);
            }
            else
            {
                ChangeQuantity(item.Quantity, _internal);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ClearStoredInstance(bool _internal = false)
        {
            if (ItemInstance == null)
            {
                return;
            }
            Unhook();
            ItemInstance = null;
            onItemInstanceChanged?.Invoke();
            ItemDataChanged();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void SetQuantity(int amount, bool _internal = false)
        {
            ItemInstance?.SetQuantity(amount);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ChangeQuantity(int change, bool _internal = false)
        {
            ItemInstance?.ChangeQuantity(change);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ClearItemInstanceRequested() => ClearStoredInstance();

        public virtual void ItemDataChanged() => onItemDataChanged?.Invoke();

        public void SetIsAddLocked(bool locked) => IsAddLocked = locked;

        public void SetIsRemovalLocked(bool locked) => IsRemovalLocked = locked;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool DoesItemMatchHardFilters(ItemInstance item)
        {
            foreach (var filter in HardFilters)
            {
                if (!filter.DoesItemMatchFilter(item))
                {
                    return false;
                }
            }
            return true;
        }

        public virtual bool DoesItemMatchPlayerFilters(ItemInstance item) => PlayerFilter == null || PlayerFilter.DoesItemMatchFilter(item);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual int GetCapacityForItem(ItemInstance item, bool checkPlayerFilters = false)
        {
            if (item == null || IsLocked || IsAddLocked || !DoesItemMatchHardFilters(item) || (checkPlayerFilters && !DoesItemMatchPlayerFilters(item)))
            {
                return 0;
            }
            if (ItemInstance == null)
            {
                return item.StackLimit;
            }
            return ItemInstance.CanStackWith(item, false) ? Math.Max(0, ItemInstance.StackLimit - Quantity) : 0;
        }

        private void Unhook()
        {
            if (_hooked != null)
            {
                _hooked.DataChangedHooks -= ItemDataChanged;
                _hooked.ClearRequestHooks -= ClearItemInstanceRequested;
                _hooked = null;
            }
        }
    }
}
