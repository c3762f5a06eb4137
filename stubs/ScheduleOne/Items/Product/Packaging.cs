// Stand-in for Il2CppScheduleOne.Product.Packaging.PackagingDefinition: a packaging item kind and how many product units it holds.
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.Product.Packaging
{
    public class PackagingDefinition : StorableItemDefinition
    {
        public int Quantity { get; set; } = 1;
    }
}
