/*
 * Builds refined quality 3 and quality 4 copies of meth liquid items and their products, and
 * recolors them wherever they are shown. EnsureAll finds cookable liquids whose product is meth
 * and calls Ensure once for each quality. Ensure clones the product and liquid definitions under
 * new IDs with new colors and descriptions, and records each donor in Originals and Products. The
 * Harmony patches at the end run around the game's oven and liquid-visual updates, swapping
 * renderer materials for tinted copies held in two dictionaries keyed by instance ID. ClearScene
 * puts back every tracked original material and destroys the copies.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;
using Color = UnityEngine.Color;
using System.Linq;
using Object = UnityEngine.Object;

namespace BrateVo;

internal static class HeavenlyMethVisuals
{
  /// <summary>
  /// Maps a refined product ID to the ID of the liquid it was built from; ActiveProducts filters on
  /// that donor ID.
  /// </summary>
  private static readonly Dictionary<string, string> Products = [];
  /// <summary>
  /// Maps each refined liquid ID to its unrefined donor, so Ensure on a refined ID reuses the donor
  /// and RefreshDescriptions can rebuild text.
  /// </summary>
  private static readonly Dictionary<string, QualityItemDefinition> Originals = [];
  /// <summary>
  /// Keyed by the LiquidMethVisuals instance ID; holds the renderer, the material it had before
  /// tinting and the tinted copy, so the swap can be undone.
  /// </summary>
  private static readonly Dictionary<int, (MeshRenderer Renderer, Material Original, Material Copy)> LiquidMaterials = [];
  /// <summary>
  /// Same layout as LiquidMaterials, but keyed by the oven renderer's own instance ID.
  /// </summary>
  private static readonly Dictionary<int, (Renderer Renderer, Material Original, Material Copy)> OvenMaterials = [];
  private static readonly Color32 CrystalBlue = new(125, 215, 245, 175);
  private static readonly Color32 LiquidBlue = new(120, 215, 255, HeavenlyMethRules.LiquidAlpha);

  /// <summary>
  /// Quality 3 gets a green tint; every other quality, including 4, gets LiquidBlue.
  /// </summary>
  internal static Color32 LiquidColor(int quality) =>
    quality == 3 ? new(70, 140, 90, HeavenlyMethRules.LiquidAlpha) : LiquidBlue;

  internal static Color32 CrystalColor(int quality) =>
    quality == 3 ? new(140, 215, 240, 175) : CrystalBlue;

  /// <summary>
  /// Crystal color with alpha forced to 255, used for appearance settings, tint and emission.
  /// </summary>
  private static Color32 MainColor(int quality)
  {
    var color = CrystalColor(quality);
    color.a = 255;
    return color;
  }

  /// <summary>
  /// Returns the same color for every quality; the parameter is not read.
  /// </summary>
  private static Color32 HighlightColor(int quality) => new(220, 247, 255, 255);

  internal static void EnsureAll()
  {
    // Takes a snapshot first, because Ensure registers new items while this loop runs.
    foreach (var definition in GeneticsItems.All().ToArray())
    {
      // Skips IDs that are already refined.
      if (HeavenlyMethRules.QualityForId(definition.ID) >= 0) continue;

      // Items with this prefix count only while a saved meth strain still owns them, as its
      // ".liquid" item or its mixer ID.
      if (definition.ID.StartsWith("strainonator.", System.StringComparison.Ordinal) &&
          !StrainPersistence.Data.Strains.Any(s => s.Kind == StrainKind.Meth &&
          (definition.ID == s.Key + ".liquid" || definition.ID == MethMixerItems.RegisteredId(s))))
        continue;

      // Keeps quality definitions that are not products themselves and whose station item can be
      // cooked.
      var liquid = definition.TryCast<QualityItemDefinition>();
      if (liquid == null || liquid.TryCast<ProductDefinition>() != null || liquid.StationItem == null ||
          !liquid.StationItem.HasModule<CookableModule>()) continue;

      var product = liquid.StationItem.GetModule<CookableModule>().Product?.TryCast<MethDefinition>();
      if (product == null) continue;

      Ensure(liquid, 3);
      Ensure(liquid, 4);
    }
  }

  /// <summary>
  /// Returns the refined liquid for a donor and quality. The first call creates the product and the
  /// liquid; later calls only refresh descriptions. It accepts a donor or an already-refined
  /// definition.
  /// </summary>
  internal static QualityItemDefinition Ensure(QualityItemDefinition original, int quality = 4)
  {
    // A refined ID seen before maps straight to its donor.
    if (Originals.TryGetValue(original.ID, out var active))
      original = active;
    else if (HeavenlyMethRules.QualityForId(original.ID) >= 0)
    {
      var refinedId = original.ID;
      var refinedQuality = HeavenlyMethRules.QualityForId(refinedId);
      // For an unseen refined ID, finds an unrefined item whose BaseId at that refined quality
      // equals it. If none is registered yet, it throws.
      original = GeneticsItems.All().Where(d => HeavenlyMethRules.QualityForId(d.ID) < 0 &&
          HeavenlyMethRules.BaseId(d.ID, refinedQuality) == refinedId)
        .Select(d => d.TryCast<QualityItemDefinition>()).FirstOrDefault(d => d != null) ??
        throw new InvalidOperationException("Meth appearance donor is not restored yet.");
    }
    // The ID depends only on donor ID and quality, so repeated calls for the same pair land on the
    // same item.
    var baseId = HeavenlyMethRules.BaseId(original.ID, quality);
    var seedProduct = original.StationItem.GetModule<CookableModule>().Product!.Cast<MethDefinition>();
    var productId = HeavenlyMethRules.ProductId(seedProduct.ID, quality);
    // Recorded before the existence check, so these maps are rebuilt even when the items already
    // exist.
    Originals[baseId] = original;
    Products[productId] = original.ID;
    // Chains to the donor's own filter donor if it has one. For example, with Donors[X] = Y and
    // donor X, the refined ID maps to Y; otherwise it maps to X.
    NativeIngredientFilters.Donors[baseId] = NativeIngredientFilters.Donors.TryGetValue(original.ID, out var filterDonor)
      ? filterDonor
      : original.ID;

    // When the liquid is already registered, only descriptions change and no objects are created.
    if (Registry.ItemExists(baseId))
    {
      var existing = GeneticsItems.Get(baseId).Cast<QualityItemDefinition>();
      existing.Description = SonProductDescriptions.RefinedLiquid(seedProduct.Name, quality);
      if (Registry.ItemExists(productId))
        GeneticsItems.Get(productId).Description = SonProductDescriptions.RefinedProduct(seedProduct.Name);
      return existing;
    }

    MethDefinition product;
    // The product can exist without the liquid, so it is reused rather than cloned twice.
    if (Registry.ItemExists(productId))
    {
      product = GeneticsItems.Get(productId).Cast<MethDefinition>();
    }
    else
    {
      // Clones the seed product, clears its recipes and gives it its own crystal material, so
      // tinting leaves the seed's material untouched; DontDestroyOnLoad keeps it across scene
      // loads.
      product = Object.Instantiate(seedProduct);
      product.ID = productId;
      product.name = productId;
      product.Properties = EffectRecipes.Normalize(seedProduct.Properties);
      product._Recipes_k__BackingField = new();
      if (seedProduct.CrystalMaterial != null)
      {
        product.CrystalMaterial = new(seedProduct.CrystalMaterial);
        Object.DontDestroyOnLoad(product.CrystalMaterial);
      }

      Apply(product);
      GeneticsItems.Register(product);
      CustomProductIcons.Track(product, seedProduct);
      HeavenlyLiquidIcons.Track(seedProduct, product, quality, true);
    }
    product.Description = SonProductDescriptions.RefinedProduct(seedProduct.Name);

    // The station item is cloned under GeneticsItems.Root, so changing its cookable module does
    // not alter the donor's prefab.
    var liquid = Object.Instantiate(original);
    liquid.ID = baseId;
    liquid.name = baseId;
    liquid.DefaultQuality = (EQuality)quality;
    liquid.Description = SonProductDescriptions.RefinedLiquid(seedProduct.Name, quality);
    liquid.StationItem = Object.Instantiate(original.StationItem, GeneticsItems.Root, false);
    var cookable = liquid.StationItem.GetModule<CookableModule>();
    cookable.Product = product;
    cookable.LiquidColor = LiquidColor(quality);
    cookable.SolidColor = CrystalColor(quality);
    // Clones the shard prefab and points every mesh slot at the refined crystal material. The
    // array is written back because Unity's sharedMaterials getter returns a copy.
    if (cookable.ProductShardPrefab != null && product.CrystalMaterial != null)
    {
      cookable.ProductShardPrefab = Object.Instantiate(cookable.ProductShardPrefab, GeneticsItems.Root, false);
      foreach (var meshRenderer in cookable.ProductShardPrefab.GetComponentsInChildren<MeshRenderer>(true))
      {
        var materials = meshRenderer.sharedMaterials;
        for (var index = 0; index < materials.Length; index++) materials[index] = product.CrystalMaterial;
        meshRenderer.sharedMaterials = materials;
      }
      cookable.ProductShardPrefab.gameObject.SetActive(true);
    }
    liquid.StationItem.gameObject.SetActive(true);

    // The LiquidMethDefinition subtype carries its own color fields; all of them get the quality
    // colors.
    if (liquid.TryCast<LiquidMethDefinition>() is { } liquidMeth)
    {
      liquidMeth.CookableSolidColor = CrystalColor(quality);
      liquidMeth.CookableLiquidColor = LiquidColor(quality);
      liquidMeth.StaticLiquidColor = LiquidColor(quality);
      liquidMeth.LiquidVolumeColor = LiquidColor(quality);
      liquidMeth.PourParticlesColor = LiquidColor(quality);
    }

    GeneticsItems.Register(liquid);
    // Flask items get their visual from MethMixerItems; every other liquid gets icon tracking
    // instead.
    if (original.ID.EndsWith(".methflask", System.StringComparison.Ordinal))
      MethMixerItems.ApplyFlaskVisual(liquid, (EQuality)quality);
    else
      HeavenlyLiquidIcons.Track(original, liquid, quality, false);
    return liquid;
  }

  /// <summary>
  /// Rebuilds the liquid and product text for each refined liquid still registered, using the name
  /// of the donor's product and the quality read from the refined key.
  /// </summary>
  internal static void RefreshDescriptions()
  {
    foreach (var entry in Originals)
    {
      if (!Registry.ItemExists(entry.Key)) continue;
      var product = entry.Value.StationItem?.GetModule<CookableModule>()?.Product;
      if (product == null) continue;
      var quality = HeavenlyMethRules.QualityForId(entry.Key);
      GeneticsItems.Get(entry.Key).Description = SonProductDescriptions.RefinedLiquid(product.Name, quality);
      var productId = HeavenlyMethRules.ProductId(product.ID, quality);
      if (Registry.ItemExists(productId))
        GeneticsItems.Get(productId).Description = SonProductDescriptions.RefinedProduct(product.Name);
    }
  }

  /// <summary>
  /// Keeps product IDs whose donor is not a prefixed strain item, or is one still owned by a saved
  /// meth strain; Distinct removes repeats.
  /// </summary>
  internal static IEnumerable<string> ActiveProducts() => Products.Where(entry => !entry.Value.StartsWith("strainonator.", System.StringComparison.Ordinal) ||
      StrainPersistence.Data.Strains.Any(s => s.Kind == StrainKind.Meth && (entry.Value == s.Key + ".liquid" || entry.Value == MethMixerItems.RegisteredId(s))))
    .Select(entry => entry.Key).Distinct();

  /// <summary>
  /// Quality comes from the product ID. The opaque main color feeds both the appearance settings
  /// and the tint before the game applies them.
  /// </summary>
  internal static void Apply(MethDefinition product)
  {
    var quality = HeavenlyMethRules.QualityForId(product.ID);
    product._AppearanceSettings_k__BackingField = new(MainColor(quality), HighlightColor(quality));
    product.TintColor = MainColor(quality);
    product.ApplyAppearanceSettings();

    if (product.CrystalMaterial != null)
      ApplyCrystalMaterial(product.CrystalMaterial, quality);
  }

  /// <summary>
  /// Gives a glossy, non-metallic, translucent look. Each property is set only if the shader has
  /// it. With quality 3, emission is (140,215,240,255)/255 × 0.18 ≈ (0.10, 0.15, 0.17, 0.18).
  /// </summary>
  private static void ApplyCrystalMaterial(Material material, int quality)
  {
    SetColor(material, CrystalColor(quality));
    SetFloat(material, "_Smoothness", 0.92f);
    SetFloat(material, "_Glossiness", 0.92f);
    SetFloat(material, "_Metallic", 0);
    SetFloat(material, "_SpecularHighlights", 1);
    SetFloat(material, "_EnvironmentReflections", 1);
    material.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
    material.DisableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
    Transparent(material);
    if (material.HasProperty("_EmissionColor"))
    {
      material.EnableKeyword("_EMISSION");
      material.SetColor("_EmissionColor", (Color)MainColor(quality) * 0.18f);
    }
  }

  private static void SetFloat(Material material, string name, float value)
  {
    if (material.HasProperty(name)) material.SetFloat(name, value);
  }

  /// <summary>
  /// Writes both _BaseColor and _Color, so shaders using either property name pick up the color.
  /// </summary>
  private static void SetColor(Material material, Color color)
  {
    if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
    if (material.HasProperty("_Color")) material.SetColor("_Color", color);
  }

  /// <summary>
  /// Materials without _Surface are left alone. Blend factors 5 and 10 are Unity's SrcAlpha and
  /// OneMinusSrcAlpha, and 1 is One. ZWrite is turned off, and queue 3000 is the Transparent queue.
  /// </summary>
  private static void Transparent(Material material)
  {
    if (!material.HasProperty("_Surface")) return;
    material.SetFloat("_Surface", 1);
    SetFloat(material, "_Blend", 0);
    SetFloat(material, "_AlphaClip", 0);
    SetFloat(material, "_SrcBlend", 5);
    SetFloat(material, "_DstBlend", 10);
    SetFloat(material, "_SrcBlendAlpha", 1);
    SetFloat(material, "_DstBlendAlpha", 10);
    SetFloat(material, "_ZWrite", 0);
    material.DisableKeyword("_ALPHATEST_ON");
    material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
    material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
    material.SetOverrideTag("RenderType", "Transparent");
    material.renderQueue = 3000;
  }

  /// <summary>
  /// Runs after the game's oven update: the cooked mesh gets the crystal treatment and the liquid
  /// mesh gets the liquid color.
  /// </summary>
  internal static void ApplyOven(LabOven oven)
  {
    var quality = HeavenlyMethRules.QualityForId(oven.CurrentOperation?.IngredientID);
    OvenMaterial(oven.CookedLiquidMesh, quality, true);
    OvenMaterial(oven.LiquidMesh, quality, false);
  }

  /// <summary>
  /// Runs before the oven update and does nothing for refined ingredients. Otherwise it passes -1,
  /// so OvenMaterial can put back the original material before the game colors it.
  /// </summary>
  internal static void PrepareOven(LabOven oven)
  {
    if (HeavenlyMethRules.QualityForId(oven.CurrentOperation?.IngredientID) >= 0) return;
    OvenMaterial(oven.CookedLiquidMesh, -1, true);
    OvenMaterial(oven.LiquidMesh, -1, false);
  }

  /// <summary>
  /// When UseTint declines, it removes the tracked copy and restores the original, but only if the
  /// renderer still shows the copy. Otherwise it makes one copy per renderer and reuses it on later
  /// calls.
  /// </summary>
  private static void OvenMaterial(Renderer renderer, int quality, bool solid)
  {
    if (renderer == null) return;
    var id = renderer.GetInstanceID();
    if (!HeavenlyMethRules.UseTint(quality))
    {
      if (OvenMaterials.Remove(id, out var reset))
      {
        if (renderer.sharedMaterial == reset.Copy) renderer.sharedMaterial = reset.Original;
        if (reset.Copy != null) Object.Destroy(reset.Copy);
      }
      return;
    }
    if (!OvenMaterials.TryGetValue(id, out var state))
    {
      var original = renderer.sharedMaterial;
      if (original == null) return;
      // The copy is taken from whatever material the renderer shows at the first tint.
      state = (renderer, original, new(original));
      OvenMaterials[id] = state;
    }
    renderer.sharedMaterial = state.Copy;
    if (solid) ApplyCrystalMaterial(state.Copy, quality);
    else if (quality == 3)
      RefineryLiquidColors.Apply(state.Copy, LiquidColor(quality));
    else
    {
      SetColor(state.Copy, LiquidColor(quality));
      Transparent(state.Copy);
    }
  }

  /// <summary>
  /// Makes a new copy on every call and overwrites the entry. The Setup prefix runs ResetLiquid
  /// first, so the previous copy has already been destroyed.
  /// </summary>
  internal static void ApplyLiquid(LiquidMethVisuals visuals, int quality)
  {
    if (visuals.LiquidContainer != null)
      visuals.LiquidContainer.SetLiquidColor(LiquidColor(quality), true, true);
    var renderer = visuals.StaticLiquidMesh;
    if (renderer == null || renderer.sharedMaterial == null) return;
    var original = renderer.sharedMaterial;
    var copy = new Material(original);
    LiquidMaterials[visuals.GetInstanceID()] = (renderer, original, copy);
    renderer.sharedMaterial = copy;
    if (quality == 3)
      RefineryLiquidColors.Apply(copy, LiquidColor(quality));
    else
    {
      SetColor(copy, LiquidColor(quality));
      Transparent(copy);
    }
  }

  /// <summary>
  /// Restores the original only if the renderer still shows this copy, so a material set since then
  /// is not overwritten.
  /// </summary>
  internal static void ResetLiquid(LiquidMethVisuals visuals)
  {
    if (!LiquidMaterials.Remove(visuals.GetInstanceID(), out var state)) return;
    if (state.Renderer != null && state.Renderer.sharedMaterial == state.Copy)
      state.Renderer.sharedMaterial = state.Original;
    if (state.Copy != null) Object.Destroy(state.Copy);
  }

  /// <summary>
  /// Runs the same restore-and-destroy step as ResetLiquid for every tracked liquid and oven
  /// renderer, then empties both maps.
  /// </summary>
  internal static void ClearScene()
  {
    foreach (var state in LiquidMaterials.Values)
    {
      if (state.Renderer != null && state.Renderer.sharedMaterial == state.Copy)
        state.Renderer.sharedMaterial = state.Original;
      if (state.Copy != null) Object.Destroy(state.Copy);
    }
    LiquidMaterials.Clear();

    foreach (var state in OvenMaterials.Values)
    {
      if (state.Renderer != null && state.Renderer.sharedMaterial == state.Copy)
        state.Renderer.sharedMaterial = state.Original;
      if (state.Copy != null) Object.Destroy(state.Copy);
    }
    OvenMaterials.Clear();
  }
}

/// <summary>
/// UpdateOvenAppearance and UpdateLiquid are both wrapped the same way: restore before the game's
/// own update, tint after it.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(LabOven), nameof(LabOven.UpdateOvenAppearance))]
internal static class HeavenlyMethOvenAppearancePatch
{
  [HarmonyLib.HarmonyPrefix]
  private static void Prefix(LabOven __instance) => HeavenlyMethVisuals.PrepareOven(__instance);

  [HarmonyLib.HarmonyPostfix]
  private static void Postfix(LabOven __instance) => HeavenlyMethVisuals.ApplyOven(__instance);
}

[HarmonyLib.HarmonyPatch(typeof(LabOven), nameof(LabOven.UpdateLiquid))]
internal static class HeavenlyMethOvenLiquidPatch
{
  [HarmonyLib.HarmonyPrefix]
  private static void Prefix(LabOven __instance) => HeavenlyMethVisuals.PrepareOven(__instance);

  [HarmonyLib.HarmonyPostfix]
  private static void Postfix(LabOven __instance) => HeavenlyMethVisuals.ApplyOven(__instance);
}

/// <summary>
/// After the game regenerates appearance settings, refined IDs get their refined look applied
/// again.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(MethDefinition), "GenerateAppearanceSettings")]
internal static class HeavenlyMethAppearancePatch
{
  [HarmonyLib.HarmonyPostfix]
  private static void Postfix(MethDefinition __instance)
  {
    if (HeavenlyMethRules.QualityForId(__instance.ID) >= 0)
      HeavenlyMethVisuals.Apply(__instance);
  }
}

/// <summary>
/// The prefix drops the previous tint, and the postfix tints again when the new definition's ID is
/// refined.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(LiquidMethVisuals), nameof(LiquidMethVisuals.Setup))]
internal static class HeavenlyMethLiquidAppearancePatch
{
  [HarmonyLib.HarmonyPrefix]
  private static void Prefix(LiquidMethVisuals __instance) => HeavenlyMethVisuals.ResetLiquid(__instance);

  [HarmonyLib.HarmonyPostfix]
  private static void Postfix(LiquidMethVisuals __instance, LiquidMethDefinition def)
  {
    var quality = HeavenlyMethRules.QualityForId(def.ID);
    if (quality >= 0) HeavenlyMethVisuals.ApplyLiquid(__instance, quality);
  }
}
