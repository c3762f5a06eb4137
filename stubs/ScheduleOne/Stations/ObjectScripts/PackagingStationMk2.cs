// Stand-in for Il2CppScheduleOne.ObjectScripts.PackagingStationMk2: the larger packaging station, which starts its own task.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.PlayerTasks;

namespace Il2CppScheduleOne.ObjectScripts;

public class PackagingStationMk2 : PackagingStation
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override Task StartTask()
    {
        return base.StartTask();
    }
}
