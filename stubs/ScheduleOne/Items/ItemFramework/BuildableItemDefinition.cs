// Stand-in for Il2CppScheduleOne.ItemFramework.BuildableItemDefinition: a storable item kind that builds a placed object.
namespace Il2CppScheduleOne.ItemFramework
{
    public class BuildableItemDefinition : StorableItemDefinition
    {
        public Il2CppScheduleOne.EntityFramework.BuildableItem BuiltItem { get; set; }
    }
}
