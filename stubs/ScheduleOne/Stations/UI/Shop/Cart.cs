// Stand-in for Il2CppScheduleOne.UI.Shop.Cart: a shop's cart: listings and quantities, total, checkout through cash and the player's inventory.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;

namespace Il2CppScheduleOne.UI.Shop;

public class Cart : UnityEngine.MonoBehaviour
{
    public ShopInterface Shop;
    public Il2CppSystem.Collections.Generic.Dictionary<ShopListing, int> cartDictionary = new Il2CppSystem.Collections.Generic.Dictionary<ShopListing, int>();

    public float GetTotal()
    {
        var total = 0f;
        foreach (var entry in cartDictionary)
        {
            total += entry.Key.Price * entry.Value;
        }
        return total;
    }

    public void ClearCart() => cartDictionary.Clear();

    public bool CanCheckout(out string reason)
    {
        if (cartDictionary.Count == 0)
        {
            reason = "Cart is empty";
            return false;
        }
        var money = NetworkSingleton<MoneyManager>.Instance;
        if (money == null || money.cashBalance < GetTotal())
        {
            reason = "Insufficient cash";
            return false;
        }
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        foreach (var entry in cartDictionary)
        {
            var item = entry.Key.Item?.GetDefaultInstance(1);
            if (inventory != null && item != null && !inventory.CanItemFitInInventory(item, entry.Value))
            {
                reason = "Inventory won't fit everything";
                return false;
            }
        }
        reason = string.Empty;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Buy()
    {
        if (!CanCheckout(out _))
        {
            return;
        }
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        NetworkSingleton<MoneyManager>.Instance.ChangeCashBalance(-GetTotal(), true, true);
        foreach (var entry in cartDictionary)
        {
            var item = entry.Key.Item?.GetDefaultInstance(entry.Value);
            if (item != null)
            {
                inventory?.AddItemToInventory(item);
            }
        }
        ClearCart();
        Shop?.onOrderCompleted?.Invoke();
    }
}
