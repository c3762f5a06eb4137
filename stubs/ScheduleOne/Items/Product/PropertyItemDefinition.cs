// Stand-in for Il2CppScheduleOne.Product.PropertyItemDefinition: a storable item kind that carries effects (properties).
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.Product
{
    public class PropertyItemDefinition : StorableItemDefinition
    {
        public Il2CppSystem.Collections.Generic.List<Effect> Properties { get; set; } = new();
    }
}
