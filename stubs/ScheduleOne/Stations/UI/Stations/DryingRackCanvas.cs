// Stand-in for Il2CppScheduleOne.UI.Stations.DryingRackCanvas: the drying rack's screen: its input and output slots and the
// button that starts drying what lies in the input.
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Stations;

public class DryingRackCanvas : Il2CppScheduleOne.DevUtilities.Singleton<DryingRackCanvas>
{
    public DryingRack Rack;
    public bool IsOpen;
    public ItemSlotUI InputSlotUI;
    public ItemSlotUI OutputSlotUI;
    public Button BeginButton;

    public void Open(DryingRack rack)
    {
        Rack = rack;
        IsOpen = true;
        InputSlotUI?.AssignSlot(rack.InputSlot);
        OutputSlotUI?.AssignSlot(rack.OutputSlot);
        gameObject.SetActive(true);
    }

    public void Close()
    {
        IsOpen = false;
        Rack = null;
        gameObject.SetActive(false);
    }

    public void BeginButtonPressed() => Rack?.StartOperation();
}
