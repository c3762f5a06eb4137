// Stand-in for Il2CppScheduleOne.ObjectScripts.MixOperation: a running mix: product id, its quality, mixer id and quantity.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;

namespace Il2CppScheduleOne.ObjectScripts;

public class MixOperation : Il2CppSystem.Object
{
    public string ProductID;
    public EQuality ProductQuality;
    public string IngredientID;
    public int Quantity;

    public MixOperation()
    {
    }

    public MixOperation(string productID, EQuality productQuality, string ingredientID, int quantity)
    {
        ProductID = productID;
        ProductQuality = productQuality;
        IngredientID = ingredientID;
        Quantity = quantity;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public EDrugType GetOutput(out Il2CppSystem.Collections.Generic.List<Effect> properties)
    {
        var product = Registry.GetItem(ProductID)?.TryCast<ProductDefinition>();
        var mixer = Registry.GetItem(IngredientID)?.TryCast<PropertyItemDefinition>();
        properties = new Il2CppSystem.Collections.Generic.List<Effect>();
        if (product?.Properties != null)
        {
            foreach (var effect in product.Properties)
            {
                properties.Add(effect);
            }
        }
        if (mixer?.Properties != null)
        {
            foreach (var effect in mixer.Properties)
            {
                if (!properties.Contains(effect))
                {
                    properties.Add(effect);
                }
            }
        }
        return product == null ? default : product.DrugType;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOutputKnown(out ProductDefinition knownProduct)
    {
        var drugType = GetOutput(out var properties);
        knownProduct = NetworkSingleton<ProductManager>.Instance?.GetKnownProduct(drugType, properties);
        return knownProduct != null;
    }
}
