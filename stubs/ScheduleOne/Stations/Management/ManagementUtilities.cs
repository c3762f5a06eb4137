// Stand-in for Il2CppScheduleOne.Management.ManagementUtilities: the option lists (seeds, spawns, additives) offered by employee configurations.
using Il2CppScheduleOne.Growing;

namespace Il2CppScheduleOne.Management;

public class ManagementUtilities : Il2CppScheduleOne.DevUtilities.Singleton<ManagementUtilities>
{
    public Il2CppSystem.Collections.Generic.List<SeedDefinition> Seeds = new Il2CppSystem.Collections.Generic.List<SeedDefinition>();
    public Il2CppSystem.Collections.Generic.List<ShroomSpawnDefinition> MushroomSpawns = new Il2CppSystem.Collections.Generic.List<ShroomSpawnDefinition>();
}
