// Stand-in for Il2CppScheduleOne.PlayerTasks.ApplyShroomSpawnTask: the task that spreads mushroom spawn over a mushroom bed.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.StationFramework;

namespace Il2CppScheduleOne.PlayerTasks;

public class ApplyShroomSpawnTask : Task
{
    public ItemDefinition _spawnDefinition;

    public ApplyShroomSpawnTask()
    {
        TaskName = "Apply shroom spawn";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Success()
    {
        base.Success();
    }
}
