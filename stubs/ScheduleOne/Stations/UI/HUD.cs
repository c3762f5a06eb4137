// Stand-in for Il2CppScheduleOne.UI.HUD: the heads-up display, its online balance readout and the slot UIs of the player's inventory.
namespace Il2CppScheduleOne.UI;

public class HUD : Il2CppScheduleOne.DevUtilities.Singleton<HUD>
{
    public OnlineBalanceDisplay OnlineBalanceDisplay;

    public Il2CppScheduleOne.UI.ItemSlotUI[] SlotUIs = new Il2CppScheduleOne.UI.ItemSlotUI[0];
}
