// The parts of the game's scene that mixing, cooking and drying use: the products' drug types and the ingredients' effects,
// the shroom spawn's colony, the oven items of cocaine base and liquid meth, liquid meth's chemistry recipe and the chemistry
// station's screen, the cauldron with its gasoline, and the drying rack.
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.StationFramework;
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
        var liquidMeth = Il2CppScheduleOne.Registry.GetItem<LiquidMethDefinition>("liquidmeth");
        liquidMeth.StationItem = OvenItem("Liquid Meth", products.DefaultMeth);
        var meth = ScriptableObject.CreateInstance<StationRecipe>();
        meth.RecipeID = meth.name = "liquidmeth";
        meth.RecipeTitle = "Liquid Meth";
        meth.Unlocked = meth.IsDiscovered = true;
        foreach (var input in new[] { Il2CppScheduleOne.Registry.GetItem("pseudo"), Il2CppScheduleOne.Registry.GetItem("acid"), Define<StorableItemDefinition>("phosphorus", "Phosphorus") })
            meth.Ingredients.Add(new StationRecipe.IngredientQuantity { Items = { input } });
        meth.Product = new StationRecipe.ItemQuantity { Item = liquidMeth, Quantity = 10 };
        var chemistry = Child(World.transform, "ChemistryStationInterface").AddComponent<ChemistryStationInterface>();
        chemistry.RecipeContainer = Child(chemistry, "Recipes").AddComponent<RectTransform>();
        chemistry.RecipeEntryPrefab = Inactive("Recipe entry").AddComponent<StationRecipeEntry>();
        chemistry.RecipeEntryPrefab.Button = chemistry.RecipeEntryPrefab.gameObject.AddComponent<Button>();
        chemistry.RecipeEntryPrefab.TitleLabel = Child(chemistry.RecipeEntryPrefab, "Title").AddComponent<TextMeshProUGUI>();
        chemistry.Recipes.Add(meth);
        var entry = UnityEngine.Object.Instantiate(chemistry.RecipeEntryPrefab, chemistry.RecipeContainer);
        entry.gameObject.SetActive(true);
        entry.AssignRecipe(meth);
        entry.Button.onClick.AddListener((System.Action)(() => chemistry.SetSelectedRecipe(entry)));
        chemistry.recipeEntries.Add(entry);
        chemistry.BeginButton = Child(chemistry, "Begin").AddComponent<Button>();
        chemistry.BeginButton.onClick.AddListener((System.Action)chemistry.BeginTask);
        chemistry.InstructionLabel = Child(chemistry, "Instruction").AddComponent<TextMeshProUGUI>();
        chemistry.gameObject.SetActive(false);
        Station<Cauldron>("cauldron", "Cauldron", 2, 2).CocaineBaseDefinition = cocaineBase;
        Define<StorableItemDefinition>("gasoline", "Gasoline");
        Station<DryingRack>("dryingrack", "Drying Rack", 2, 1);
        ItemFilter_Dryable.DryableItemIDs.Add("cocaleaf");
        ItemFilter_Dryable.DryableItemIDs.Add(products.DefaultWeed.ID);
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
}
