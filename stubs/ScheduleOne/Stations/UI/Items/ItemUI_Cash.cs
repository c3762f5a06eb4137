// Stand-in for Il2CppScheduleOne.UI.Items.ItemUI_Cash: the item UI of a cash instance, showing its balance.
namespace Il2CppScheduleOne.UI.Items;

public class ItemUI_Cash : ItemUI
{
    public float DisplayedBalance;

    public void SetDisplayedBalance(float balance)
    {
        DisplayedBalance = balance;
        if (QuantityLabel != null)
        {
            QuantityLabel.text = "$" + balance.ToString("0");
        }
    }
}
