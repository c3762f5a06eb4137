// Stand-in for Il2CppScheduleOne.ItemFramework.CashDefinition: the cash item kind, whose instances are CashInstance stacks.
namespace Il2CppScheduleOne.ItemFramework
{
    public class CashDefinition : StorableItemDefinition
    {
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new CashInstance(this, quantity);
    }
}
