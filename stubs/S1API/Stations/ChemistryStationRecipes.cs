// Stand-in for S1API.Stations.ChemistryStationRecipes: the chemistry recipes mods have added.
using Il2CppScheduleOne.StationFramework;

namespace S1API.Stations
{
    public static class ChemistryStationRecipes
    {
        private static readonly List<StationRecipe> Recipes = new();

        public static IReadOnlyList<StationRecipe> GetAll()
        {
            Recipes.RemoveAll(r => r == null);
            return Recipes.ToArray();
        }

        internal static void Add(StationRecipe recipe)
        {
            if (Recipes.Any(r => r != null && r.RecipeID == recipe.RecipeID))
                throw new InvalidOperationException("A chemistry recipe with this ID already exists: " + recipe.RecipeID);
            Recipes.Add(recipe);
        }
    }
}
