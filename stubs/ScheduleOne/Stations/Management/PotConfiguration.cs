// Stand-in for Il2CppScheduleOne.Management.PotConfiguration: a pot's configuration: the seed a botanist sows, chosen from its options.
using Il2CppScheduleOne.ObjectScripts;

namespace Il2CppScheduleOne.Management;

public class PotConfiguration : EntityConfiguration
{
    public Pot Pot;
    public ItemField Seed;

    public PotConfiguration()
    {
        Seed = new ItemField(this);
    }

    public PotConfiguration(Pot pot) : this()
    {
        Pot = pot;
    }
}
