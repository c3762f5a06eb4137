// Stand-in for Il2CppScheduleOne.ItemFramework.CashInstance: a cash item whose value is its balance.
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Storage;

namespace Il2CppScheduleOne.ItemFramework
{
    public class CashInstance : StorableItemInstance
    {
        public const float MAX_BALANCE = 1000000f;

        public CashInstance()
        {
        }

        public CashInstance(ItemDefinition definition, int quantity) : base(definition, quantity)
        {
        }

        public float Balance { get; private set; }

        public void ChangeBalance(float amount) => SetBalance(Balance + amount);

        public void SetBalance(float newBalance, bool blockClear = false)
        {
            Balance = Math.Clamp(newBalance, 0f, MAX_BALANCE);
            if (Balance <= 0f && !blockClear)
            {
                RequestClearSlot();
            }
            InvokeDataChange();
        }

        public override ItemInstance GetCopy(int overrideQuantity = -1)
        {
            var copy = new CashInstance(Definition, overrideQuantity == -1 ? Quantity : overrideQuantity);
            copy.Balance = Balance;
            return copy;
        }

        public override ItemData GetItemData() => new CashData(ID, Quantity, Balance);
    }
}
