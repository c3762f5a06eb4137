// Stand-in for Il2CppScheduleOne.ItemFramework.ItemInstance: a stack of one item kind with a quantity and a data-changed callback.
using Il2CppScheduleOne.Persistence.Datas;

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemInstance()
        {
        }

        public ItemInstance(ItemDefinition definition, int quantity)
        {
            Definition = definition;
            Quantity = quantity;
        }

        public ItemDefinition Definition { get; set; }

        public int Quantity { get; set; }

        public Il2CppSystem.Action onDataChanged { get; set; }

        internal System.Action DataChangedHooks { get; set; }

        internal System.Action ClearRequestHooks { get; set; }

        public string ID => Definition?.ID;

        public string Name => Definition?.Name;

        public int StackLimit => Definition?.StackLimit ?? 0;

        public virtual ItemInstance GetCopy(int overrideQuantity = -1) =>
            new ItemInstance(Definition, overrideQuantity == -1 ? Quantity : overrideQuantity);

        public virtual bool CanStackWith(ItemInstance other, bool checkQuantities = true)
        {
            if (other == null || other.Definition == null || Definition == null || other.ID != ID || other.GetType() != GetType())
            {
                return false;
            }
            return !checkQuantities || Quantity + other.Quantity <= StackLimit;
        }

        public void SetQuantity(int quantity)
        {
            Quantity = quantity;
            if (Quantity <= 0)
            {
                RequestClearSlot();
            }
            InvokeDataChange();
        }

        public void ChangeQuantity(int change) => SetQuantity(Quantity + change);

        public void RequestClearSlot() => ClearRequestHooks?.Invoke();

        public void InvokeDataChange()
        {
            onDataChanged?.Invoke();
            DataChangedHooks?.Invoke();
        }

        public virtual ItemData GetItemData() => new ItemData(ID, Quantity);
    }
}
