/*
 * Wraps a flow node's sampled animation so jumps in its translation keys are hidden. The
 * constructor marks every pair of consecutive keys whose positions differ by more than a
 * squared-distance threshold. Strictly between such keys the node gets zero scale at the earlier
 * key's position and rotation; elsewhere the wrapped sampler is used.
 */
using System.Numerics;
using SharpGLTF.Schema2;
using SharpGLTF.Transforms;

namespace BrateVo;

sealed class RefineryFlowCurve
{
    readonly record struct Reset(float Start, float End, AffineTransform Hidden);
    readonly StationAnimationCurve _curve;
    readonly Reset[] _resets;

    /// <summary>
    /// Names of the flow nodes that get this jump handling.
    /// </summary>
    internal static bool AppliesTo(string name) =>
        name.Contains("_PourMeth_Drip_")
        || name.Contains("_PourReagent_Drip_")
        || name.Contains("_Magenta_Flow_To_Center_")
        || name.Contains("_Flow_Coil_To_Flask_")
        || name.Contains("_Flow_Distillation_Arm_")
        || name.Contains("_Flow_Spiral_Condenser_");

    internal RefineryFlowCurve(NodeCurveSamplers curve, StationAnimationCurve sampler)
    {
        _curve = sampler;
        var keys = curve.Translation.GetLinearKeys().ToArray();
        List<Reset> resets = [];
        for (int i = 1; i < keys.Length; i++)
            if (Vector3.DistanceSquared(keys[i - 1].Value, keys[i].Value) > 0.010000001f)
                resets.Add(new(
                    keys[i - 1].Key,
                    keys[i].Key,
                    new(Vector3.Zero, sampler.GetLocalTransform(keys[i - 1].Key).Rotation, keys[i - 1].Value)));
        _resets = [.. resets];
    }

    internal AffineTransform GetLocalTransform(float time)
    {
        // Strict bounds leave exact key times on the normal curve.
        foreach (Reset jump in _resets) if (time > jump.Start && time < jump.End) return jump.Hidden;
        return _curve.GetLocalTransform(time);
    }
}
