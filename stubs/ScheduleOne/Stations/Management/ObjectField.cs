// Stand-in for Il2CppScheduleOne.Management.ObjectField: a configuration field holding one placed object.
using Il2CppScheduleOne.EntityFramework;

namespace Il2CppScheduleOne.Management;

public class ObjectField : ConfigField
{
    public BuildableItem SelectedObject;

    public ObjectField()
    {
    }

    public ObjectField(EntityConfiguration parentConfig) : base(parentConfig)
    {
    }

    public void SetObject(BuildableItem obj, bool network)
    {
        SelectedObject = obj;
        ParentConfig?.InvokeChanged();
    }

}
