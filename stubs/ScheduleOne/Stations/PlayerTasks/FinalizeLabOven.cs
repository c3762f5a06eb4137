// Stand-in for Il2CppScheduleOne.PlayerTasks.FinalizeLabOven: the task that breaks the cooked tray out of a lab oven into its output.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ObjectScripts;

namespace Il2CppScheduleOne.PlayerTasks;

public class FinalizeLabOven : Task
{
    public LabOven Oven;
    public bool Shattered;

    public FinalizeLabOven()
    {
        TaskName = "Finalize lab oven";
    }

    public FinalizeLabOven(LabOven oven) : this()
    {
        Oven = oven;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shatter()
    {
        if (Shattered || Oven?.CurrentOperation == null || !Oven.CurrentOperation.IsComplete())
        {
            return;
        }
        Shattered = true;
        var product = Oven.CurrentOperation.GetProductItem(Oven.CurrentOperation.IngredientQuantity);
        if (product != null)
        {
            Oven.OutputSlot.AddItem(product, false);
        }
        Oven.CurrentOperation = null;
        Success();
    }
}
