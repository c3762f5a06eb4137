// Stand-in for Il2CppScheduleOne.Product.ProductItemInstance: a product stack with quality and the packaging applied to it.
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product.Packaging;

namespace Il2CppScheduleOne.Product
{
    public class ProductItemInstance : QualityItemInstance
    {
        public ProductItemInstance()
        {
        }

        public ProductItemInstance(ItemDefinition definition, int quantity, EQuality quality, PackagingDefinition packaging = null)
            : base(definition, quantity, quality)
        {
            AppliedPackaging = packaging;
        }

        public PackagingDefinition AppliedPackaging { get; set; }

        public string PackagingID => AppliedPackaging?.ID ?? string.Empty;

        public override ItemInstance GetCopy(int overrideQuantity = -1) =>
            new ProductItemInstance(Definition, overrideQuantity == -1 ? Quantity : overrideQuantity, Quality, AppliedPackaging);

        public override bool CanStackWith(ItemInstance other, bool checkQuantities = true) =>
            base.CanStackWith(other, checkQuantities) && other.TryCast<ProductItemInstance>()?.PackagingID == PackagingID;

    }
}
