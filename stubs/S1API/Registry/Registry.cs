// Stand-in for S1API.Registry.Registry: looks mod and native items up in the game's registry.
using S1API.Items;

namespace S1API.Registry
{
    public static class Registry
    {
        public static bool ItemExists(string id) => Il2CppScheduleOne.Registry.ItemExists(id);

        public static ItemDefinition GetItem(string id) =>
            ItemExists(id) ? new ItemDefinition(Il2CppScheduleOne.Registry.GetItem(id)) : null;
    }
}
