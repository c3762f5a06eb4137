// Stand-in for Il2CppScheduleOne.Growing: seeds, plants and their harvestables, functional seeds and mushroom spawn.
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Trash;
using UnityEngine;

namespace Il2CppScheduleOne.Growing
{
    public class SeedDefinition : StorableItemDefinition
    {
        public Plant PlantPrefab { get; set; }

        public FunctionalSeed FunctionSeedPrefab { get; set; }
    }

    public class Plant : MonoBehaviour
    {
        public SeedDefinition SeedDefinition { get; set; }
    }

    public class PlantHarvestable : MonoBehaviour
    {
        public StorableItemDefinition Product { get; set; }
    }

    public class WeedPlant : Plant
    {
        public PlantHarvestable BranchPrefab { get; set; }
    }

    public class CocaPlant : Plant
    {
        public PlantHarvestable Harvestable { get; set; }
    }

    public class FunctionalSeed : MonoBehaviour
    {
        public Rigidbody SeedRigidbody { get; set; }

        public TrashItem TrashPrefab { get; set; }
    }

    public class ShroomColony : MonoBehaviour
    {
        public ShroomSpawnDefinition _spawnDefinition;
    }

    public class ShroomSpawnDefinition : StorableItemDefinition
    {
        public ShroomDefinition Shroom { get; set; }

        public ShroomColony ColonyPrefab { get; set; }
    }
}
