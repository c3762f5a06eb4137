/*
 * Keeps generated quality-4 meth products at or above a configurable minimum asking price, using
 * Harmony patches on ProductManager. Applies selects the products to which this applies, and Floor
 * raises prices to the configured minimum. Reads through GetPrice are floored and written back
 * into ProductPrices. Incoming price requests are clamped before they are set. After
 * GeneticsItems.RefreshProducts, Refresh walks every product and floors its stored price.
 */
using HarmonyLib;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BrateVo
{
    internal static class HeavenlyMethPricing
    {
        // Apply only to neon meth. No upper limit, just the configurable floor.
        internal static bool Applies(ProductDefinition product) =>
            product != null && product.TryCast<MethDefinition>() != null &&
            HeavenlyMethRules.QualityForId(product.ID) == 4 &&
            product.ID.EndsWith(".product", StringComparison.Ordinal) && !CustomProductPricing.IsCustom(product.ID);

        /// <summary>
        /// The IsFinite check matters because Math.Max returns NaN when given NaN. With a minimum
        /// of 50: Floor(30) gives 50, Floor(80) gives 80, and Floor(NaN) gives 50.
        /// </summary>
        internal static float Floor(float price) =>
            float.IsFinite(price) ? Math.Max(price, ModConfig.Settings.HeavenlyMethMinimumAskingPrice) : ModConfig.Settings.HeavenlyMethMinimumAskingPrice;

        internal static void ClampRequest(string productId, ref float price)
        {
            // The prefix test is a cheap string check, and it runs before the registry lookups.
            // ItemExists keeps GetItem from being called with unknown ids.
            if (HeavenlyMethRules.QualityForId(productId) == 4 &&
                Il2CppScheduleOne.Registry.ItemExists(productId) &&
                Applies(Il2CppScheduleOne.Registry.GetItem<ProductDefinition>(productId)))
                price = Floor(price);
        }

        internal static void Refresh()
        {
            if (!NetworkSingleton<ProductManager>.InstanceExists) return;
            ProductManager manager = NetworkSingleton<ProductManager>.Instance;
            foreach (var product in manager.AllProducts)
            {
                if (!Applies(product)) continue;
                // When a product has no stored price, its market value is used as the starting
                // point. A write happens only when the entry is missing or the floored value
                // differs, so prices already at or above the minimum stay untouched.
                float current = manager.ProductPrices.ContainsKey(product) ? manager.ProductPrices[product] : product.MarketValue;
                float override_ = Floor(current);
                if (!manager.ProductPrices.ContainsKey(product) || override_ != current) manager.ProductPrices[product] = override_;
            }
        }
    }

    [HarmonyPatch(typeof(ProductManager), nameof(ProductManager.GetPrice))]
    internal static class HeavenlyMethAskingPricePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ProductManager __instance, ProductDefinition product, ref float __result)
        {
            if (!HeavenlyMethPricing.Applies(product)) return;
            __result = HeavenlyMethPricing.Floor(__result);
            // At this point __result is already floored. The stored price is only ever raised
            // here, never lowered, so a higher asking price that was already set is kept.
            if (!__instance.ProductPrices.ContainsKey(product) || !float.IsFinite(__instance.ProductPrices[product]) ||
                __instance.ProductPrices[product] < __result)
                __instance.ProductPrices[product] = __result;
        }
    }

    [HarmonyPatch]
    internal static class HeavenlyMethSetAskingPricePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string n in new[] { "SendPrice", "SetPrice", "RpcLogic___SendPrice_606697822", "RpcLogic___SetPrice_4077118173" })
                yield return AccessTools.Method(typeof(ProductManager), n);
        }
        /// <summary>
        /// Harmony binds the parameters by name, so productID and value must match the parameter
        /// names of every targeted method.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(string productID, ref float value) =>
            HeavenlyMethPricing.ClampRequest(productID, ref value);
    }

    [HarmonyPatch(typeof(GeneticsItems), "RefreshProducts")]
    internal static class HeavenlyMethCatalogPricePatch
    {
        /// <summary>
        /// Runs after the catalogue refresh so that newly listed products get their floored prices.
        /// </summary>
        [HarmonyPostfix] private static void Postfix() => HeavenlyMethPricing.Refresh();
    }
}
