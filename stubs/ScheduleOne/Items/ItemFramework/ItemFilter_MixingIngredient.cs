// Stand-in for Il2CppScheduleOne.ItemFramework.ItemFilter_MixingIngredient: accepts ingredients that add a property to a mix.
using Il2CppScheduleOne.Product;

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemFilter_MixingIngredient : ItemFilter
    {
        public override bool DoesItemMatchFilter(ItemInstance instance) =>
            instance?.Definition?.TryCast<PropertyItemDefinition>() != null && instance.Definition.TryCast<ProductDefinition>() == null;
    }
}
