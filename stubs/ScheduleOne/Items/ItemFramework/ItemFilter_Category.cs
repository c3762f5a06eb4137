// Stand-in for Il2CppScheduleOne.ItemFramework.ItemFilter_Category: accepts items whose definition is in one of the listed categories.
using Il2CppScheduleOne.Core.Items.Framework;

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemFilter_Category : ItemFilter
    {
        public ItemFilter_Category()
        {
        }

        public ItemFilter_Category(Il2CppSystem.Collections.Generic.List<EItemCategory> acceptedCategories)
        {
            AcceptedCategories = acceptedCategories ?? new();
        }

        public Il2CppSystem.Collections.Generic.List<EItemCategory> AcceptedCategories { get; set; } = new();

        public override bool DoesItemMatchFilter(ItemInstance instance) =>
            instance?.Definition != null && AcceptedCategories.Contains(instance.Definition.Category);
    }
}
