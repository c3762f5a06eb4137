// Stand-in for S1API.Items.Buildable.BuildableItemDefinitionBuilder: sets up a buildable definition, registers it and lists it where its source is sold.
using S1API.Shops;
using UnityEngine;
using NativeBuildable = Il2CppScheduleOne.ItemFramework.BuildableItemDefinition;

namespace S1API.Items.Buildable
{
    public class BuildableItemDefinitionBuilder
    {
        private readonly NativeBuildable _definition;
        private readonly string _sourceId;
        private Func<Transform, GameObject> _ghostVisual;
        private bool _hideDonorGhost = true;
        private GameObject _model;
        private int _width = 1;
        private int _height = 1;
        private bool _built;

        internal BuildableItemDefinitionBuilder(NativeBuildable definition, string sourceId)
        {
            _definition = definition;
            _sourceId = sourceId;
        }

        public BuildableItemDefinitionBuilder(BuildableItemDefinitionBuilder source)
        {
            _definition = source._definition;
            _sourceId = source._sourceId;
            _ghostVisual = source._ghostVisual;
            _hideDonorGhost = source._hideDonorGhost;
            _model = source._model;
            _width = source._width;
            _height = source._height;
        }

        public BuildableItemDefinitionBuilder WithBasicInfo(string id, string name, string description, ItemCategory category = ItemCategory.Furniture)
        {
            _definition.ID = id;
            _definition.name = id;
            _definition.Name = name;
            _definition.Description = description;
            _definition.Category = Enum.Parse<Il2CppScheduleOne.Core.Items.Framework.EItemCategory>(category.ToString());
            return this;
        }

        public BuildableItemDefinitionBuilder WithPricing(float basePurchasePrice, float resellMultiplier = 0.5f)
        {
            _definition.BasePurchasePrice = basePurchasePrice;
            _definition.ResellMultiplier = resellMultiplier;
            return this;
        }

        public BuildableItemDefinitionBuilder WithPricing(decimal basePurchasePrice, float resellMultiplier = 0.5f) =>
            WithPricing((float)basePurchasePrice, resellMultiplier);

        public BuildableItemDefinitionBuilder WithStackLimit(int limit)
        {
            _definition.StackLimit = limit;
            return this;
        }

        public BuildableItemDefinitionBuilder WithIcon(Sprite icon)
        {
            _definition.Icon = icon;
            return this;
        }

        public BuildableItemDefinitionBuilder WithGhostVisual(Func<Transform, GameObject> createVisual, bool hideDonorGhost = true)
        {
            _ghostVisual = createVisual;
            _hideDonorGhost = hideDonorGhost;
            return this;
        }

        public BuildableItemDefinitionBuilder WithModel(GameObject model)
        {
            _model = model;
            return this;
        }

        public BuildableItemDefinitionBuilder WithFootprint(int width, int height)
        {
            if (width < 1 || height < 1) throw new ArgumentOutOfRangeException(nameof(width), "A footprint needs at least one tile.");
            _width = width;
            _height = height;
            return this;
        }

        public BuildableItemDefinition Build()
        {
            if (_built) throw new InvalidOperationException("This builder already built " + _definition.ID + ".");
            if (string.IsNullOrEmpty(_definition.ID)) throw new InvalidOperationException("WithBasicInfo must set an item ID before Build.");
            if (Il2CppScheduleOne.Registry.ItemExists(_definition.ID))
                throw new InvalidOperationException("An item with this ID is already registered: " + _definition.ID);
            if (_model != null) _definition.BuiltItem = CreateBuiltItem();
            var registry = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Registry>.Instance
                ?? throw new InvalidOperationException("The game registry is not loaded.");
            registry.AddToRegistry(_definition);
            _built = true;
            if (_sourceId != null)
                foreach (Shop shop in ShopManager.FindShopsByItem(_sourceId))
                    shop.AddItem(_definition);
            return new BuildableItemDefinition(_definition, _ghostVisual, _hideDonorGhost);
        }

        private Il2CppScheduleOne.EntityFramework.BuildableItem CreateBuiltItem()
        {
            var root = new GameObject(_definition.ID + "_Built");
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            var item = root.AddComponent<Il2CppScheduleOne.EntityFramework.GridItem>();
            UnityEngine.Object.Instantiate(_model, root.transform, false).name = _model.name;
            var tiles = new GameObject("Footprint");
            tiles.transform.SetParent(root.transform, false);
            for (int x = 0; x < _width; x++)
            for (int y = 0; y < _height; y++)
            {
                var tileObject = new GameObject($"[{x},{y}]");
                tileObject.transform.SetParent(tiles.transform, false);
                tileObject.transform.localPosition = new Vector3(x * 0.5f, 0f, y * 0.5f);
                var tile = tileObject.AddComponent<Il2CppScheduleOne.Tiles.FootprintTile>();
                tile.X = x;
                tile.Y = y;
                item.CoordinateFootprintTilePairs.Add(new Il2CppScheduleOne.Tiles.CoordinateFootprintTilePair
                {
                    coord = new Il2CppScheduleOne.Tiles.Coordinate(x, y),
                    footprintTile = tile
                });
            }
            return item;
        }
    }
}
