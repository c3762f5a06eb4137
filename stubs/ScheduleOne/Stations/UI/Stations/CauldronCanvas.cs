// Stand-in for Il2CppScheduleOne.UI.Stations.CauldronCanvas: the cauldron's screen: its leaf, liquid and output slots and the
// Begin button, which starts the cook.
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Stations;

public class CauldronCanvas : Il2CppScheduleOne.DevUtilities.Singleton<CauldronCanvas>
{
    public Cauldron Cauldron;
    public bool IsOpen;
    public ItemSlotUI[] IngredientSlotUIs = new ItemSlotUI[0];
    public ItemSlotUI LiquidSlotUI;
    public ItemSlotUI OutputSlotUI;
    public Button BeginButton;

    public void Open(Cauldron cauldron)
    {
        Cauldron = cauldron;
        IsOpen = true;
        for (var i = 0; i < IngredientSlotUIs.Length && i < cauldron.IngredientSlots.Length; i++)
        {
            IngredientSlotUIs[i].AssignSlot(cauldron.IngredientSlots[i]);
        }
        LiquidSlotUI?.AssignSlot(cauldron.LiquidSlot);
        OutputSlotUI?.AssignSlot(cauldron.OutputSlot);
        gameObject.SetActive(true);
    }

    public void Close()
    {
        IsOpen = false;
        Cauldron = null;
        gameObject.SetActive(false);
    }

    public void BeginButtonPressed() => Cauldron?.Begin();
}
