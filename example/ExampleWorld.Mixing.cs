// The parts of the game's scene that mixing, cooking, drying and looking use: the items' drug types and icons (blank for
// the seeds and spore syringe), the ingredients' effects and blank models, the supplier's place and body, the shroom spawn's
// colony, the oven items of cocaine base and liquid meth, liquid meth's chemistry recipe, the cauldron with its gasoline, the
// drying rack, and the screens of the chemistry station, cauldron, lab oven and drying rack.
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
    /// <summary>
    /// Fills the registry's items and the scene with what mixing, cooking, drying and the chemistry
    /// station read. Every item fetched with GetItem, other than the three mix ingredients, must
    /// already be registered, because the result is used at once.
    /// </summary>
    private void BuildMixing()
    {
        var products = ProductManager.Instance;
        // Each product gets its drug type and a flat icon in its colour, and is added to both the
        // all-products and the default-known lists with no Contains check, so a second run would
        // list it twice.
        foreach (var (product, type, colour) in new (ProductDefinition, EDrugType, Color)[] {
            (products.DefaultWeed, EDrugType.Marijuana, new Color(.3f, .6f, .2f)),
            (products.DefaultMeth, EDrugType.Methamphetamine, new Color(.8f, .9f, 1f)),
            (products.DefaultCocaine, EDrugType.Cocaine, Color.white),
            (Il2CppScheduleOne.Registry.GetItem<ShroomDefinition>("shroom"), EDrugType.Shrooms, new Color(.6f, .4f, .3f)) })
        {
            product.DrugTypes.Add(type);
            product.Icon = Icon(product.Name, colour);
            products.AllProducts.Add(product);
            products.DefaultKnownProducts.Add(product);
        }
        // The fourth value becomes the effect's ValueMultiplier; for example, cuke's Energizing
        // gets 0.22.
        foreach (var (id, name, effect, value) in new[] { ("banana", "Banana", "Gingeritis", .2f), ("cuke", "Cuke", "Energizing", .22f),
            ("paracetamol", "Paracetamol", "Sneaky", .24f) })
        {
            // An ingredient missing from the registry is defined here under the same id and name,
            // so all three exist from here on.
            var ingredient = Il2CppScheduleOne.Registry.GetItem<PropertyItemDefinition>(id) ?? Define<PropertyItemDefinition>(id, name);
            var property = ScriptableObject.CreateInstance<Effect>();
            // The ID and asset name are the lowercased effect name, for example "Gingeritis"
            // becomes "gingeritis", while Name keeps the display casing.
            property.ID = property.name = effect.ToLowerInvariant();
            property.Name = effect;
            property.ValueMultiplier = value;
            ingredient.Properties.Add(property);
            Model(ingredient.StoredItem.transform, "Body", name);
            // Unlike the products above, this Contains check keeps an ingredient that is already
            // listed from being added a second time.
            if (!products.ValidMixIngredients.Contains(ingredient)) products.ValidMixIngredients.Add(ingredient);
        }

        Il2CppScheduleOne.Registry.GetItem("pseudo").Icon = Icon("Pseudo", Color.white);
        // The seeds and the spore syringe get white icons named after their ids, for example
        // "ogkushseed_Icon".
        foreach (var id in new[] { "ogkushseed", "sourdieselseed", "greencrackseed", "granddaddypurpleseed", "cocaseed", "sporesyringe" })
            Il2CppScheduleOne.Registry.GetItem(id).Icon = Icon(id, Color.white);
        var spawn = Il2CppScheduleOne.Registry.GetItem<ShroomSpawnDefinition>("shroomspawn");
        // The colony prefab is inactive and survives scene loads, and it holds a link back to the
        // definition that owns it.
        spawn.ColonyPrefab = Inactive("Shroom Colony").AddComponent<ShroomColony>();
        spawn.ColonyPrefab._spawnDefinition = spawn;
        var cocaineBase = Il2CppScheduleOne.Registry.GetItem<QualityItemDefinition>("cocainebase");
        // In the oven, cocaine base cooks into the default cocaine and liquid meth into the
        // default meth.
        cocaineBase.StationItem = OvenItem("Cocaine Base", products.DefaultCocaine);
        var liquidMeth = Il2CppScheduleOne.Registry.GetItem<LiquidMethDefinition>("liquidmeth");
        liquidMeth.StationItem = OvenItem("Liquid Meth", products.DefaultMeth);
        liquidMeth.Icon = Icon("Liquid Meth", new Color(1f, .8f, .2f));
        // The recipe is built in code; it is marked unlocked and discovered so that it can be
        // picked straight away.
        var meth = ScriptableObject.CreateInstance<StationRecipe>();
        meth.RecipeID = meth.name = "liquidmeth";
        meth.RecipeTitle = "Liquid Meth";
        meth.Unlocked = meth.IsDiscovered = true;
        var phosphorus = Define<StorableItemDefinition>("phosphorus", "Phosphorus");
        // There are three ingredient slots, in the order pseudo, acid, phosphorus, and each slot
        // accepts the one item put in its Items list.
        foreach (var input in new[] { Il2CppScheduleOne.Registry.GetItem("pseudo"), Il2CppScheduleOne.Registry.GetItem("acid"), phosphorus })
            meth.Ingredients.Add(new StationRecipe.IngredientQuantity { Items = { input } });
        // One run of the recipe yields 10 liquid meth.
        meth.Product = new StationRecipe.ItemQuantity { Item = liquidMeth, Quantity = 10 };
        var chemistry = Child(World.transform, "ChemistryStationInterface").AddComponent<ChemistryStationInterface>();
        chemistry.RecipeContainer = Child(chemistry, "Recipes").AddComponent<RectTransform>();
        chemistry.RecipeEntryPrefab = Inactive("Recipe entry").AddComponent<StationRecipeEntry>();
        chemistry.RecipeEntryPrefab.Button = chemistry.RecipeEntryPrefab.gameObject.AddComponent<Button>();
        chemistry.RecipeEntryPrefab.TitleLabel = Child(chemistry.RecipeEntryPrefab, "Title").AddComponent<TextMeshProUGUI>();
        chemistry.Recipes.Add(meth);
        // The recipe's only entry is copied from the prefab by hand. It has to be activated,
        // because the prefab is inactive and the copy stays inactive too.
        var entry = UnityEngine.Object.Instantiate(chemistry.RecipeEntryPrefab, chemistry.RecipeContainer);
        entry.gameObject.SetActive(true);
        entry.AssignRecipe(meth);
        // The lambda captures this entry, so every click selects the same entry; the entry is also
        // added to recipeEntries below.
        entry.Button.onClick.AddListener((System.Action)(() => chemistry.SetSelectedRecipe(entry)));
        chemistry.recipeEntries.Add(entry);
        chemistry.BeginButton = Child(chemistry, "Begin").AddComponent<Button>();
        chemistry.BeginButton.onClick.AddListener((System.Action)chemistry.BeginTask);
        chemistry.InstructionLabel = Child(chemistry, "Instruction").AddComponent<TextMeshProUGUI>();
        // Range(1, 3) names the slots "Ingredient 1" to "Ingredient 3", one for each of the
        // recipe's three ingredients.
        chemistry.IngredientSlotUIs = Enumerable.Range(1, 3).Select(i => SlotUI(chemistry.transform, "Ingredient " + i)).ToArray();
        chemistry.OutputSlotUI = SlotUI(chemistry.transform, "Output");
        chemistry.gameObject.SetActive(false);
        // Screen hands back each screen's Begin button through begin. The variable is reused for
        // the oven and the rack, so each button is stored and wired before the next call
        // overwrites it.
        var cauldron = Screen<CauldronCanvas>("CauldronCanvas", out var begin);
        // The cauldron screen has four leaf slots, one liquid slot and one output slot.
        cauldron.IngredientSlotUIs = Enumerable.Range(1, 4).Select(i => SlotUI(cauldron.transform, "Leaves " + i)).ToArray();
        cauldron.LiquidSlotUI = SlotUI(cauldron.transform, "Liquid");
        cauldron.OutputSlotUI = SlotUI(cauldron.transform, "Output");
        (cauldron.BeginButton = begin).onClick.AddListener((System.Action)cauldron.BeginButtonPressed);
        var oven = Screen<LabOvenCanvas>("LabOvenCanvas", out begin);
        oven.IngredientSlotUI = SlotUI(oven.transform, "Ingredient");
        oven.OutputSlotUI = SlotUI(oven.transform, "Output");
        (oven.BeginButton = begin).onClick.AddListener((System.Action)oven.BeginButtonPressed);
        var rack = Screen<DryingRackCanvas>("DryingRackCanvas", out begin);
        rack.InputSlotUI = SlotUI(rack.transform, "Input");
        rack.OutputSlotUI = SlotUI(rack.transform, "Output");
        (rack.BeginButton = begin).onClick.AddListener((System.Action)rack.BeginButtonPressed);
        // The cauldron's cocaine base is the same registry item that got an oven item above.
        Station<Cauldron>("cauldron", "Cauldron", 2, 2).CocaineBaseDefinition = cocaineBase;
        Define<StorableItemDefinition>("gasoline", "Gasoline");
        Station<DryingRack>("dryingrack", "Drying Rack", 2, 1);
        ItemFilter_Dryable.DryableItemIDs.Add("cocaleaf");
        ItemFilter_Dryable.DryableItemIDs.Add(products.DefaultWeed.ID);
    }

    // Where the supplier stands, and his body, which a look finds.
    private void SupplierBody()
    {
        // Single throws unless the world holds exactly one supplier.
        var supplier = World.GetComponentsInChildren<Il2CppScheduleOne.Economy.Supplier>().Single();
        supplier.transform.position = new Vector3(-10f, 0f, 10f);
        // A default CapsuleCollider is 2 tall, so with its centre one unit up it spans from the
        // supplier's feet at y 0 to y 2.
        supplier.gameObject.AddComponent<CapsuleCollider>().center = Vector3.up;
    }

    // A prefab: inactive, and an asset that outlives the scene.
    private static GameObject Inactive(string name)
    {
        // Components added to an inactive object do not get Awake until the object is activated,
        // so a prefab's parts can be wired up first.
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(prefab);
        return prefab;
    }

    // A station's screen on the scene's UI, hidden, with its Begin button.
    private T Screen<T>(string name, out Button begin) where T : Component
    {
        // The button is added before the screen is hidden, and T is added after, so T's Awake
        // waits until the screen is first shown.
        var screen = Child(World.transform, name);
        begin = Child(screen.transform, "Begin").AddComponent<Button>();
        screen.SetActive(false);
        return screen.AddComponent<T>();
    }

    // An item's icon: placeholder art, one colour.
    private static Sprite Icon(string name, Color colour)
    {
        var texture = new Texture2D(32, 32);
        // 32 × 32 gives 1024 pixels, each set to the colour converted to Color32; Apply uploads
        // them to the texture.
        texture.SetPixels32(Enumerable.Repeat((Color32)colour, 32 * 32).ToArray());
        texture.Apply();
        // With the pivot at the centre and 100 pixels per unit, the sprite is 0.32 units across.
        var sprite = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name + "_Icon";
        return sprite;
    }

    // What an item becomes in the lab oven.
    private static StationItem OvenItem(string name, ProductDefinition product)
    {
        var item = Inactive(name).AddComponent<StationItem>();
        // The cookable module is both attached to the object and added to the item's Modules list.
        var cookable = item.gameObject.AddComponent<CookableModule>();
        cookable.Product = product;
        item.Modules.Add(cookable);
        return item;
    }
}
