// Stand-in for Il2CppScheduleOne.Management.PackagerConfiguration: a handler's assigned packaging stations.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ObjectScripts;

namespace Il2CppScheduleOne.Management;

public class PackagerConfiguration : EntityConfiguration
{
    public ObjectListField Stations;
    public Il2CppSystem.Collections.Generic.List<PackagingStation> AssignedStations = new Il2CppSystem.Collections.Generic.List<PackagingStation>();

    public PackagerConfiguration()
    {
        Stations = new ObjectListField(this) { MaxItems = 3 };
        Stations.onListChanged.AddListener(new System.Action<Il2CppSystem.Collections.Generic.List<BuildableItem>>(AssignedStationsChanged));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsStationValid(BuildableItem obj, out string reason)
    {
        reason = string.Empty;
        if (obj is PackagingStation)
        {
            return true;
        }
        reason = "Not a packaging station";
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AssignedStationsChanged(Il2CppSystem.Collections.Generic.List<BuildableItem> objects)
    {
        AssignedStations.Clear();
        if (objects == null)
        {
            return;
        }
        foreach (var item in objects)
        {
            if (item is PackagingStation station)
            {
                AssignedStations.Add(station);
            }
        }
    }
}
