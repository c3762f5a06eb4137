// Stand-in for Il2CppScheduleOne.PlayerTasks.HarvestPlant: the task that harvests a grown plant from a pot.
using System.Runtime.CompilerServices;

namespace Il2CppScheduleOne.PlayerTasks;

public class HarvestPlant : Task
{
    public int HarvestCount;

    public HarvestPlant()
    {
        TaskName = "Harvest plant";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
    }
}
