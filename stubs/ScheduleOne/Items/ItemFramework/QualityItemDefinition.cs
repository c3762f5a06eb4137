// Stand-in for Il2CppScheduleOne.ItemFramework.QualityItemDefinition: a storable item kind whose instances carry a quality.
namespace Il2CppScheduleOne.ItemFramework
{
    public class QualityItemDefinition : StorableItemDefinition
    {
        public EQuality DefaultQuality { get; set; } = EQuality.Standard;

        public override ItemInstance GetDefaultInstance(int quantity = 1) => new QualityItemInstance(this, quantity, DefaultQuality);
    }
}
