// Stand-in for Il2CppScheduleOne.UI.Phone.PhoneShopInterface: the phone ordering screen: a supplier's listings and the chosen cart entries.
using Il2CppScheduleOne.UI.Shop;

namespace Il2CppScheduleOne.UI.Phone;

public class PhoneShopInterface : UnityEngine.MonoBehaviour
{
    public class CartEntry : Il2CppSystem.Object
    {
        public ShopListing Listing;
        public int Quantity;

        public CartEntry()
        {
        }

        public CartEntry(ShopListing listing, int quantity)
        {
            Listing = listing;
            Quantity = quantity;
        }
    }

    public Il2CppSystem.Collections.Generic.List<ShopListing> items = new Il2CppSystem.Collections.Generic.List<ShopListing>();
    public Il2CppSystem.Collections.Generic.List<CartEntry> _cart = new Il2CppSystem.Collections.Generic.List<CartEntry>();
    public bool IsOpen;
}
