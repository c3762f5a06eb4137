// Stand-in for Il2CppScheduleOne.StationFramework.StationRecipe: a chemistry recipe: ingredient groups, product, cook settings and quality rule.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using UnityEngine;

namespace Il2CppScheduleOne.StationFramework;

public class StationRecipe : ScriptableObject
{
    public enum EQualityCalculationMethod
    {
        Additive
    }

    public class IngredientQuantity : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<ItemDefinition> Items = new Il2CppSystem.Collections.Generic.List<ItemDefinition>();
        public int Quantity = 1;

        public ItemDefinition Item => Items.Count > 0 ? Items[0] : null;
    }

    public class ItemQuantity : Il2CppSystem.Object
    {
        public ItemDefinition Item;
        public int Quantity = 1;
    }

    public string RecipeID;
    public string RecipeTitle;
    public bool IsDiscovered;
    public bool Unlocked;
    public int CookTime_Mins = 60;
    public float CookTemperature = 250f;
    public float CookTemperatureTolerance = 25f;
    public Color FinalLiquidColor = Color.white;
    public EQualityCalculationMethod QualityCalculationMethod;
    public Il2CppSystem.Collections.Generic.List<IngredientQuantity> Ingredients = new Il2CppSystem.Collections.Generic.List<IngredientQuantity>();
    public ItemQuantity Product = new ItemQuantity();

    public bool DoIngredientsSatisfy(Il2CppSystem.Collections.Generic.List<ItemInstance> ingredients)
    {
        foreach (var group in Ingredients)
        {
            var available = 0;
            foreach (var item in ingredients)
            {
                foreach (var option in group.Items)
                {
                    if (item?.Definition?.ID == option?.ID)
                    {
                        available += item.Quantity;
                        break;
                    }
                }
            }
            if (available < group.Quantity)
            {
                return false;
            }
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public EQuality CalculateQuality(Il2CppSystem.Collections.Generic.List<ItemInstance> ingredients)
    {
        var total = 0;
        var count = 0;
        foreach (var item in ingredients)
        {
            if (item is QualityItemInstance quality)
            {
                total += (int)quality.Quality;
                count++;
            }
        }
        return count == 0 ? EQuality.Standard : (EQuality)(int)Math.Round(total / (double)count);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StorableItemInstance GetProductInstance(Il2CppSystem.Collections.Generic.List<ItemInstance> ingredients)
    {
        var instance = Product.Item?.GetDefaultInstance(Product.Quantity)?.TryCast<StorableItemInstance>();
        instance?.TryCast<QualityItemInstance>()?.SetQuality(CalculateQuality(ingredients));
        return instance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StorableItemInstance GetProductInstance(EQuality quality)
    {
        var instance = Product.Item?.GetDefaultInstance(Product.Quantity)?.TryCast<StorableItemInstance>();
        instance?.TryCast<QualityItemInstance>()?.SetQuality(quality);
        return instance;
    }
}
