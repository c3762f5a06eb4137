// Stand-in for Il2CppScheduleOne.UI.Phone.PhoneShopInterface: the phone ordering screen and its cart entries (listing and quantity).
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
}
