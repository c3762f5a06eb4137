using System;
using Il2CppScheduleOne.ObjectScripts;

namespace BrateVo
{
    internal static class ChemistryRecipeSelection
    {
        private static string? _failure;

        // A chemist may start a custom pseudo recipe only once this save has registered its strain with SON.
        internal static void Sync(ChemistryStation station)
        {
            try
            {
                var field = station?.stationConfiguration?.Recipe;
                var recipe = field?.SelectedRecipe;
                // Only native recipes that MethRecipes does not allow are cleared; other
                // selections are left alone.
                if (recipe != null && MethRecipes.NativeRecipes.ContainsKey(recipe.RecipeID) && !MethRecipes.Allowed(recipe.RecipeID))
                    field.SetRecipe(null, true);
                _failure = null;
            }
            catch (Exception e)
            {
                // Logs only when the message changes, so a failure that repeats on every call is
                // logged once; a success resets this.
                if (_failure != e.Message) BrateVoMod.Log.Warning("Chemist recipe selection: " + e);
                _failure = e.Message;
            }
        }
    }
}
