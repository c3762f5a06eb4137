// Stand-in for Il2CppScheduleOne.Storage.StorableItemInstance: an item stack of a storable kind.
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.Storage
{
    public class StorableItemInstance : ItemInstance
    {
        public StorableItemInstance()
        {
        }

        public StorableItemInstance(ItemDefinition definition, int quantity) : base(definition, quantity)
        {
        }

        public StoredItem StoredItem => Definition?.TryCast<StorableItemDefinition>()?.StoredItem;

        public override ItemInstance GetCopy(int overrideQuantity = -1) =>
            new StorableItemInstance(Definition, overrideQuantity == -1 ? Quantity : overrideQuantity);
    }
}
