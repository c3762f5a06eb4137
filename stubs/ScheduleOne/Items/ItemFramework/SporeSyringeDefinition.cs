// Stand-in for Il2CppScheduleOne.ItemFramework.SporeSyringeDefinition: a syringe item kind that inoculates the given mushroom spawn.
using Il2CppScheduleOne.Growing;

namespace Il2CppScheduleOne.ItemFramework
{
    public class SporeSyringeDefinition : StorableItemDefinition
    {
        public ShroomSpawnDefinition SpawnDefinition { get; set; }
    }
}
