// Stand-in for Il2CppScheduleOne.Management.MixingStationConfiguration: a mixing station's chemist, start threshold and destination.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ObjectScripts;

namespace Il2CppScheduleOne.Management;

public class MixingStationConfiguration : EntityConfiguration
{
    public MixingStation station;
    public NPCField AssignedChemist;
    public NumberField StartThrehold;
    public ObjectField Destination;

    public MixingStationConfiguration()
    {
        AssignedChemist = new NPCField(this);
        StartThrehold = new NumberField(this);
        StartThrehold.MinValue = 1f;
        StartThrehold.MaxValue = 20f;
        StartThrehold.Value = 1f;
        Destination = new ObjectField(this);
    }

    public MixingStationConfiguration(MixingStation station) : this()
    {
        this.station = station;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Reset()
    {
        AssignedChemist.SetNPC(null, false);
        StartThrehold.SetValue(1f, false);
        Destination.SetObject(null, false);
        base.Reset();
    }
}
