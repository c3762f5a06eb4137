// Stand-in for Il2CppScheduleOne.UI.Stations.StationRecipeEntry: one recipe row of the chemistry station screen, valid when its ingredients are present.
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.StationFramework;
using Il2CppTMPro;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Stations;

public class StationRecipeEntry : UnityEngine.MonoBehaviour
{
    public StationRecipe Recipe;
    public Button Button;
    public TextMeshProUGUI TitleLabel;
    public bool IsValid;

    public void AssignRecipe(StationRecipe recipe)
    {
        Recipe = recipe;
        if (TitleLabel != null)
        {
            TitleLabel.text = recipe?.RecipeTitle;
        }
    }

    public void RefreshValidity(Il2CppSystem.Collections.Generic.List<ItemInstance> ingredients)
    {
        IsValid = Recipe != null && Recipe.DoIngredientsSatisfy(ingredients);
    }
}
