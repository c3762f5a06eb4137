// Stand-in for S1API.Shops.ShopManager: finds the game's shops and rebinds their listings to the registered item definitions.
using Il2CppScheduleOne.UI.Shop;

namespace S1API.Shops
{
    public static class ShopManager
    {
        public static Shop[] GetAllShops() =>
            UnityEngine.Object.FindObjectsOfType<ShopInterface>(true).ToArray().Where(s => s != null).Select(s => new Shop(s)).ToArray();

        public static Shop[] FindShopsByItem(string itemId) => GetAllShops().Where(s => s.HasItem(itemId)).ToArray();

        public static void RefreshItemIcon(string itemId)
        {
            var current = Il2CppScheduleOne.Registry.GetItem<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>(itemId);
            if (current == null) return;
            foreach (Shop shop in FindShopsByItem(itemId)) shop.Rebind(current);
        }
    }
}
