// Stand-in for Il2CppScheduleOne.Management.ChemistConfiguration: a chemist's assigned stations, sorted by kind.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ObjectScripts;

namespace Il2CppScheduleOne.Management;

public class ChemistConfiguration : EntityConfiguration
{
    public ObjectListField Stations;
    public Il2CppSystem.Collections.Generic.List<ChemistryStation> ChemStations = new Il2CppSystem.Collections.Generic.List<ChemistryStation>();
    public Il2CppSystem.Collections.Generic.List<LabOven> LabOvens = new Il2CppSystem.Collections.Generic.List<LabOven>();
    public Il2CppSystem.Collections.Generic.List<Cauldron> Cauldrons = new Il2CppSystem.Collections.Generic.List<Cauldron>();
    public Il2CppSystem.Collections.Generic.List<MixingStation> MixStations = new Il2CppSystem.Collections.Generic.List<MixingStation>();

    public ChemistConfiguration()
    {
        Stations = new ObjectListField(this) { MaxItems = 4 };
        Stations.onListChanged.AddListener(new System.Action<Il2CppSystem.Collections.Generic.List<BuildableItem>>(AssignedStationsChanged));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsStationValid(BuildableItem obj, out string reason)
    {
        reason = string.Empty;
        if (obj is ChemistryStation || obj is LabOven || obj is Cauldron || obj is MixingStation)
        {
            return true;
        }
        reason = "Not a chemistry station";
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AssignedStationsChanged(Il2CppSystem.Collections.Generic.List<BuildableItem> objects)
    {
        ChemStations.Clear();
        LabOvens.Clear();
        Cauldrons.Clear();
        MixStations.Clear();
        if (objects == null)
        {
            return;
        }
        foreach (var item in objects)
        {
            switch (item)
            {
                case ChemistryStation chem: ChemStations.Add(chem); break;
                case LabOven oven: LabOvens.Add(oven); break;
                case Cauldron cauldron: Cauldrons.Add(cauldron); break;
                case MixingStation mixer: MixStations.Add(mixer); break;
            }
        }
    }
}
