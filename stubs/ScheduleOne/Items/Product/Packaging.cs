// Stand-in for Il2CppScheduleOne.Product.Packaging.PackagingDefinition: a packaging item kind.
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.Product.Packaging
{
    public class PackagingDefinition : StorableItemDefinition
    {
    }
}
