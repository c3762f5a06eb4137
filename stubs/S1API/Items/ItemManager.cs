// Stand-in for S1API.Items.ItemManager: puts mod item definitions into the game's registry and keeps them alive.
namespace S1API.Items
{
    public static class ItemManager
    {
        private static readonly Dictionary<string, ItemDefinition> Preserved = new(StringComparer.Ordinal);

        public static bool EnsureItemRegistered(ItemDefinition definition)
        {
            if (definition == null) return false;
            if (!Il2CppScheduleOne.Registry.ItemExists(definition.ID))
            {
                var registry = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.Instance;
                if (registry == null) return false;
                registry.AddToRegistry(definition.S1ItemDefinition);
            }
            return Il2CppScheduleOne.Registry.ItemExists(definition.ID);
        }

        public static void PreserveRuntimeItem(ItemDefinition definition)
        {
            if (definition == null) return;
            Preserved[definition.ID] = definition;
            UnityEngine.Object.DontDestroyOnLoad(definition.S1ItemDefinition);
        }
    }
}
