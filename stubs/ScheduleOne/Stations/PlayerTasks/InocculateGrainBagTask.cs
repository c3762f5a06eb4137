// Stand-in for Il2CppScheduleOne.PlayerTasks.InocculateGrainBagTask: the task that injects a spore syringe into a grain bag.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.StationFramework;

namespace Il2CppScheduleOne.PlayerTasks;

public class InocculateGrainBagTask : Task
{
    public ItemInstance _syringeInstance;

    public InocculateGrainBagTask()
    {
        TaskName = "Inoculate grain bag";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Success()
    {
        base.Success();
    }
}
