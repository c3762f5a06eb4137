// Stand-in for Il2CppScheduleOne.Core.Items.Framework: the item category and legal status enums.
namespace Il2CppScheduleOne.Core.Items.Framework
{
    public enum EItemCategory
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
        Clothing,
        Storage
    }

    public enum ELegalStatus
    {
        Legal,
        ControlledSubstance,
        LowSeverityDrug,
        ModerateSeverityDrug,
        HighSeverityDrug
    }
}
