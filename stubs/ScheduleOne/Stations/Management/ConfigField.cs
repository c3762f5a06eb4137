// Stand-in for Il2CppScheduleOne.Management.ConfigField: one field of a configuration, registered with its parent.
namespace Il2CppScheduleOne.Management;

public class ConfigField : Il2CppSystem.Object
{
    public EntityConfiguration ParentConfig;

    public ConfigField()
    {
    }

    public ConfigField(EntityConfiguration parentConfig)
    {
        ParentConfig = parentConfig;
        parentConfig?.Fields.Add(this);
    }
}
