/*
 * Raises a table model to a target height of 0.965 by lowering four legs, their feet and an
 * optional approach point relative to the root. The raise is 0.151, from 0.965 minus 0.814.
 */
using System.Linq;
using UnityEngine;

namespace BrateVo;

internal static class StationTableHeight
{
    internal const float Target = 0.965f;
    internal const float Original = 0.814f;
    internal const float Raise = Target - Original;

    internal static void FitLegs(GameObject root, float bakedRaise = 0)
    {
        // The bakedRaise argument is the part already built into the model. A bakedRaise of 0
        // moves the full 0.151.
        var adjustment = Raise - bakedRaise;
        var parts = root.GetComponentsInChildren<Transform>(true).ToArray()
            .ToDictionary(t => t.name);
        foreach (var suffix in new[] { "", ".001", ".002", ".003" })
        {
            // The lookup throws if any of the four legs or feet is missing. ToDictionary above
            // also throws if two transforms share a name.
            var leg = parts["Blue square-tube leg" + suffix];
            var foot = parts["Rubber table foot" + suffix];
            // The leg's centre moves by half the adjustment and its foot by all of it.
            leg.localPosition -= Vector3.up * adjustment / 2;
            var scale = leg.localScale;
            // With a bakedRaise of 0 the leg is stretched by 0.871 / 0.72, about 1.21.
            scale.y *= 0.871f / (0.72f + bakedRaise);
            leg.localScale = scale;
            foot.localPosition -= Vector3.up * adjustment;
        }
        if (parts.TryGetValue("PlayerApproach", out var approach))
            approach.localPosition -= Vector3.up * adjustment;
    }
}
