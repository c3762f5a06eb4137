// Stand-in for Il2CppScheduleOne.PlayerTasks.SowSeedTask: the task that sows a seed into a pot.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.StationFramework;

namespace Il2CppScheduleOne.PlayerTasks;

public class SowSeedTask : Task
{
    public Il2CppScheduleOne.Growing.SeedDefinition definition;

    public SowSeedTask()
    {
        TaskName = "Sow seed";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Success()
    {
        base.Success();
    }
}
