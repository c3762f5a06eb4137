// Stand-in for Il2CppScheduleOne.Registry: keeps the game's item definitions by id (case-insensitive).
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne
{
    public class Registry : Singleton<Registry>
    {
        public class ItemRegister : Il2CppSystem.Object
        {
            public string ID;
            public ItemDefinition Definition;
        }

        private readonly Dictionary<string, ItemRegister> _items = new(StringComparer.OrdinalIgnoreCase);

        public Il2CppSystem.Collections.Generic.List<ItemRegister> ItemRegistry = new();

        public Il2CppSystem.Collections.Generic.List<ItemRegister> ItemsAddedAtRuntime = new();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void Awake()
        {
            base.Awake();
        }

        public static bool ItemExists(string id) => Instance != null && id != null && Instance._items.ContainsKey(id);

        public static ItemDefinition GetItem(string id) =>
            Instance != null && id != null && Instance._items.TryGetValue(id, out var entry) ? entry.Definition : null;

        public static T GetItem<T>(string id) where T : ItemDefinition => GetItem(id) as T;

        public void AddToRegistry(ItemDefinition item)
        {
            if (item == null || string.IsNullOrEmpty(item.ID))
            {
                return;
            }
            RemoveFromRegistry(item.ID);
            var entry = new ItemRegister { ID = item.ID, Definition = item };
            _items[item.ID] = entry;
            ItemRegistry.Add(entry);
            ItemsAddedAtRuntime.Add(entry);
        }

        public void RemoveFromRegistry(ItemDefinition item)
        {
            if (item != null && _items.TryGetValue(item.ID ?? "", out var entry) && entry.Definition == item)
            {
                RemoveFromRegistry(item.ID);
            }
        }

        private void RemoveFromRegistry(string id)
        {
            if (!_items.Remove(id, out var entry))
            {
                return;
            }
            ItemRegistry.Remove(entry);
            ItemsAddedAtRuntime.Remove(entry);
        }

        public Il2CppSystem.Collections.Generic.List<ItemDefinition> GetAllItems()
        {
            var all = new Il2CppSystem.Collections.Generic.List<ItemDefinition>();
            foreach (var entry in ItemRegistry)
            {
                all.Add(entry.Definition);
            }
            return all;
        }
    }
}
