// Stand-in for Il2CppScheduleOne.UI.OnlineBalanceDisplay: the HUD readout of the online bank balance.
namespace Il2CppScheduleOne.UI;

public class OnlineBalanceDisplay : UnityEngine.MonoBehaviour
{
    public float Balance;

    public void SetBalance(float balance) => Balance = balance;
}
