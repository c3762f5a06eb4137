// Stand-in for S1API's shop handle: lists, adds and removes the items a native shop sells.
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.UI.Shop;

namespace S1API.Shops
{
    public class Shop
    {
        internal Shop(ShopInterface shop) => S1Shop = shop;

        internal ShopInterface S1Shop { get; }

        public IEnumerable<string> GetItemIds() =>
            S1Shop.Listings.ToArray().Where(l => l?.Item != null).Select(l => l.Item.ID).ToArray();

        public bool HasItem(string itemId) => S1Shop.Listings.ToArray().Any(l => l?.Item?.ID == itemId);

        public bool RemoveItem(string itemId)
        {
            var listings = S1Shop.Listings.ToArray().Where(l => l?.Item?.ID == itemId).ToArray();
            foreach (ShopListing listing in listings) S1Shop.Listings.Remove(listing);
            return listings.Length > 0;
        }

        internal void Rebind(StorableItemDefinition item)
        {
            foreach (ShopListing listing in S1Shop.Listings.ToArray())
                if (listing?.Item?.ID == item.ID) listing.Item = item;
        }

        internal void AddItem(StorableItemDefinition item)
        {
            if (HasItem(item.ID)) return;
            S1Shop.Listings.Add(new ShopListing { name = item.Name, Item = item });
        }
    }
}
