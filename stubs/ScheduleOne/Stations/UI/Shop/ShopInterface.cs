// Stand-in for Il2CppScheduleOne.UI.Shop.ShopInterface: a shop with its listings, its cart and an order-completed event.
using UnityEngine.Events;

namespace Il2CppScheduleOne.UI.Shop;

public class ShopInterface : UnityEngine.MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<ShopListing> Listings = new Il2CppSystem.Collections.Generic.List<ShopListing>();
    public UnityEvent onOrderCompleted = new UnityEvent();
}
