// Stand-in for Il2CppScheduleOne.Management.MushroomBedConfiguration: a mushroom bed's configuration: the spawn a botanist applies, chosen from its options.
using Il2CppScheduleOne.ObjectScripts;

namespace Il2CppScheduleOne.Management;

public class MushroomBedConfiguration : EntityConfiguration
{
    public MushroomBed Bed;
    public ItemField Spawn;

    public MushroomBedConfiguration()
    {
        Spawn = new ItemField(this);
    }

    public MushroomBedConfiguration(MushroomBed bed) : this()
    {
        Bed = bed;
    }
}
