// Stand-in for Il2CppScheduleOne.ItemFramework.QualityItemInstance: an item stack that carries a quality.
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Storage;

namespace Il2CppScheduleOne.ItemFramework
{
    public class QualityItemInstance : StorableItemInstance
    {
        public QualityItemInstance()
        {
        }

        public QualityItemInstance(ItemDefinition definition, int quantity, EQuality quality) : base(definition, quantity)
        {
            Quality = quality;
        }

        public EQuality Quality { get; set; }

        public void SetQuality(EQuality quality)
        {
            Quality = quality;
            InvokeDataChange();
        }

        public override ItemInstance GetCopy(int overrideQuantity = -1) =>
            new QualityItemInstance(Definition, overrideQuantity == -1 ? Quantity : overrideQuantity, Quality);

        public override bool CanStackWith(ItemInstance other, bool checkQuantities = true) =>
            base.CanStackWith(other, checkQuantities) && other.TryCast<QualityItemInstance>()?.Quality == Quality;

        public override ItemData GetItemData() => new QualityItemData(ID, Quantity, Quality.ToString());
    }
}
