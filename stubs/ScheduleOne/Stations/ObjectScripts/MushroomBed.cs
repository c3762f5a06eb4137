// Stand-in for Il2CppScheduleOne.ObjectScripts.MushroomBed: a placed mushroom bed with its botanist configuration.
using Il2CppScheduleOne.Management;

namespace Il2CppScheduleOne.ObjectScripts;

public class MushroomBed : Il2CppScheduleOne.EntityFramework.GridItem
{
    public MushroomBedConfiguration bedConfiguration;

    public MushroomBed()
    {
        bedConfiguration = new MushroomBedConfiguration(this);
    }

    public EntityConfiguration Configuration => bedConfiguration;
}
