// Stand-in for Il2CppScheduleOne.UI.HUD: the heads-up display, its online balance readout and the hotbar's slot UIs showing the player's inventory.
namespace Il2CppScheduleOne.UI;

public class HUD : Il2CppScheduleOne.DevUtilities.Singleton<HUD>
{
    public OnlineBalanceDisplay OnlineBalanceDisplay;
    public ItemSlotUI[] slotUIs = new ItemSlotUI[0];

    private void Start()
    {
        var slots = Il2CppScheduleOne.PlayerScripts.PlayerInventory.Instance?.hotbarSlots;
        for (var i = 0; slots != null && i < slotUIs.Length && i < slots.Count; i++)
        {
            slotUIs[i].AssignSlot(slots[i]);
        }
    }
}
