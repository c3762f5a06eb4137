// Stand-in for Il2CppScheduleOne.Product.ProductManager: keeps all, discovered and listed products, their asking prices and mix recipes;
// a newly named mix becomes a product with its recipe.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.StationFramework;

namespace Il2CppScheduleOne.Product
{
    public class ProductManager : NetworkSingleton<ProductManager>
    {
        public static Il2CppSystem.Collections.Generic.List<ProductDefinition> DiscoveredProducts { get; set; } = new();

        public static Il2CppSystem.Collections.Generic.List<ProductDefinition> ListedProducts { get; set; } = new();

        public Il2CppSystem.Collections.Generic.List<ProductDefinition> AllProducts { get; set; } = new();

        public Il2CppSystem.Collections.Generic.List<ProductDefinition> DefaultKnownProducts { get; set; } = new();

        public Il2CppSystem.Collections.Generic.List<PropertyItemDefinition> ValidMixIngredients { get; set; } = new();

        public Il2CppSystem.Collections.Generic.List<string> ProductNames { get; set; } = new();

        public Il2CppSystem.Collections.Generic.List<StationRecipe> mixRecipes { get; set; } = new();

        public Il2CppSystem.Collections.Generic.Dictionary<ProductDefinition, float> ProductPrices { get; set; } = new();

        public WeedDefinition DefaultWeed { get; set; }

        public CocaineDefinition DefaultCocaine { get; set; }

        public MethDefinition DefaultMeth { get; set; }

        public static float CalculateProductValue(float basePrice, Il2CppSystem.Collections.Generic.List<Effect> properties)
        {
            var multiplier = 1f;
            var change = 0f;
            foreach (var property in properties)
            {
                if (property != null)
                {
                    multiplier += property.ValueMultiplier;
                    change += property.ValueChange;
                }
            }
            return Math.Max(1f, basePrice * multiplier + change);
        }

        public ProductDefinition GetProduct(string id) => AllProducts.Find(p => p != null && p.ID == id);

        public ProductDefinition GetKnownProduct(EDrugType type, Il2CppSystem.Collections.Generic.List<Effect> properties)
        {
            foreach (var product in AllProducts)
            {
                if (product == null || product.DrugType != type || product.Properties.Count != properties.Count)
                {
                    continue;
                }
                if (properties.ToArray().All(p => p != null && product.Properties.ToArray().Any(q => q != null && q.ID == p.ID)))
                {
                    return product;
                }
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetPrice(ProductDefinition product) =>
            product == null ? 0f : ProductPrices.ContainsKey(product) ? ProductPrices[product] : product.MarketValue;

        /// <summary>
        /// This applies the price locally at once. In the game this is a FishNet RPC, whose
        /// RpcLogic body runs only after the call crosses the network.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendPrice(string productID, float value) => SetPrice(null, productID, value);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPrice(NetworkConnection conn, string productID, float value) => RpcLogic___SetPrice_4077118173(conn, productID, value);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___SendPrice_606697822(string productID, float value) => SetPrice(null, productID, value);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcLogic___SetPrice_4077118173(NetworkConnection conn, string productID, float value)
        {
            var product = GetProduct(productID);
            if (product != null)
            {
                ProductPrices[product] = value;
            }
        }

        public void SetProductDiscovered(NetworkConnection conn, string productID, bool autoList)
        {
            var product = GetProduct(productID);
            if (product == null)
            {
                return;
            }
            if (!DiscoveredProducts.Contains(product))
            {
                DiscoveredProducts.Add(product);
            }
            if (autoList)
            {
                SetProductListed(conn, productID, true);
            }
        }

        public void SetProductListed(NetworkConnection conn, string productID, bool listed)
        {
            var product = GetProduct(productID);
            if (product == null)
            {
                return;
            }
            if (listed && !ListedProducts.Contains(product))
            {
                ListedProducts.Add(product);
            }
            else if (!listed)
            {
                ListedProducts.Remove(product);
            }
        }

        public StationRecipe GetRecipe(string productID, string mixerID)
        {
            foreach (var recipe in mixRecipes)
            {
                var ids = recipe?.Ingredients?.ToArray().Select(i => i?.Item?.ID).ToArray();
                if (ids != null && ids.Contains(productID) && ids.Contains(mixerID))
                {
                    return recipe;
                }
            }
            return null;
        }

        public void CreateMixRecipe(NetworkConnection conn, string productID, string mixerID, string outputID)
        {
            var product = Registry.GetItem(productID);
            var mixer = Registry.GetItem(mixerID);
            var output = Registry.GetItem(outputID)?.TryCast<ProductDefinition>();
            if (product == null || mixer == null || output == null || GetRecipe(productID, mixerID) != null)
            {
                return;
            }
            var recipe = UnityEngine.ScriptableObject.CreateInstance<StationRecipe>();
            recipe.Ingredients = new();
            recipe.Ingredients.Add(new StationRecipe.IngredientQuantity { Items = ToList(product), Quantity = 1 });
            recipe.Ingredients.Add(new StationRecipe.IngredientQuantity { Items = ToList(mixer), Quantity = 1 });
            recipe.Product = new StationRecipe.ItemQuantity { Item = output, Quantity = 1 };
            mixRecipes.Add(recipe);
            output.AddRecipe(recipe);
        }

        // A newly named mix: a product like the input with the mix's effects, listed and discovered, and its recipe.
        public void FinishAndNameMix(string productID, string ingredientID, string mixName)
        {
            var input = Registry.GetItem(productID)?.TryCast<ProductDefinition>();
            var mixer = Registry.GetItem(ingredientID)?.TryCast<PropertyItemDefinition>();
            if (input == null || mixer == null || string.IsNullOrWhiteSpace(mixName) || GetRecipe(productID, ingredientID) != null)
            {
                return;
            }
            var id = new string(mixName.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            if (Registry.GetItem(id) == null)
            {
                var product = UnityEngine.Object.Instantiate(input);
                product.ID = product.name = id;
                product.Name = mixName;
                var drugTypes = new Il2CppSystem.Collections.Generic.List<EDrugType>();
                drugTypes.Add(input.DrugType);
                new MixOperation(productID, ItemFramework.EQuality.Standard, ingredientID, 1).GetOutput(out var properties);
                product.Initialize(properties, drugTypes);
                product._Recipes_k__BackingField = new();
                Registry.Instance.AddToRegistry(product);
                AllProducts.Add(product);
                ProductNames.Add(mixName);
                SetProductDiscovered(null, id, true);
            }
            CreateMixRecipe(null, productID, ingredientID, id);
        }

        private static Il2CppSystem.Collections.Generic.List<ItemFramework.ItemDefinition> ToList(ItemFramework.ItemDefinition item)
        {
            var list = new Il2CppSystem.Collections.Generic.List<ItemFramework.ItemDefinition>();
            list.Add(item);
            return list;
        }
    }
}
