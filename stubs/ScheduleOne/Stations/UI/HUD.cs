// Stand-in for Il2CppScheduleOne.UI.HUD: the heads-up display and its online balance readout.
namespace Il2CppScheduleOne.UI;

public class HUD : Il2CppScheduleOne.DevUtilities.Singleton<HUD>
{
    public OnlineBalanceDisplay OnlineBalanceDisplay;
}
