// Stand-in for Il2CppScheduleOne.Persistence.LoadManager: the loaded save's folder and info, item loaders by data type, and load events.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence.Datas;

namespace Il2CppScheduleOne.Persistence
{
    public class SaveInfo : Il2CppSystem.Object
    {
        public string SavePath = string.Empty;
        public string OrganisationName = string.Empty;
    }

    public class ItemLoader : Il2CppSystem.Object
    {
        public virtual string ItemType => nameof(ItemData);

        public virtual Il2CppScheduleOne.ItemFramework.ItemInstance LoadItem(string itemString)
        {
            if (string.IsNullOrEmpty(itemString))
            {
                return null;
            }
            using var json = System.Text.Json.JsonDocument.Parse(itemString);
            var root = json.RootElement;
            var id = root.TryGetProperty(nameof(ItemData.ID), out var idValue) ? idValue.GetString() : null;
            var quantity = root.TryGetProperty(nameof(ItemData.Quantity), out var quantityValue) ? quantityValue.GetInt32() : 1;
            var item = Registry.GetItem(id)?.GetDefaultInstance(quantity);
            if (item != null)
            {
                Apply(item, root);
            }
            return item;
        }

        protected virtual void Apply(Il2CppScheduleOne.ItemFramework.ItemInstance item, System.Text.Json.JsonElement data)
        {
        }
    }

    public class QualityItemLoader : ItemLoader
    {
        public override string ItemType => nameof(QualityItemData);

        protected override void Apply(Il2CppScheduleOne.ItemFramework.ItemInstance item, System.Text.Json.JsonElement data)
        {
            var quality = item.TryCast<Il2CppScheduleOne.ItemFramework.QualityItemInstance>();
            if (quality != null && data.TryGetProperty(nameof(QualityItemData.Quality), out var value)
                && Enum.TryParse<Il2CppScheduleOne.ItemFramework.EQuality>(value.GetString(), out var parsed))
            {
                quality.SetQuality(parsed);
            }
        }
    }

    public class CashLoader : ItemLoader
    {
        public override string ItemType => nameof(CashData);

        protected override void Apply(Il2CppScheduleOne.ItemFramework.ItemInstance item, System.Text.Json.JsonElement data)
        {
            var cash = item.TryCast<Il2CppScheduleOne.ItemFramework.CashInstance>();
            if (cash != null && data.TryGetProperty(nameof(CashData.CashBalance), out var value))
            {
                cash.SetBalance(value.GetSingle());
            }
        }
    }

    public class LoadManager : PersistentSingleton<LoadManager>
    {
        private readonly Dictionary<string, ItemLoader> _itemLoaders = new();

        public bool IsLoading { get; protected set; }

        public bool IsGameLoaded { get; protected set; }

        public string LoadedGameFolderPath { get; protected set; } = string.Empty;

        public SaveInfo ActiveSaveInfo { get; protected set; }

        public UnityEngine.Events.UnityEvent onPreSceneChange = new();

        public UnityEngine.Events.UnityEvent onPreLoad = new();

        public UnityEngine.Events.UnityEvent onLoadComplete = new();

        public LoadManager()
        {
            RegisterItemLoader(new ItemLoader());
            RegisterItemLoader(new QualityItemLoader());
            RegisterItemLoader(new CashLoader());
        }

        public void RegisterItemLoader(ItemLoader loader) => _itemLoaders[loader.ItemType] = loader;

        public ItemLoader GetItemLoader(string itemType) =>
            itemType != null && _itemLoaders.TryGetValue(itemType, out var loader) ? loader : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QueueLoadRequest(SaveInfo info)
        {
            onPreSceneChange?.Invoke();
            IsLoading = true;
            ActiveSaveInfo = info;
            LoadedGameFolderPath = info?.SavePath ?? string.Empty;
            onPreLoad?.Invoke();
            IsLoading = false;
            IsGameLoaded = true;
            onLoadComplete?.Invoke();
        }
    }
}
