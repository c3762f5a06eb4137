// Stand-in for Il2CppScheduleOne.PlayerTasks.LabOvenSolidTask: the task that places a solid ingredient into a lab oven tray.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.StationFramework;

namespace Il2CppScheduleOne.PlayerTasks;

public class LabOvenSolidTask : Task
{
    public LabOven Oven;
    public ItemInstance ingredient;

    public LabOvenSolidTask()
    {
        TaskName = "Start lab oven";
    }

    public LabOvenSolidTask(LabOven oven) : this()
    {
        Oven = oven;
        ingredient = oven?.IngredientSlot?.ItemInstance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Success()
    {
        base.Success();
    }
}
