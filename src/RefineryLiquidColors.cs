using Il2CppScheduleOne.Product;
using UnityEngine;

namespace BrateVo;

// Liquid meth colors by quality: the native liquid below Premium, the Heavenly greens and blues above it.
static class RefineryLiquidColors
{
    internal static LiquidMethDefinition BaseDefinition => GeneticsItems.Get("liquidmeth").Cast<LiquidMethDefinition>();

    internal static Color BaseColor(bool staticLiquid) =>
        staticLiquid ? BaseDefinition.StaticLiquidColor : BaseDefinition.LiquidVolumeColor;

    /// <summary>
    /// Qualities from 3 up take the Heavenly color; lower ones keep the native liquid meth colors.
    /// </summary>
    internal static Color ForQuality(int quality, bool staticLiquid) =>
        quality >= 3 ? HeavenlyMethVisuals.LiquidColor(quality) : BaseColor(staticLiquid);

    internal static void Apply(Material material, Color color)
    {
        if (material == null) return;
        // Both names are set so URP Lit and built-in shaders pick up the color.
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
    }
}
