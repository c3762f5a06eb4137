// Stand-in for S1API.Items.ItemCategory: the shop/inventory category of an item.
namespace S1API.Items
{
    public enum ItemCategory
    {
        Product,
        Packaging,
        Growing,
        Tools,
        Furniture,
        Lighting,
        Cash,
        Consumable,
        Equipment,
        Ingredient,
        Decoration,
        Clothing
    }
}
