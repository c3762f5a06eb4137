// Stand-in for Il2CppScheduleOne.ItemFramework.ItemDefinition: an item kind that makes item stacks and has a held (equipped) view.
using Il2CppScheduleOne.Core.Items.Framework;

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : BaseItemDefinition
    {
        public bool UsableInFilters { get; set; } = true;

        public Il2CppScheduleOne.Equipping.Equippable Equippable { get; set; }

        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }
}
