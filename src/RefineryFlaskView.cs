/*
 * Builds a conical flask from a glb asset under a parent transform and drives its liquid level.
 * The constructor requires a liquid node whose skinned meshes each carry one blend shape, measures
 * the vessel bounds without the liquid, and bakes the morphs at empty and full to find the liquid
 * surface heights. It then scales the flask to a fixed height or to fit a given body's bounds and
 * sets the bottom centre at the requested point. SetFill drives the morph weight that Surface
 * interpolates; any constructor failure disposes the loaded asset before rethrowing.
 */
using System.IO;
using UnityEngine;
using NativeBounds = UnityEngine.Bounds;
using NativeMesh = UnityEngine.Mesh;
using NativeRenderer = UnityEngine.Renderer;
using NativeTransform = UnityEngine.Transform;

namespace BrateVo;

sealed class RefineryFlaskView : IDisposable
{
    readonly ReGeneAsset _asset;
    readonly Transform _liquid;
    readonly SkinnedMeshRenderer[] _morphs;
    readonly NativeBounds _bounds;
    /// <summary>
    /// Root-local heights of the liquid top at fill 0 and 1, unaffected by the later scaling of
    /// Root itself.
    /// </summary>
    readonly float _emptySurface, _fullSurface;
    float _fill;

    internal GameObject Root => _asset.Root;
    internal Vector3 Mouth => _asset.Nodes["Marker_Output_Mouth"].position;
    internal Vector3 Center => Root.transform.TransformPoint(_bounds.center);
    internal Vector3 Surface
    {
        get
        {
            // Surface point at the bounds' centre column, lerped between the measured empty and
            // full heights.
            return Root.transform.TransformPoint(new(
                _bounds.center.x,
                Mathf.Lerp(_emptySurface, _fullSurface, _fill),
                _bounds.center.z));
        }
    }

    internal RefineryFlaskView(Transform parent, Vector3 bottom) : this(parent, bottom, null) { }

    /// <summary>
    /// Sits on the centre of the body bounds' floor and is later scaled to fit inside them.
    /// </summary>
    internal RefineryFlaskView(Transform parent, NativeBounds nativeBody)
        : this(parent, new(nativeBody.center.x, nativeBody.min.y, nativeBody.center.z), nativeBody) { }

    RefineryFlaskView(Transform parent, Vector3 bottom, NativeBounds? nativeBody)
    {
        _asset = new("Pseudo-Processor/Items/Output-Flask-Filled.glb", parent);
        try
        {
            Root.name = "Refinery_ConicalFlask";
            _liquid = _asset.Nodes["Output_Flask_Liquid"];
            _morphs = [.. _liquid.GetComponentsInChildren<SkinnedMeshRenderer>(true)];
            // Index 0 is the only blend shape every later weight call uses, so exactly one is
            // required.
            if (_morphs.Length == 0 || _morphs.Any(r => r.sharedMesh.blendShapeCount != 1)) throw new InvalidDataException("Conical flask requires its exported Fill morph.");
            // The liquid is left out so the vessel bounds do not depend on the fill.
            NativeRenderer[] renderers = [.. Root.GetComponentsInChildren<NativeRenderer>(true).Where(r => !r.transform.IsChildOf(_liquid))];
            _bounds = BoundsIn(Root.transform, renderers);
            // Baking leaves the morphs at full; SetFill(0) below restores empty.
            _emptySurface = SurfaceAt(0);
            _fullSurface = SurfaceAt(1);
            // Default scale from the bounds height and the parent's world y scale; e.g. height 2
            // under scale 0.5 gives 0.14.
            float scale = 0.14f / (_bounds.size.y * Math.Abs(parent.lossyScale.y));
            if (nativeBody is { } body)
            {
                ValidateBounds(body);
                // The smallest per-axis ratio keeps the flask inside the body: body 1×2×1 over
                // bounds 0.5 cubed gives min(4, 2, 2) = 2.
                scale = Math.Min(body.size.y / _bounds.size.y, Math.Min(body.size.x / _bounds.size.x, body.size.z / _bounds.size.z));
            }
            if (!float.IsFinite(scale) || scale <= 0) throw new InvalidDataException("Invalid conical flask scale.");
            Root.transform.localScale = Vector3.one * scale;
            Root.transform.localRotation = Quaternion.identity;
            // Moves the scaled bounds' bottom centre onto bottom.
            Root.transform.localPosition = bottom - new Vector3(_bounds.center.x, _bounds.min.y, _bounds.center.z) * scale;
            SetFill(0);
        }
        catch { _asset.Dispose(); throw; }
        float SurfaceAt(float amount)
        {
            float highest = float.NegativeInfinity;
            foreach (SkinnedMeshRenderer morph in _morphs)
            {
                // Blend shape weights run 0 to 100, so the fraction is scaled by 100.
                morph.SetBlendShapeWeight(0, amount * 100);
                NativeMesh baked = new();
                try
                {
                    morph.BakeMesh(baked);
                    UnityEngine.Matrix4x4 local = Root.transform.worldToLocalMatrix * morph.transform.localToWorldMatrix;
                    // Vertices are carried into Root space so the result matches the bounds'
                    // space.
                    foreach (Vector3 point in baked.vertices) highest = Math.Max(highest, local.MultiplyPoint3x4(point).y);
                }
                finally { UnityEngine.Object.Destroy(baked); }
            }
            return highest;
        }
    }

    /// <summary>
    /// Unions the eight transformed corners of each renderer's mesh bounds in the given space,
    /// skipping renderers with no mesh, and throws if none contributed or the result is degenerate.
    /// </summary>
    internal static NativeBounds BoundsIn(NativeTransform space, IEnumerable<NativeRenderer> renderers)
    {
        NativeBounds? result = null;
        foreach (NativeRenderer renderer in renderers)
        {
            NativeMesh? mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh ?? (renderer.TryCast<SkinnedMeshRenderer>())?.sharedMesh;
            if (mesh == null) continue;
            UnityEngine.Matrix4x4 local = space.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            for (int corner = 0; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of corner choose the sign on x, y and z.
                Vector3 point = local.MultiplyPoint3x4(mesh.bounds.center + Vector3.Scale(mesh.bounds.extents, new(
                    (corner & 1) == 0 ? -1 : 1,
                    (corner & 2) == 0 ? -1 : 1,
                    (corner & 4) == 0 ? -1 : 1)));
                // The first corner seeds a zero-size bounds that later corners grow.
                NativeBounds value = result ?? new(point, Vector3.zero);
                value.Encapsulate(point);
                result = value;
            }
        }
        if (result is null) throw new InvalidDataException("Conical flask placement has no vessel bounds.");
        ValidateBounds(result.Value);
        return result.Value;
    }

    static void ValidateBounds(NativeBounds bounds)
    {
        bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
        if (!Finite(bounds.center) || !Finite(bounds.size) || bounds.size.x <= 0 || bounds.size.y <= 0 || bounds.size.z <= 0)
            throw new InvalidDataException("Conical flask placement has invalid vessel bounds.");
    }

    internal void Tint(Color color) { foreach (SkinnedMeshRenderer morph in _morphs) RefineryLiquidColors.Apply(morph.sharedMaterial, color); }

    internal void SetFill(float fraction)
    {
        // The fraction is mapped through FlaskFill, and the liquid is hidden whenever the result
        // is zero.
        _fill = RefineryPourViewRules.FlaskFill(fraction);
        _liquid.gameObject.SetActive(_fill > 0);
        foreach (SkinnedMeshRenderer morph in _morphs) morph.SetBlendShapeWeight(0, _fill * 100);
    }

    public void Dispose() => _asset.Dispose();
}
