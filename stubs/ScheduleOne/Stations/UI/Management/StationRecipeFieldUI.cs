// Stand-in for Il2CppScheduleOne.UI.Management.StationRecipeFieldUI: the clipboard row that picks, from the recipes the chemistry
// station offers, the recipe of the recipe fields it is bound to.
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.StationFramework;

namespace Il2CppScheduleOne.UI.Management;

public class StationRecipeFieldUI : UnityEngine.MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<StationRecipeField> Fields = new Il2CppSystem.Collections.Generic.List<StationRecipeField>();

    public void Bind(Il2CppSystem.Collections.Generic.List<StationRecipeField> fields) => Fields = fields;

    // The player's pick in the recipe selector.
    public void RecipeSelected(StationRecipe recipe)
    {
        foreach (var field in Fields)
        {
            field.SetRecipe(recipe, true);
        }
    }
}
