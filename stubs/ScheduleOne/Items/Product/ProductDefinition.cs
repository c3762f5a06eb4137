// Stand-in for Il2CppScheduleOne.Product.ProductDefinition: a sellable drug kind with its effects, drug types, base price and market value.
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.StationFramework;

namespace Il2CppScheduleOne.Product
{
    public class ProductDefinition : PropertyItemDefinition
    {
        public float BasePrice { get; set; } = 1f;

        public float MarketValue { get; set; } = 1f;

        public Il2CppSystem.Collections.Generic.List<EDrugType> DrugTypes { get; set; } = new();

        public Il2CppSystem.Collections.Generic.List<StationRecipe> _Recipes_k__BackingField = new();

        public EDrugType DrugType => DrugTypes.Count > 0 ? DrugTypes[0] : EDrugType.Marijuana;

        public virtual void Initialize(Il2CppSystem.Collections.Generic.List<Effect> properties, Il2CppSystem.Collections.Generic.List<EDrugType> drugTypes)
        {
            Properties = properties ?? new();
            DrugTypes = drugTypes ?? new();
            MarketValue = ProductManager.CalculateProductValue(BasePrice, Properties);
        }

        public virtual void GenerateAppearanceSettings()
        {
        }

        public void AddRecipe(StationRecipe recipe)
        {
            if (recipe != null && !_Recipes_k__BackingField.Contains(recipe))
            {
                _Recipes_k__BackingField.Add(recipe);
            }
        }

        public override ItemInstance GetDefaultInstance(int quantity = 1) => new ProductItemInstance(this, quantity, EQuality.Standard, null);
    }
}
