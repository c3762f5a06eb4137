// Stand-in for Il2CppScheduleOne.ObjectScripts.OvenCookOperation: a lab oven cook: ingredient, its quality and quantity, and cook progress.
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.StationFramework;

namespace Il2CppScheduleOne.ObjectScripts;

public class OvenCookOperation : Il2CppSystem.Object
{
    public string IngredientID;
    public EQuality IngredientQuality;
    public int IngredientQuantity;
    public string ProductID;
    public int CookProgress;
    public int CookDuration = 360;

    public OvenCookOperation()
    {
    }

    public OvenCookOperation(string ingredientID, EQuality ingredientQuality, int ingredientQuantity, string productID, int cookDuration)
    {
        IngredientID = ingredientID;
        IngredientQuality = ingredientQuality;
        IngredientQuantity = ingredientQuantity;
        ProductID = productID;
        CookDuration = cookDuration;
    }

    public bool IsComplete() => CookProgress >= CookDuration;

    public ItemInstance GetProductItem(int quantity)
    {
        var product = Il2CppScheduleOne.Registry.GetItem(ProductID)?.GetDefaultInstance(quantity);
        product?.TryCast<QualityItemInstance>()?.SetQuality(IngredientQuality);
        return product;
    }
}
