// Stand-in for Il2CppScheduleOne.Management.ItemField: a configuration field holding one item chosen from its options.
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.Management;

public class ItemField : ConfigField
{
    public Il2CppSystem.Collections.Generic.List<ItemDefinition> Options = new Il2CppSystem.Collections.Generic.List<ItemDefinition>();

    public ItemField()
    {
    }

    public ItemField(EntityConfiguration parentConfig) : base(parentConfig)
    {
    }
}
