/*
 * Keeps custom products' mix values consistent with the game's own valuation and tells whether a
 * product ID belongs to a custom strain. Refresh normalizes a product's properties, prices them
 * natively, and writes both back only if the value is finite and positive.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace BrateVo;

internal static class CustomProductPricing
{
    internal static void Refresh(ProductDefinition product, ProductManager manager)
    {
        var canonical = EffectRecipes.Normalize(product.Properties);
        var market = ProductManager.CalculateProductValue(product.BasePrice, canonical);
        if (!float.IsFinite(market) || market <= 0)
            throw new System.InvalidOperationException($"Native mix valuation is invalid: {product.ID}");
        // Written only after validation, so a throw leaves the product unchanged.
        product.Properties = canonical;
        product.MarketValue = market;
        // An existing price entry is never overwritten; only a missing one is added at market
        // value.
        if (!manager.ProductPrices.ContainsKey(product))
            manager.ProductPrices.Add(product, market);
    }

    internal static bool IsCustom(string id) => StrainPersistence.Data.Strains.Any(strain => strain.HasCustomProduct
        && (id == strain.ProductId
            || (strain.Kind == StrainKind.Meth && (id == HeavenlyMethRules.ProductId(strain.ProductId, 3) || id == HeavenlyMethRules.ProductId(strain.ProductId, 4)))));
}
