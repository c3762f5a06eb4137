/*
 * Swaps the flask's liquid mesh for a dynamic mesh that is rebuilt during late update from
 * geometry shared per pair of liquid and glass meshes. Attach registers the injected type once,
 * then builds or reuses that geometry before adding the component. LateUpdate creates its own
 * geometry instance lazily. It reshapes vertices when the liquid's up axis turns noticeably, and
 * reorders indices when the camera moves in liquid-local space. Disabling, destroying or any
 * exception puts the original mesh back.
 */
using System;
using System.Linq;
using MelonLoader;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using System.Numerics;
using Vector3 = System.Numerics.Vector3;

namespace BrateVo;

public sealed class HeldFlaskLiquid : MonoBehaviour
{
    internal const string LiquidName = "HeldFlask_Liquid";
    internal const string GlassName = "HeldFlask_Glass";
    private static bool _registered;
    /// <summary>
    /// Keyed by mesh instance IDs; each component draws its own mutable copy through
    /// CreateInstance.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<(int Liquid, int Glass), HeldFlaskLiquidGeometry> Shapes = new();
    private MeshFilter? _filter;
    private Transform? _liquidTransform;
    private Mesh? _original, _mesh;
    private HeldFlaskLiquidGeometry? _geometry;
    private Il2CppStructArray<UnityEngine.Vector3>? _positions, _normals;
    private Il2CppStructArray<int>? _indices;
    private Bounds _bounds;
    private int _vertexCount;
    private Vector3 _up, _eye;
    private bool _failed;
    public HeldFlaskLiquid(IntPtr pointer) : base(pointer) { }
    internal static void Attach(GameObject graphics)
    {
        if (!_registered) { ClassInjector.RegisterTypeInIl2Cpp<HeldFlaskLiquid>(); _registered = true; }
        // Building the geometry first means missing children or bad meshes log a warning and no
        // component is added.
        try { _ = Shape(graphics.transform); } catch (Exception exception) { BrateVoMod.Log.Warning("Held meth liquid template could not initialize: " + exception.Message); return; }
        if (graphics.GetComponent<HeldFlaskLiquid>() == null) graphics.AddComponent<HeldFlaskLiquid>();
    }
    private static HeldFlaskLiquidGeometry Shape(Transform graphics)
    {
        var liquidMesh = graphics.Find(LiquidName)!.GetComponent<MeshFilter>().sharedMesh;
        var glassMesh = graphics.Find(GlassName)!.GetComponent<MeshFilter>().sharedMesh;
        var key = (liquidMesh.GetInstanceID(), glassMesh.GetInstanceID());
        if (Shapes.TryGetValue(key, out var geometry)) return geometry;
        geometry = new HeldFlaskLiquidGeometry(
            liquidMesh.vertices.ToArray().Select(N).ToArray(),
            liquidMesh.triangles.ToArray(),
            glassMesh.vertices.ToArray().Select(N).ToArray(),
            glassMesh.triangles.ToArray());
        Shapes.Add(key, geometry);
        return geometry;
    }
    public void LateUpdate()
    {
        if (_failed) return;
        try
        {
            // Runs on the first update and again after Release clears _geometry, such as when
            // re-enabled.
            if (_geometry == null)
            {
                _filter = transform.Find(LiquidName)!.GetComponent<MeshFilter>();
                _liquidTransform = _filter.transform;
                _original = _filter.sharedMesh;
                _geometry = Shape(transform).CreateInstance();
                _mesh = new Mesh { name = "HeldFlask_LevelLiquid" };
                _mesh.MarkDynamic();
                // Bounds cover the geometry's min/max box and are reapplied after each Clear,
                // because uploads skip bounds recalculation.
                _bounds = new Bounds(V((_geometry.Minimum + _geometry.Maximum) * .5f), V(_geometry.Maximum - _geometry.Minimum));
                EnsureUploadCapacity(1);
            }
            var local = _liquidTransform!.localToWorldMatrix;
            // Row one of the matrix gives world up expressed in the liquid's local axes, scaled by
            // the transform.
            var worldUp = new Vector3(local.m10, local.m11, local.m12);
            // A zero or non-finite scale skips the frame and leaves the previous mesh in place.
            if (!float.IsFinite(worldUp.LengthSquared()) || worldUp.LengthSquared() < 1e-12f) return;
            var up = Vector3.Normalize(worldUp);
            var camera = Camera.main;
            var eye = camera != null ? N(_liquidTransform.InverseTransformPoint(camera.transform.position)) : new Vector3(0f, 1f, -1f);
            // Direction change is scaled by squared scale and diameter to approximate surface
            // movement. With diameter 0.1 and unit scale, reshaping needs up to move more than
            // about 5e-6.
            bool shapeChanged = _vertexCount == 0 || Vector3.DistanceSquared(up, _up) * worldUp.LengthSquared() * (_geometry.Diameter * _geometry.Diameter) > 2.5e-13f;
            if (shapeChanged)
            {
                _geometry.Update(up);
                var count = _geometry.Vertices.Count;
                EnsureUploadCapacity(count);
                var positions = _positions!.AsSpan(); var normals = _normals!.AsSpan();
                for (int i = 0; i < count; i++) { positions[i] = V(_geometry.Vertices[i]); normals[i] = V(_geometry.Normals[i]); }
                // Clearing on a count change drops stale indices that could point past the new
                // vertex range.
                if (_vertexCount != count) { _mesh!.Clear(); _mesh.bounds = _bounds; }
                _mesh!.SetVertices(_positions!, 0, count, MeshUpdateFlags.DontRecalculateBounds);
                _mesh.SetNormals(_normals!, 0, count, MeshUpdateFlags.DontRecalculateBounds);
                _up = up; _vertexCount = count;
            }
            // Index order depends on the eye, so it is refreshed when the shape changes or the
            // camera moves.
            if (shapeChanged || Vector3.DistanceSquared(eye, _eye) > 1e-12f)
            {
                var triangles = _geometry.OrderTriangles(eye); var indices = _indices!.AsSpan();
                for (int i = 0; i < triangles.Count; i++) indices[i] = triangles[i];
                _mesh!.SetIndices(_indices!, 0, triangles.Count, MeshTopology.Triangles, 0, false);
                _eye = eye;
            }
            // The original mesh stays visible until the first successful build.
            if (_filter!.sharedMesh != _mesh) _filter.sharedMesh = _mesh;
        }
        catch (Exception exception)
        {
            // Release runs before the flag is set so the original mesh is restored, and _failed
            // stops any later retry on this component.
            Release(); _failed = true;
            BrateVoMod.Log.Warning("Held meth liquid graphic could not initialize: " + exception.Message);
        }
    }
    public void OnDisable() => Release();
    public void OnDestroy() => Release();
    private void EnsureUploadCapacity(int count)
    {
        // Capacity only grows. It doubles the request with a floor of 4096, so 3000 gives 4096 and
        // 5000 gives 10000.
        if (_positions != null && _positions.Length >= count) return;
        var capacity = Math.Max(4096, count * 2);
        _positions = new Il2CppStructArray<UnityEngine.Vector3>(capacity);
        _normals = new Il2CppStructArray<UnityEngine.Vector3>(capacity);
        _indices = new Il2CppStructArray<int>(capacity);
    }
    private void Release()
    {
        // Restores only while our mesh is still assigned, leaving a mesh set elsewhere untouched.
        if (_filter != null && _original != null && _filter.sharedMesh == _mesh) _filter.sharedMesh = _original;
        if (_mesh != null) Destroy(_mesh);
        _filter = null; _liquidTransform = null; _original = _mesh = null; _geometry = null;
        // A zero _vertexCount forces a full reshape after the next lazy setup.
        _positions = _normals = null; _indices = null; _vertexCount = 0; _up = _eye = default;
    }
    private static Vector3 N(UnityEngine.Vector3 v) => new(v.x, v.y, v.z);
    private static UnityEngine.Vector3 V(Vector3 v) => new(v.X, v.Y, v.Z);
    private const float PlaneRangeBudget = 5e-7f;
}
