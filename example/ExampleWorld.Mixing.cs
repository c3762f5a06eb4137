// The parts of the game's scene that mixing, cooking and drying use: the mixing station's screen and the naming screen, the
// products' drug types and the ingredients' effects, the shroom spawn's colony, the oven items of cocaine base and liquid meth,
// the cauldron with its gasoline, and the drying rack.
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class ExampleWorld
{
    private void BuildMixing()
    {
        var products = ProductManager.Instance;
        foreach (var (product, type) in new (ProductDefinition, EDrugType)[] { (products.DefaultWeed, EDrugType.Marijuana),
            (products.DefaultMeth, EDrugType.Methamphetamine), (products.DefaultCocaine, EDrugType.Cocaine),
            (Il2CppScheduleOne.Registry.GetItem<ShroomDefinition>("shroom"), EDrugType.Shrooms) })
        {
            product.DrugTypes.Add(type);
            products.AllProducts.Add(product);
            products.DefaultKnownProducts.Add(product);
        }
        foreach (var (id, name, effect, value) in new[] { ("banana", "Banana", "Gingeritis", .2f), ("cuke", "Cuke", "Energizing", .22f),
            ("paracetamol", "Paracetamol", "Sneaky", .24f) })
        {
            var ingredient = Il2CppScheduleOne.Registry.GetItem<PropertyItemDefinition>(id) ?? Define<PropertyItemDefinition>(id, name);
            var property = ScriptableObject.CreateInstance<Effect>();
            property.ID = property.name = effect.ToLowerInvariant();
            property.Name = effect;
            property.ValueMultiplier = value;
            ingredient.Properties.Add(property);
            if (!products.ValidMixIngredients.Contains(ingredient)) products.ValidMixIngredients.Add(ingredient);
        }

        var spawn = Il2CppScheduleOne.Registry.GetItem<ShroomSpawnDefinition>("shroomspawn");
        spawn.ColonyPrefab = Inactive("Shroom Colony").AddComponent<ShroomColony>();
        spawn.ColonyPrefab._spawnDefinition = spawn;
        var cocaineBase = Il2CppScheduleOne.Registry.GetItem<QualityItemDefinition>("cocainebase");
        cocaineBase.StationItem = OvenItem("Cocaine Base", products.DefaultCocaine);
        Il2CppScheduleOne.Registry.GetItem<LiquidMethDefinition>("liquidmeth").StationItem = OvenItem("Liquid Meth", products.DefaultMeth);
        Station<Cauldron>("cauldron", "Cauldron", 2, 2).CocaineBaseDefinition = cocaineBase;
        Define<StorableItemDefinition>("gasoline", "Gasoline");
        Station<DryingRack>("dryingrack", "Drying Rack", 2, 1);
        ItemFilter_Dryable.DryableItemIDs.Add("cocaleaf");
        ItemFilter_Dryable.DryableItemIDs.Add(products.DefaultWeed.ID);

        var mixing = Child(World.transform, "MixingStationInterface").AddComponent<MixingStationInterface>();
        mixing._container = Ui<RectTransform>(mixing, "Container");
        mixing.MainSlotContainer = Ui<RectTransform>(mixing._container, "Slots");
        mixing.ProductSlotUI = Ui<ItemSlotUI>(mixing.MainSlotContainer, "Product");
        mixing.IngredientSlotUI = Ui<ItemSlotUI>(mixing.MainSlotContainer, "Ingredient");
        mixing.PreviewSlotUI = Ui<ItemSlotUI>(mixing.MainSlotContainer, "Preview");
        mixing.OutputSlotUI = Ui<ItemSlotUI>(mixing._container, "Output");
        mixing.BeginButton = Ui<Button>(mixing._container, "Begin");
        mixing.InstructionLabel = Ui<TextMeshProUGUI>(mixing._container, "Instruction");
        mixing.PreviewIcon = Ui<Image>(mixing._container, "Preview icon");
        mixing.UnknownOutputIcon = Ui<RectTransform>(mixing._container, "Unknown output");
        mixing.PreviewLabel = Ui<TextMeshProUGUI>(mixing._container, "Preview name");
        mixing.PreviewPropertiesLabel = Ui<TextMeshProUGUI>(mixing._container, "Preview properties");
        mixing.ProductPropertiesLabel = Ui<TextMeshProUGUI>(mixing._container, "Product properties");
        mixing.gameObject.SetActive(false);
        if (NewMixScreen.Instance == null) Child(World.transform, "NewMixScreen").AddComponent<NewMixScreen>();
    }

    private static GameObject Inactive(string name)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        return prefab;
    }

    // What an item becomes in the lab oven.
    private static StationItem OvenItem(string name, ProductDefinition product)
    {
        var item = Inactive(name).AddComponent<StationItem>();
        var cookable = item.gameObject.AddComponent<CookableModule>();
        cookable.Product = product;
        item.Modules.Add(cookable);
        return item;
    }

    private static T Ui<T>(Component parent, string name) where T : Component
    {
        var part = Child(parent, name);
        part.AddComponent<RectTransform>();
        return part.GetComponent<T>() ?? part.AddComponent<T>();
    }
}
