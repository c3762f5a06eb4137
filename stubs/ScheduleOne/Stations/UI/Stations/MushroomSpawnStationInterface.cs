// Stand-in for Il2CppScheduleOne.UI.Stations.MushroomSpawnStationInterface: the mushroom spawn station screen.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.StationFramework;

namespace Il2CppScheduleOne.UI.Stations;

public class MushroomSpawnStationInterface : Il2CppScheduleOne.DevUtilities.Singleton<MushroomSpawnStationInterface>
{
    public MushroomSpawnStation Station;
    public bool IsOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open(MushroomSpawnStation station)
    {
        Station = station;
        IsOpen = true;
    }
}
