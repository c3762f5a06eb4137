// Stand-in for Il2CppScheduleOne.PlayerTasks.HarvestMushroomBedTask: the task that picks the grown mushrooms of a bed.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.PlayerTasks;

public class HarvestMushroomBedTask : Task
{
    public int _harvestCount;

    public HarvestMushroomBedTask()
    {
        TaskName = "Harvest mushrooms";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
    }
}
