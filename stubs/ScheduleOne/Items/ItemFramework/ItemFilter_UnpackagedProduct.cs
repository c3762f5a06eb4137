// Stand-in for Il2CppScheduleOne.ItemFramework.ItemFilter_UnpackagedProduct: accepts product stacks that have no packaging.
using Il2CppScheduleOne.Product;

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemFilter_UnpackagedProduct : ItemFilter
    {
        public override bool DoesItemMatchFilter(ItemInstance instance) =>
            instance?.TryCast<ProductItemInstance>() is { } product && product.AppliedPackaging == null;
    }
}
