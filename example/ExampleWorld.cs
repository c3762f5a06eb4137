// The plain game world that example/ loads and the tests load too: MelonLoader's start of the mod, the game's
// "Main" scene with what it holds that the mod looks up, the frames, and leaving the scene.
using BrateVo;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Quests;
using MelonLoader.Utils;
using S1API.Lifecycle;
using UnityEngine;

public sealed partial class ExampleWorld
{
    /// <summary>
    /// The mod whose Melon callbacks RunFrames and Leave forward to; it is bound once, in the
    /// constructor.
    /// </summary>
    private readonly BrateVoMod _mod;

    /// <summary>
    /// Private, so a world only comes from Load, with its mod already set before Build runs.
    /// </summary>
    private ExampleWorld(BrateVoMod mod)
    {
        _mod = mod;
    }

    /// <summary>
    /// Root object made by Build. Contact, Mission and the partial builders parent objects under
    /// it, so they only work after Build has assigned it.
    /// </summary>
    public GameObject World { get; private set; }

    // Like MelonLoader: the UserData folder, S1API's patches, the mod, its patches and its init callbacks.
    public static BrateVoMod StartMod(string userData)
    {
        // Made absolute so later paths built from it, such as the save path that climbs out with
        // "..", do not depend on the working directory.
        MelonEnvironment.UserDataDirectory = Path.GetFullPath(userData);
        Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
        // S1API's patches go in under their own Harmony id before the mod patches its own assembly
        // and starts.
        new HarmonyLib.Harmony("S1API").PatchAll(typeof(S1API.Building.BuildEvents).Assembly);
        var mod = new BrateVoMod();
        mod.HarmonyInstance.PatchAll(typeof(BrateVoMod).Assembly);
        // Initialize and then late initialize, in MelonLoader's order.
        mod.OnInitializeMelon();
        mod.OnLateInitializeMelon();
        return mod;
    }

    // Like the game loading a save: the Main scene, a plain world, then the lifecycle events.
    public static ExampleWorld Load(BrateVoMod mod, string save)
    {
        var loaded = new ExampleWorld(mod);
        // The mod hears of scene index 1, "Main", before the pre-load event and before any world
        // object exists.
        mod.OnSceneWasInitialized(1, "Main");
        GameLifecycle.RaisePreLoad();
        // Build runs between pre-load and load-complete, so load-complete handlers see the full
        // world.
        loaded.Build(Path.GetFullPath(save));
        GameLifecycle.RaiseLoadComplete();
        // 120 frames at 1/60 s each is two seconds of simulated time.
        loaded.RunFrames(120);
        return loaded;
    }

    // Leaving the save: the scene-change events, then the scene's objects are gone.
    public void Leave()
    {
        // Events fire in the order the game uses: the lifecycle event, the mod's pre-scene-change,
        // then the unload for the same index and name Load gave.
        GameLifecycle.RaisePreSceneChange();
        _mod.OnPreSceneChange();
        _mod.OnSceneWasUnloaded(1, "Main");
        // Passing true also finds inactive objects, such as disabled prefabs and hidden menus.
        // Only root objects are destroyed, since their children go with them, and roots with
        // KeepAcrossScenes set are spared.
        foreach (var gameObject in UnityEngine.Object.FindObjectsOfType<GameObject>(true))
        {
            if (gameObject.transform.parent == null && !gameObject.KeepAcrossScenes) UnityEngine.Object.Destroy(gameObject);
        }
        // The chemistry recipes go with the scene whose items they make (the mod's are built again on the next load).
        foreach (var recipe in Resources.FindObjectsOfTypeAll<Il2CppScheduleOne.StationFramework.StationRecipe>()) UnityEngine.Object.Destroy(recipe);
    }

    /// <summary>
    /// Builds the world in dependency order. The Registry comes first because Define registers
    /// every item. Items come before the stations and the player that use them, managers before the
    /// barn, and the barn before the partial builders that look it up by name. BuildShipping has to
    /// precede BuildEmployees because the latter reads the chemist and the clipboard it adds. The
    /// load request is queued last, once every manager exists.
    /// </summary>
    private void Build(string save)
    {
        World = new GameObject("World");
        var world = World;
        world.AddComponent<Il2CppScheduleOne.Registry>();
        var icons = new GameObject("IconGenerator").AddComponent<IconGenerator>();
        icons.ItemContainer = Child(icons, "Item container").transform;
        icons.CameraPosition = Child(icons, "Camera").transform;
        icons.CameraPosition.localPosition = new Vector3(0f, 0.5f, -1f);
        var products = world.AddComponent<ProductManager>();
        foreach (var (id, name) in new[] { ("ogkush", "OG Kush"), ("sourdiesel", "Sour Diesel"),
            ("greencrack", "Green Crack"), ("granddaddypurple", "Granddaddy Purple") })
        {
            var plant = new GameObject(name + " Plant").AddComponent<WeedPlant>();
            plant.BranchPrefab = plant.gameObject.AddComponent<PlantHarvestable>();
            var weed = Define<WeedDefinition>(id, name);
            // Only the first strain is kept as the default weed, so OG Kush wins.
            products.DefaultWeed ??= weed;
            plant.BranchPrefab.Product = weed;
            // The seed id and name come from the strain's, e.g. "ogkush" gives "ogkushseed", named
            // "OG Kush Seed".
            Seed(id + "seed", name + " Seed", plant);
        }
        var coca = new GameObject("Coca Plant").AddComponent<CocaPlant>();
        coca.Harvestable = coca.gameObject.AddComponent<PlantHarvestable>();
        coca.Harvestable.Product = Define<QualityItemDefinition>("cocaleaf", "Coca Leaf");
        Seed("cocaseed", "Coca Seed", coca);
        products.DefaultCocaine = Define<CocaineDefinition>("cocaine", "Cocaine");
        products.DefaultMeth = Define<MethDefinition>("meth", "Meth");
        var spawn = Define<ShroomSpawnDefinition>("shroomspawn", "Shroom Spawn");
        spawn.Shroom = Define<ShroomDefinition>("shroom", "Shroom");
        Define<SporeSyringeDefinition>("sporesyringe", "Spore Syringe").SpawnDefinition = spawn;
        var pseudo = Define<QualityItemDefinition>("pseudo", "Pseudo");
        // Two material names give the tray model two submeshes.
        Model(pseudo.StoredItem.transform, "Tray", "Pills", "round pill pack metal mat", "window_glass_material");
        Define<LiquidMethDefinition>("liquidmeth", "Liquid Meth");
        var acid = Define<StorableItemDefinition>("acid", "Acid");
        acid.StationItem = new GameObject("Acid").AddComponent<Il2CppScheduleOne.StationFramework.StationItem>();
        // A pourable module makes acid a liquid at a station.
        acid.StationItem.Modules.Add(acid.StationItem.gameObject.AddComponent<Il2CppScheduleOne.StationFramework.PourableModule>());
        Define<PackagingDefinition>("baggie", "Baggie");
        // Banana is the only valid mix ingredient registered here.
        products.ValidMixIngredients.Add(Define<PropertyItemDefinition>("banana", "Banana"));
        Define<QualityItemDefinition>("cocainebase", "Cocaine Base");
        // A 2×1 footprint: two tiles, with a 1 × 1 × 0.5 bounding box (see Station).
        var mixer = Station<MixingStation>("mixingstation", "Mixing Station", 2, 1);
        mixer.IntObj = Child(mixer, "Button").AddComponent<Il2CppScheduleOne.Interaction.InteractableObject>();
        mixer.uiPoint = Child(mixer, "UI point").transform;
        mixer.CameraPosition = Child(mixer, "Camera").transform;
        mixer.CameraPosition_CombineIngredients = Child(mixer, "Camera combine").transform;
        mixer.CameraPosition_StartMachine = Child(mixer, "Camera start").transform;
        Station<ChemistryStation>("chemistrystation", "Chemistry Station", 2, 1);
        Station<Pot>("growtent", "Grow Tent", 1, 1);
        Station<LabOven>("laboven", "Lab Oven", 1, 1);
        Station<PackagingStation>("packagingstation", "Packaging Station", 2, 1);
        var player = new GameObject("Player");
        Player.Local = player.AddComponent<Player>();
        // The player's cash slot starts with one default instance of the cash item.
        player.AddComponent<PlayerInventory>().cashSlot.SetStoredItem(Define<CashDefinition>("cash", "Cash").GetDefaultInstance(), false);
        BuildMixing();
        StationUse(player);
        // Two separate balances are seeded: 5000 in cash, and 20000 through one online
        // transaction.
        world.AddComponent<MoneyManager>().ChangeCashBalance(5000f, false);
        MoneyManager.Instance.CreateOnlineTransaction("Opening balance", 20000f, 1f, string.Empty);
        world.AddComponent<LevelManager>().AddXP(2000);
        world.AddComponent<TimeManager>();
        world.AddComponent<PropertyManager>();
        world.AddComponent<Map>().Regions.Add(new Map.RegionArea { Region = EMapRegion.Northtown, Radius = 300f });
        world.AddComponent<DeliveryManager>();
        var van = new GameObject("Veeper");
        // Kept inactive, so the van is a template in VehiclePrefabs, at index 0, rather than a
        // live vehicle.
        van.SetActive(false);
        var veeper = van.AddComponent<LandVehicle>();
        veeper.VehicleCode = "veeper";
        veeper.boundingBox = van.AddComponent<BoxCollider>();
        // 2.6 units tall. BuildShipping later sets the centre y to 1.3, half of that, so the box's
        // base sits at the van's origin.
        veeper.boundingBox.size = new Vector3(2.2f, 2.6f, 5.5f);
        veeper.Storage = van.AddComponent<Il2CppScheduleOne.Storage.StorageEntity>();
        veeper.Storage.SlotCount = 16;
        veeper.Agent = van.AddComponent<Il2CppScheduleOne.Vehicles.AI.VehicleAgent>();
        veeper.Color = van.AddComponent<VehicleColor>();
        veeper.Color.BodyMeshes = new[] { new VehicleColor.BodyMesh { Renderer = Model(van.transform, "Body", "Paint").GetComponent<MeshRenderer>() } };
        world.AddComponent<VehicleManager>().VehiclePrefabs.Add(veeper);
        var barn = new GameObject("Barn").AddComponent<Property>();
        barn.PropertyName = "Barn";
        barn.PropertyCode = "barn";
        var dock = Child(barn, "Loading dock").AddComponent<LoadingDock>();
        dock.ParentProperty = barn;
        dock.Parking = Child(dock, "Parking").AddComponent<ParkingLot>();
        // A fresh GUID on every build, wrapped in the Il2Cpp Guid type.
        dock.Parking.GUID = new Il2CppSystem.Guid(Guid.NewGuid());
        var spot = Child(dock.Parking, "Parking spot").AddComponent<ParkingSpot>();
        spot.AlignmentPoint = Child(spot, "Alignment").transform;
        dock.Parking.ParkingSpots.Add(spot);
        barn.LoadingDocks = new[] { dock };
        barn.SetOwned();
        // Placing needs the owned barn, for its grid, and the mixer prefab, for its clock and slot
        // visuals.
        Placing(world, barn, mixer);
        var rv = new GameObject("RV").AddComponent<RV>();
        rv.PropertyName = "RV";
        rv.PropertyCode = "rv";
        rv.FXContainer = Child(rv, "Fire").transform;
        // The RV's fire effects start off.
        rv.FXContainer.gameObject.SetActive(false);
        var quests = world.AddComponent<QuestManager>();
        quests.DefaultQuests = new Quest[] { Mission<Quest_WelcomeToHylandPoint>("Welcome to Hyland Point"), Mission<Quest>("Getting Started"),
            Mission<Quest_WeNeedToCook>("We Need To Cook"), Mission<Quest>("Making the Rounds"), Mission<Quest_Warehouse>("Warehouse") };
        // Index 0 must stay the Quest_WelcomeToHylandPoint made above, or this cast no longer
        // matches and the RV is never linked.
        quests.DefaultQuests[0].Cast<Quest_WelcomeToHylandPoint>().RV = rv;
        var warehouse = new GameObject("Docks Warehouse");
        var desk = Child(warehouse.transform, "Ornate Desk").transform;
        // The path holds a slash, so Child makes "ornate desk" and then "Cube" under it; the
        // collider is a thin desktop 0.75 up.
        var top = Child(desk, "ornate desk/Cube").AddComponent<BoxCollider>();
        top.center = new Vector3(0f, 0.75f, 0f);
        top.size = new Vector3(1.8f, 0.05f, 0.9f);
        var computer = Child(desk, "OldComputer/oldcomputer (1)/Computer").AddComponent<BoxCollider>();
        computer.center = new Vector3(0.5f, 0.95f, 0.2f);
        computer.size = new Vector3(0.4f, 0.35f, 0.4f);
        var manny = Child(warehouse.transform, "Manny").AddComponent<Il2CppScheduleOne.NPCs.NPC>();
        manny.ID = "manny_oakfield";
        manny.FirstName = "Manny";
        manny.LastName = "Oakfield";
        manny.DialogueHandler = manny.gameObject.AddComponent<Il2CppScheduleOne.Dialogue.DialogueHandler>();
        manny.DialogueHandler.NPC = manny;
        manny.gameObject.AddComponent<Il2CppScheduleOne.Dialogue.DialogueController>();
        // Each dealer or supplier is given one connected customer, and these links are what the
        // max command walks.
        Contact<Dealer>("benji_coleman", "Benji", "Coleman").RelationData.Connections.Add(Contact<NPC>("kyle_cooley", "Kyle", "Cooley"));
        Contact<Supplier>("albert_hoover", "Albert", "Hoover").RelationData.Connections.Add(Contact<NPC>("peter_file", "Peter", "File"));
        SupplierBody();
        world.AddComponent<DarkMarket>();
        BuildShipping();
        BuildEmployees();
        BuildPhone();
        // The save folder must exist before the load request for it is queued.
        Directory.CreateDirectory(save);
        world.AddComponent<SaveManager>();
        world.AddComponent<LoadManager>().QueueLoadRequest(new SaveInfo { SavePath = Path.GetFullPath(save) });
    }

    /// <summary>
    /// Always creates new objects and never looks up existing ones, so the same path used twice
    /// makes duplicates. Each '/'-separated name becomes a child of the one before it, and the
    /// deepest is returned. With worldPositionStays false, each child keeps an identity local
    /// transform under its parent.
    /// </summary>
    private static GameObject Child(Component parent, string path)
    {
        var at = parent.transform;
        foreach (var name in path.Split('/'))
        {
            var child = new GameObject(name);
            child.transform.SetParent(at, false);
            at = child.transform;
        }
        return at.gameObject;
    }

    /// <summary>
    /// The NPC object is named "first last" and placed under World.
    /// </summary>
    private T Contact<T>(string id, string first, string last) where T : NPC
    {
        var npc = Child(World.transform, first + " " + last).AddComponent<T>();
        npc.ID = id;
        npc.FirstName = first;
        npc.LastName = last;
        return npc;
    }

    /// <summary>
    /// The quest's object name and its title are the same string.
    /// </summary>
    private T Mission<T>(string title) where T : Quest
    {
        var quest = Child(World.transform, title).AddComponent<T>();
        quest.title = title;
        return quest;
    }

    /// <summary>
    /// The id serves as both the definition's ID and its object name. A storable item also gets a
    /// stored item with a BuildPoint child and an equippable on a separate "(held)" object. Seeds
    /// get Equippable_Seed, which Seed depends on. Every definition is added to the Registry, so
    /// one must exist first.
    /// </summary>
    private static T Define<T>(string id, string name) where T : ItemDefinition
    {
        var definition = ScriptableObject.CreateInstance<T>();
        definition.ID = definition.name = id;
        definition.Name = name;
        if (definition is StorableItemDefinition storable)
        {
            storable.StoredItem = new GameObject(name).AddComponent<Il2CppScheduleOne.Storage.StoredItem>();
            storable.StoredItem.buildPoint = Child(storable.StoredItem, "BuildPoint").transform;
            var held = new GameObject(name + " (held)");
            storable.Equippable = definition is SeedDefinition
                ? held.AddComponent<Equippable_Seed>() : held.AddComponent<Equippable_Viewmodel>();
        }
        Il2CppScheduleOne.Registry.Instance.AddToRegistry(definition);
        return definition;
    }

    private static void Seed(string id, string name, Plant plant)
    {
        var seed = Define<SeedDefinition>(id, name);
        seed.PlantPrefab = plant;
        ((Equippable_Seed)seed.Equippable).Seed = seed;
        seed.FunctionSeedPrefab = new GameObject(name).AddComponent<FunctionalSeed>();
        seed.FunctionSeedPrefab.SeedRigidbody = seed.FunctionSeedPrefab.gameObject.AddComponent<Rigidbody>();
        Model(seed.FunctionSeedPrefab.transform, "Seed mesh", "Seed");
    }

    /// <summary>
    /// Builds a tiny single-triangle mesh with one submesh per material name, each reusing the same
    /// three vertices. Each material uses Unity's Standard shader and carries the given name, so
    /// code can find it by that name.
    /// </summary>
    private static GameObject Model(Transform parent, string name, params string[] materials)
    {
        var part = Child(parent, name);
        var mesh = new Mesh { vertices = new[] { new Vector3(-.01f, 0f, -.01f), new Vector3(.01f, .02f, .01f), new Vector3(.01f, 0f, -.01f) } };
        for (int i = 0; i < materials.Length; i++) mesh.SetTriangles(new[] { 0, 1, 2 }, i);
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterials = materials.Select(m => new Material(Shader.Find("Standard")) { name = m }).ToArray();
        return part;
    }

    /// <summary>
    /// Builds an inactive prefab that outlives scene changes, with one footprint tile per grid
    /// cell, and registers it as the built item of a buildable definition. Its bounding box is half
    /// a unit per cell, so width 2 and length 1 give a 1 × 1 × 0.5 box. Tiles are added column by
    /// column, e.g. (0,0) and then (1,0).
    /// </summary>
    private static T Station<T>(string id, string name, int width, int length) where T : GridItem
    {
        var prefab = new GameObject(name);
        // Inactive before any component is added, so the prefab's components do not run as a live
        // object.
        prefab.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(prefab); // a prefab is an asset: it outlives the scene
        var station = prefab.AddComponent<T>();
        station.BoundingCollider = prefab.AddComponent<BoxCollider>();
        station.BoundingCollider.size = new Vector3(width * 0.5f, 1f, length * 0.5f);
        var arrow = Child(station, "Arrow");
        arrow.AddComponent<Il2CppScheduleOne.Building.ActivateDuringBuild>();
        arrow.AddComponent<Il2CppScheduleOne.Building.OverrideGhostMaterial>();
        for (int x = 0; x < width; x++)
            for (int y = 0; y < length; y++)
            {
                var tile = Child(station, "Footprint").AddComponent<FootprintTile>();
                tile.X = x;
                tile.Y = y;
                station.CoordinateFootprintTilePairs.Add(new CoordinateFootprintTilePair { coord = new Coordinate { x = x, y = y }, footprintTile = tile });
            }
        Define<BuildableItemDefinition>(id, name).BuiltItem = station;
        return station;
    }

    /// <summary>
    /// Each frame steps Unity's loop in order: time advances 1/60 s, then fixed update, physics for
    /// one fixed step, update, late update and GUI. In each phase the mod's callback runs after the
    /// components'.
    /// </summary>
    public void RunFrames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Time.Advance(1f / 60f);
            MonoBehaviour.Tick("FixedUpdate");
            _mod.OnFixedUpdate();
            Physics.Simulate(Time.fixedDeltaTime);
            MonoBehaviour.Tick("Update");
            _mod.OnUpdate();
            MonoBehaviour.Tick("LateUpdate");
            _mod.OnLateUpdate();
            _mod.OnGUI();
        }
    }
}
