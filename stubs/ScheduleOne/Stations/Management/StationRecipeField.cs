// Stand-in for Il2CppScheduleOne.Management.StationRecipeField: a configuration field holding a chemistry recipe.
using Il2CppScheduleOne.StationFramework;

namespace Il2CppScheduleOne.Management;

public class StationRecipeField : ConfigField
{
    public StationRecipe SelectedRecipe;

    public StationRecipeField()
    {
    }

    public StationRecipeField(EntityConfiguration parentConfig) : base(parentConfig)
    {
    }

    public void SetRecipe(StationRecipe recipe, bool network)
    {
        SelectedRecipe = recipe;
        ParentConfig?.InvokeChanged();
    }

}
