// The example host: does MelonLoader's and the game's part for Strain-O-Nator, then reads console lines on stdin.
using BrateVo;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using MelonLoader.Utils;
using S1API.Lifecycle;
using UnityEngine;
using GameConsole = Il2CppScheduleOne.Console;

// Like MelonLoader: the UserData folder, the mod, its patches and its init callbacks.
MelonEnvironment.UserDataDirectory = Path.GetFullPath(args.Length > 0 ? args[0] : "UserData");
Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
var mod = new BrateVoMod();
mod.HarmonyInstance.PatchAll(typeof(BrateVoMod).Assembly);
mod.OnInitializeMelon();
mod.OnLateInitializeMelon();

// Like the game loading a save: the Main scene, a plain world, then the lifecycle events.
mod.OnSceneWasInitialized(1, "Main");
GameLifecycle.RaisePreLoad();
var world = new GameObject("World");
world.AddComponent<Il2CppScheduleOne.Registry>();
var products = world.AddComponent<ProductManager>();
foreach (var (id, name) in new[] { ("ogkush", "OG Kush"), ("sourdiesel", "Sour Diesel"),
    ("greencrack", "Green Crack"), ("granddaddypurple", "Granddaddy Purple") })
{
    var plant = new GameObject(name + " Plant").AddComponent<WeedPlant>();
    plant.BranchPrefab = plant.gameObject.AddComponent<PlantHarvestable>();
    plant.BranchPrefab.Product = products.DefaultWeed ??= Define<WeedDefinition>(id, name);
    Define<SeedDefinition>(id + "seed", name + " Seed").PlantPrefab = plant;
}
var coca = new GameObject("Coca Plant").AddComponent<CocaPlant>();
coca.Harvestable = coca.gameObject.AddComponent<PlantHarvestable>();
coca.Harvestable.Product = Define<StorableItemDefinition>("cocaleaf", "Coca Leaf");
Define<SeedDefinition>("cocaseed", "Coca Seed").PlantPrefab = coca;
products.DefaultCocaine = Define<CocaineDefinition>("cocaine", "Cocaine");
products.DefaultMeth = Define<MethDefinition>("meth", "Meth");
var spawn = Define<ShroomSpawnDefinition>("shroomspawn", "Shroom Spawn");
spawn.Shroom = Define<ShroomDefinition>("shroom", "Shroom");
Define<SporeSyringeDefinition>("sporesyringe", "Spore Syringe").SpawnDefinition = spawn;
Define<QualityItemDefinition>("pseudo", "Pseudo");
Define<LiquidMethDefinition>("liquidmeth", "Liquid Meth");
Define<StorableItemDefinition>("acid", "Acid");
Define<PackagingDefinition>("baggie", "Baggie");
Define<QualityItemDefinition>("cocainebase", "Cocaine Base");
var mixer = Station<MixingStation>("mixingstation", "Mixing Station", 2, 1);
GameObject Child(string name)
{
    var child = new GameObject(name);
    child.transform.SetParent(mixer.transform, false);
    return child;
}
mixer.IntObj = Child("Button").AddComponent<Il2CppScheduleOne.Interaction.InteractableObject>();
mixer.uiPoint = Child("UI point").transform;
mixer.CameraPosition = Child("Camera").transform;
mixer.CameraPosition_CombineIngredients = Child("Camera combine").transform;
mixer.CameraPosition_StartMachine = Child("Camera start").transform;
Station<ChemistryStation>("chemistrystation", "Chemistry Station", 2, 1);
Station<Pot>("growtent", "Grow Tent", 1, 1);
var player = new GameObject("Player");
Player.Local = player.AddComponent<Player>();
player.AddComponent<PlayerInventory>();
world.AddComponent<MoneyManager>().ChangeCashBalance(5000f, false);
MoneyManager.Instance.CreateOnlineTransaction("Opening balance", 20000f, 1f, string.Empty);
world.AddComponent<LevelManager>().AddXP(2000);
world.AddComponent<TimeManager>();
world.AddComponent<PropertyManager>();
var barn = new GameObject("Barn").AddComponent<Property>();
barn.PropertyName = "Barn";
barn.PropertyCode = "barn";
var dock = new GameObject("Loading dock").AddComponent<LoadingDock>();
dock.transform.SetParent(barn.transform);
dock.ParentProperty = barn;
barn.LoadingDocks = new[] { dock };
barn.SetOwned();
string save = Path.Combine(MelonEnvironment.UserDataDirectory, "..", "Saves", "SaveGame_1");
Directory.CreateDirectory(save);
world.AddComponent<LoadManager>().QueueLoadRequest(new SaveInfo { SavePath = Path.GetFullPath(save) });
GameLifecycle.RaiseLoadComplete();
RunFrames(120);

// Like the game's console: each line of input is one command.
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    Console.WriteLine("> " + line);
    GameConsole.SubmitCommand(line);
    RunFrames(60);
}

// Leaving the save, then quitting.
GameLifecycle.RaisePreSceneChange();
mod.OnPreSceneChange();
mod.OnSceneWasUnloaded(1, "Main");
mod.OnDeinitializeMelon();

T Define<T>(string id, string name) where T : ItemDefinition
{
    var definition = ScriptableObject.CreateInstance<T>();
    definition.ID = definition.name = id;
    definition.Name = name;
    if (definition is StorableItemDefinition storable)
    {
        storable.StoredItem = new GameObject(name).AddComponent<Il2CppScheduleOne.Storage.StoredItem>();
        storable.Equippable = storable.StoredItem.gameObject.AddComponent<Il2CppScheduleOne.Equipping.Equippable>();
    }
    Il2CppScheduleOne.Registry.Instance.AddToRegistry(definition);
    return definition;
}

T Station<T>(string id, string name, int width, int length) where T : GridItem
{
    var prefab = new GameObject(name);
    prefab.SetActive(false);
    var station = prefab.AddComponent<T>();
    station.BoundingCollider = prefab.AddComponent<BoxCollider>();
    station.BoundingCollider.size = new Vector3(width * 0.5f, 1f, length * 0.5f);
    var arrow = new GameObject("Arrow");
    arrow.transform.SetParent(prefab.transform, false);
    arrow.AddComponent<Il2CppScheduleOne.Building.ActivateDuringBuild>();
    arrow.AddComponent<Il2CppScheduleOne.Building.OverrideGhostMaterial>();
    for (int x = 0; x < width; x++)
        for (int y = 0; y < length; y++)
        {
            var tile = new GameObject("Footprint").AddComponent<FootprintTile>();
            tile.transform.SetParent(prefab.transform, false);
            tile.X = x;
            tile.Y = y;
            station.CoordinateFootprintTilePairs.Add(new CoordinateFootprintTilePair { coord = new Coordinate { x = x, y = y }, footprintTile = tile });
        }
    Define<BuildableItemDefinition>(id, name).BuiltItem = station;
    return station;
}

void RunFrames(int count)
{
    for (int i = 0; i < count; i++)
    {
        Time.Advance(1f / 60f);
        mod.OnFixedUpdate();
        mod.OnUpdate();
        mod.OnLateUpdate();
        mod.OnGUI();
    }
}
