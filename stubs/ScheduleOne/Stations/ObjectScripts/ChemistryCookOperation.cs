// Stand-in for Il2CppScheduleOne.ObjectScripts.ChemistryCookOperation: a chemistry station cook: recipe, product quality, start color, liquid level and elapsed time.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;

namespace Il2CppScheduleOne.ObjectScripts;

public class ChemistryCookOperation : Il2CppSystem.Object
{
    public string RecipeID;
    public StationRecipe recipe;
    public EQuality ProductQuality = EQuality.Standard;
    public Color StartLiquidColor = Color.white;
    public float LiquidLevel;
    public int CurrentTime;

    public ChemistryCookOperation()
    {
    }

    public ChemistryCookOperation(StationRecipe recipe, EQuality productQuality, Color startLiquidColor, float liquidLevel, int currentTime = 0)
    {
        this.recipe = recipe;
        RecipeID = recipe?.RecipeID;
        ProductQuality = productQuality;
        StartLiquidColor = startLiquidColor;
        LiquidLevel = liquidLevel;
        CurrentTime = currentTime;
    }

    public StationRecipe Recipe
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            if (recipe == null && RecipeID != null)
            {
                foreach (var candidate in Resources.FindObjectsOfTypeAll<StationRecipe>())
                {
                    if (candidate.RecipeID == RecipeID)
                    {
                        recipe = candidate;
                        break;
                    }
                }
            }
            return recipe;
        }
    }

    public bool IsComplete() => Recipe != null && CurrentTime >= Recipe.CookTime_Mins;
}
