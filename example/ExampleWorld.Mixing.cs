// The parts of the game's scene that mixing, cooking and drying use: the products' drug types and the ingredients' effects,
// the shroom spawn's colony, the oven items of cocaine base and liquid meth, liquid meth's chemistry recipe, the cauldron with
// its gasoline, and the drying rack.
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;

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
