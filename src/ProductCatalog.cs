/*
 * Keeps the server's product list, discovery state, mix recipes and phone product page in step
 * with stored strains. Refresh runs only after Loaded, on the server, once persistence is ready
 * and the product manager exists, and a flag blocks reentry. Each run drops stale prefixed
 * products. It then walks ProductCatalogRules.Entries, marking each product discovered, recreating
 * its mix recipe from the previous step and adding any missing page entry. One patch refreshes
 * when the page opens, and the other blocks duplicate entries.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;

namespace BrateVo;

static class ProductCatalog
{
  static bool _loaded, _refreshing;
  static readonly HashSet<string> RecipeFailures = [];
  static string? _lastFailure;
  static ProductManagerApp? _app;
  internal static void Loaded() { _loaded = true; Refresh(); }
  internal static void Clear()
  {
    _loaded = false;
    _refreshing = false;
    _lastFailure = null;
    _app = null;
    RecipeFailures.Clear();
    CustomProductIcons.Clear();
  }

  internal static void Refresh(ProductManagerApp? app = null)
  {
    if (!_loaded || _refreshing || !StrainPersistence.Ready || StrainPersistence.Failed ||
        !InstanceFinder.IsServer || !NetworkSingleton<ProductManager>.InstanceExists) return;
    _refreshing = true;
    try
    {
      GeneticsItems.RefreshProducts();
      var manager = NetworkSingleton<ProductManager>.Instance;
      // Discovered and listed custom products that are no longer registered are dropped.
      var active = System.Linq.Enumerable.ToHashSet(
        manager.AllProducts.ToArray().Select(p => p.ID), System.StringComparer.Ordinal);
      // Only prefixed IDs are pruned; ToArray snapshots each list so that removing items does not
      // disturb the enumeration.
      foreach (var record in ProductManager.DiscoveredProducts.ToArray().Where(p => p.ID.StartsWith("strainonator.") && !active.Contains(p.ID)))
        ProductManager.DiscoveredProducts.Remove(record);
      foreach (var record in ProductManager.ListedProducts.ToArray().Where(p => p.ID.StartsWith("strainonator.") && !active.Contains(p.ID)))
        ProductManager.ListedProducts.Remove(record);
      if (app != null) _app = app;
      // An app that is passed in or found here stays cached until Clear, so later calls without
      // one still update the page.
      if (_app == null) _app = UnityEngine.Object.FindObjectOfType<ProductManagerApp>(true);
      app = _app;

      bool add = false;
      foreach (var strain in ProductCatalogRules.Entries(StrainPersistence.Data.Strains))
      {
        var product = GeneticsItems.Get(strain.ProductId).Cast<ProductDefinition>();
        if (!ProductManager.DiscoveredProducts.ToArray().Any(p => p.ID == product.ID))
          manager.SetProductDiscovered(null!, product.ID, false);
        try
        {
          if (strain.Ingredients.Length > 0)
          {
            var prior = ProductCatalogRules.Previous(strain);
            // A recipe is made only when the previous step is an unmixed base or a stored strain
            // with that key; otherwise this step is skipped.
            if (prior.Ingredients.Length == 0 || StrainPersistence.Data.Strains.Any(s => s.Key == prior.Key))
            {
              var priorProduct = NativeGeneticsMixing.Product(prior);
              // The recipe is looked up by previous product and last ingredient, so repeated
              // refreshes do not create it twice.
              if (manager.GetRecipe(priorProduct.ID, strain.Ingredients[^1]) == null)
              {
                // Recipes are not part of ProductDefinition and must be recreated after rehydration.
                manager.CreateMixRecipe(null!, priorProduct.ID, strain.Ingredients[^1], product.ID);
              }
            }
          }
          RecipeFailures.Remove(strain.Key);
        }
        catch (System.Exception ex)
        {
          // A failing strain is logged once, and again only after a success has removed it from
          // the set.
          if (RecipeFailures.Add(strain.Key))
            BrateVoMod.Log.Warning($"Product recipe history will retry for {strain.Name}: {ex.Message}");
        }
        if (app?.entries is not null && app.EntryPrefab != null)
        {
          if (app.ProductTypeContainers is { Count: > 0 } && !app.entries.ToArray().Any(e => e != null && !e.destroyed && e.Definition?.ID == product.ID))
          {
            app.CreateEntry(product);
            add = true;
          }
        }
      }
      if (add) app!.DelayedRebuildLayout();
      _lastFailure = null;
    }
    catch (System.Exception ex)
    {
      // The same message is logged only once in a row, and the next Refresh tries again.
      if (_lastFailure != ex.Message)
        BrateVoMod.Log.Warning($"Products page synchronization will retry: {ex}");
      _lastFailure = ex.Message;
    }
    finally { _refreshing = false; }
  }
}

[HarmonyPatch(typeof(ProductManagerApp), nameof(ProductManagerApp.SetOpen))]
static class GeneticsProductsPagePatch
{
  [HarmonyPostfix]
  static void Postfix(ProductManagerApp __instance, bool open) { if (open) ProductCatalog.Refresh(__instance); }
}

// A custom product that already has a live entry gets no second one.
[HarmonyPatch(typeof(ProductManagerApp), nameof(ProductManagerApp.CreateEntry))]
static class GeneticsProductEntryDuplicatePatch
{
  [HarmonyPrefix]
  static bool Prefix(ProductManagerApp __instance, ProductDefinition definition) =>
    !(definition != null && definition.ID.StartsWith("strainonator.", System.StringComparison.Ordinal) && __instance.entries is not null &&
    __instance.entries.ToArray().Any(e => e != null && !e.destroyed && e.Definition?.ID == definition.ID));

}

static class ProductCatalogRules
{
  /// <summary>
  /// The first record per product ID in input order is kept, and entries are sorted by ingredient
  /// count with ties keeping their order; counts 2, 0, 1 come out as 0, 1, 2.
  /// </summary>
  internal static StrainRecord[] Entries(IEnumerable<StrainRecord> strains) =>
    strains.Where(s => s.HasCustomProduct)
           .GroupBy(s => s.ProductId, System.StringComparer.Ordinal)
           .Select(g => g.First())
           .OrderBy(s => s.Ingredients.Length).ToArray();

  /// <summary>
  /// Copies the record without its last ingredient, so [A, B, C] becomes [A, B].
  /// </summary>
  internal static StrainRecord Previous(StrainRecord strain) =>
    strain.Ingredients.Length == 0
      ? throw new System.InvalidOperationException("An unmixed base has no previous mix step.")
      : strain with { Ingredients = strain.Ingredients[..^1] };
}
