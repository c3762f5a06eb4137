// Stand-in for Il2CppScheduleOne.Management.BotanistConfiguration: a botanist's assigned pots, racks and beds.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ObjectScripts;

namespace Il2CppScheduleOne.Management;

public class BotanistConfiguration : EntityConfiguration
{
    public ObjectListField Assigns;
    public Il2CppSystem.Collections.Generic.List<Pot> AssignedPots = new Il2CppSystem.Collections.Generic.List<Pot>();
    public Il2CppSystem.Collections.Generic.List<DryingRack> AssignedRacks = new Il2CppSystem.Collections.Generic.List<DryingRack>();
    public Il2CppSystem.Collections.Generic.List<MushroomBed> AssignedBeds = new Il2CppSystem.Collections.Generic.List<MushroomBed>();

    public BotanistConfiguration()
    {
        Assigns = new ObjectListField(this) { MaxItems = 8 };
        Assigns.onListChanged.AddListener(new System.Action<Il2CppSystem.Collections.Generic.List<BuildableItem>>(AssignsChanged));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsStationValid(BuildableItem obj, out string reason)
    {
        reason = string.Empty;
        if (obj is Pot || obj is DryingRack || obj is MushroomBed)
        {
            return true;
        }
        reason = "Not a pot, bed or drying rack";
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AssignsChanged(Il2CppSystem.Collections.Generic.List<BuildableItem> objects)
    {
        AssignedPots.Clear();
        AssignedRacks.Clear();
        AssignedBeds.Clear();
        if (objects == null)
        {
            return;
        }
        foreach (var item in objects)
        {
            switch (item)
            {
                case Pot pot: AssignedPots.Add(pot); break;
                case DryingRack rack: AssignedRacks.Add(rack); break;
                case MushroomBed bed: AssignedBeds.Add(bed); break;
            }
        }
    }
}
