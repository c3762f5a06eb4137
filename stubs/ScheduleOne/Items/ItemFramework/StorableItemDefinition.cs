// Stand-in for Il2CppScheduleOne.ItemFramework.StorableItemDefinition: an item kind that can be bought, stored and placed.
using Il2CppScheduleOne.Storage;

namespace Il2CppScheduleOne.ItemFramework
{
    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice { get; set; } = 10f;

        public float ResellMultiplier { get; set; } = 0.5f;

        public bool RequiresLevelToPurchase { get; set; }

        public StoredItem StoredItem { get; set; }

        public Il2CppScheduleOne.StationFramework.StationItem StationItem { get; set; }

        public override ItemInstance GetDefaultInstance(int quantity = 1) => new StorableItemInstance(this, quantity);
    }
}
