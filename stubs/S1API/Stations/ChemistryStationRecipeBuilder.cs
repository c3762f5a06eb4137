// Stand-in for S1API.Stations.ChemistryStationRecipeBuilder: makes a native chemistry recipe from item IDs and cook settings.
using Il2CppScheduleOne.StationFramework;
using UnityEngine;

namespace S1API.Stations
{
    public class ChemistryStationRecipeBuilder
    {
        private readonly List<(string[] Ids, int Quantity)> _ingredients = new();
        private string _recipeId;
        private string _title;
        private string _productId;
        private int _productQuantity = 1;
        private int _cookTime;
        private float _temperature;
        private float _tolerance;
        private Color _finalColor = Color.white;
        private StationRecipe.EQualityCalculationMethod _calculation;
        private bool _discovered = true;
        private bool _unlocked = true;

        public ChemistryStationRecipeBuilder WithRecipeId(string recipeId)
        {
            _recipeId = recipeId;
            return this;
        }

        public ChemistryStationRecipeBuilder WithTitle(string title)
        {
            _title = title;
            return this;
        }

        public ChemistryStationRecipeBuilder WithProduct(string itemId, int quantity = 1)
        {
            _productId = itemId;
            _productQuantity = quantity;
            return this;
        }

        public ChemistryStationRecipeBuilder WithCookTimeMinutes(int minutes)
        {
            _cookTime = minutes;
            return this;
        }

        public ChemistryStationRecipeBuilder WithTemperature(float temperature, float tolerance)
        {
            _temperature = temperature;
            _tolerance = tolerance;
            return this;
        }

        public ChemistryStationRecipeBuilder WithFinalLiquidColor(Color color)
        {
            _finalColor = color;
            return this;
        }

        public ChemistryStationRecipeBuilder WithCalculationMethod(StationRecipe.EQualityCalculationMethod method)
        {
            _calculation = method;
            return this;
        }

        public ChemistryStationRecipeBuilder WithInitialAvailability(bool discovered, bool unlocked)
        {
            _discovered = discovered;
            _unlocked = unlocked;
            return this;
        }

        public ChemistryStationRecipeBuilder WithIngredient(string itemId, int quantity = 1)
        {
            _ingredients.Add((new[] { itemId }, quantity));
            return this;
        }

        public ChemistryStationRecipeBuilder WithIngredientOptions(IEnumerable<string> itemIds, int quantity = 1)
        {
            _ingredients.Add((itemIds.ToArray(), quantity));
            return this;
        }

        public StationRecipe Build()
        {
            if (string.IsNullOrEmpty(_recipeId)) throw new InvalidOperationException("A chemistry recipe needs an ID.");
            if (_productId == null || _ingredients.Count == 0) throw new InvalidOperationException("A chemistry recipe needs a product and ingredients.");
            var recipe = ScriptableObject.CreateInstance<StationRecipe>();
            recipe.name = _recipeId;
            recipe.RecipeID = _recipeId;
            recipe.RecipeTitle = _title ?? _recipeId;
            recipe.Product = new StationRecipe.ItemQuantity { Item = Item(_productId), Quantity = _productQuantity };
            foreach (var (ids, quantity) in _ingredients)
            {
                var group = new StationRecipe.IngredientQuantity { Quantity = quantity };
                foreach (string id in ids) group.Items.Add(Item(id));
                recipe.Ingredients.Add(group);
            }
            recipe.CookTime_Mins = _cookTime;
            recipe.CookTemperature = _temperature;
            recipe.CookTemperatureTolerance = _tolerance;
            recipe.FinalLiquidColor = _finalColor;
            recipe.QualityCalculationMethod = _calculation;
            recipe.IsDiscovered = _discovered;
            recipe.Unlocked = _unlocked;
            UnityEngine.Object.DontDestroyOnLoad(recipe);
            ChemistryStationRecipes.Add(recipe);
            return recipe;
        }

        private static Il2CppScheduleOne.ItemFramework.ItemDefinition Item(string id) =>
            Il2CppScheduleOne.Registry.ItemExists(id) ? Il2CppScheduleOne.Registry.GetItem(id)
                : throw new InvalidOperationException("Recipe item is not registered: " + id);
    }
}
