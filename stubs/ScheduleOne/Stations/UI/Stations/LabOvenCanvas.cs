// Stand-in for Il2CppScheduleOne.UI.Stations.LabOvenCanvas: the lab oven's screen: its ingredient and output slots and the
// button that starts the task at hand: pouring the ingredient in to cook it, or, once it is cooked, breaking it out.
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerTasks;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Stations;

public class LabOvenCanvas : Il2CppScheduleOne.DevUtilities.Singleton<LabOvenCanvas>
{
    public LabOven Oven;
    public bool IsOpen;
    public ItemSlotUI IngredientSlotUI;
    public ItemSlotUI OutputSlotUI;
    public Button BeginButton;

    public void Open(LabOven oven)
    {
        Oven = oven;
        IsOpen = true;
        IngredientSlotUI?.AssignSlot(oven.IngredientSlot);
        OutputSlotUI?.AssignSlot(oven.OutputSlot);
        gameObject.SetActive(true);
    }

    public void Close()
    {
        IsOpen = false;
        Oven = null;
        gameObject.SetActive(false);
    }

    public void BeginButtonPressed()
    {
        if (Oven == null)
        {
            return;
        }
        if (Oven.CurrentOperation == null && Oven.IngredientSlot.ItemInstance != null)
        {
            TaskManager.Instance?.StartTask(new StartLabOvenTask(Oven));
        }
        else if (Oven.CurrentOperation != null && Oven.CurrentOperation.IsComplete())
        {
            TaskManager.Instance?.StartTask(new FinalizeLabOven(Oven));
        }
    }
}
