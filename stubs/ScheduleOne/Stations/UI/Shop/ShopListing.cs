// Stand-in for Il2CppScheduleOne.UI.Shop.ShopListing: one item for sale in a shop, with its price.
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.UI.Shop;

public class ShopListing : Il2CppSystem.Object
{
    public string name;
    public StorableItemDefinition Item;
    public bool OverridePrice;
    public float OverriddenPrice;

    public float Price => OverridePrice || Item == null ? OverriddenPrice : Item.BasePurchasePrice;
}
