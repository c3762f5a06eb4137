/*
 * Loads the spore chamber GLB once into a hidden template of meshes, materials, node animation
 * curves and material colour curves, then builds per-station clones from it. Load reads the main
 * model plus a left and a right syringe-insert GLB. It converts glTF geometry and transforms to
 * Unity's left-handed axes, and it reads the raw JSON chunk for the material animation channels.
 * The constructor instantiates the template and gives the clone its own copies of every material
 * it recolours. Render then poses nodes, morph weights, label materials, liquid visibility and
 * colours from a frame number and dock progress values. Dispose destroys only the clone and the
 * materials it created; the static template stays alive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Il2CppInterop.Runtime;
using SharpGLTF.Schema2;
using SharpGLTF.Transforms;
using UnityEngine;
using UnityEngine.Rendering;
using Material = UnityEngine.Material;
using Mesh = UnityEngine.Mesh;
using MeshPrimitive = SharpGLTF.Schema2.MeshPrimitive;
using Object = UnityEngine.Object;

namespace BrateVo;

sealed class SporeChamberModel : IDisposable
{
    const string Filename = "Strain-o-nator-Spore-Chamber-Refined.glb";
    // A syringe docks over the 27 animation frames that DockTime samples, at 24 frames a second.
    internal const float DockSeconds = 27f / 24f;
    /// <summary>
    /// Built on the first construction and shared by every instance; nothing clears it, so after a
    /// successful load the GLB files are not read again.
    /// </summary>
    static Template? _template;

    internal readonly GameObject Root;

    /// <summary>
    /// Instance copies of the template materials, keyed by glTF material index, which is the index
    /// MaterialCurve.Material holds.
    /// </summary>
    readonly Dictionary<int, Material> _materials = new();
    /// <summary>
    /// Every material this instance created: the copies, the liquid materials and the branded
    /// labels. Dispose destroys exactly these and never the template's materials.
    /// </summary>
    readonly List<Material> _owned = [];
    readonly Template _source;
    /// <summary>
    /// The process curves that target one side's syringe nodes or its donor liquid, re-sampled on
    /// their own while the chamber is idle.
    /// </summary>
    readonly NodeCurveSamplers[] _leftProcess, _rightProcess;
    /// <summary>
    /// One StationAnimationCurve per distinct curve set across the process and both insert
    /// animations, built once and reused by every Render.
    /// </summary>
    readonly Dictionary<NodeCurveSamplers, StationAnimationCurve> _samplers;
    readonly Dictionary<string, Transform> _nodes;
    /// <summary>
    /// Maps a node name to all skinned renderers at or below that node, so morph weights sampled
    /// for a node reach each of them.
    /// </summary>
    readonly Dictionary<string, SkinnedMeshRenderer[]> _morphs;
    readonly Material[] _leftLiquid, _rightLiquid, _leftReturnLiquid, _rightReturnLiquid;
    /// <summary>
    /// Each label renderer paired with its native material and a branded copy; SelectLabels swaps
    /// between the two.
    /// </summary>
    readonly (Renderer Renderer, Material Native, Material Branded)[] _leftLabels;
    readonly (Renderer Renderer, Material Native, Material Branded)[] _rightLabels;
    readonly Material _inletLiquid;
    readonly Transform[] _processLiquids;
    readonly Material[] _inletHighlights;
    readonly Material[] _customSpores;
    bool _disposed, _nameplateReady;
    ReGeneAsset? _nameplate;

    /// <summary>
    /// Load may throw before anything is instantiated. After Instantiate, any failure disposes the
    /// partial clone and the materials owned so far, then rethrows.
    /// </summary>
    internal SporeChamberModel(Transform parent)
    {
        _source = Load();
        _leftProcess = ProcessCurvesForSide(_source.Process, "LEFT");
        _rightProcess = ProcessCurvesForSide(_source.Process, "RIGHT");
        _samplers = _source.Process.Concat(_source.Left).Concat(_source.Right)
            .Distinct().ToDictionary(c => c, c => new StationAnimationCurve(c));
        // The template root is inactive, so the clone also starts inactive and is shown only after
        // the first Render below.
        Root = Object.Instantiate(_source.Root, parent, false);
        try
        {
            Root.transform.localPosition = SporeChamberPlacement.VisualOffset;
            Root.transform.localRotation = SporeChamberPlacement.ModelRotation;
            StationTableHeight.FitLegs(Root, SporeChamberPlacement.TableRaise);
            // ToDictionary throws on duplicate names, so every lookup by node name below relies on
            // the model's node names being unique.
            _nodes = Root.GetComponentsInChildren<Transform>(true).ToArray().ToDictionary(t => t.name);
            // Maps template material instance IDs to their copies so each cloned renderer, still
            // pointing at a template material, can be redirected; a renderer whose material is not
            // a template material throws a KeyNotFoundException here.
            var materialMap = new Dictionary<int, Material>();
            foreach (var pair in _source.Materials)
            {
                var material = new Material(pair.Value);
                _owned.Add(material);
                _materials.Add(pair.Key, material);
                materialMap.Add(pair.Value.GetInstanceID(), material);
            }

            foreach (var renderer in Root.GetComponentsInChildren<Renderer>(true))
                renderer.sharedMaterial =
                    materialMap[renderer.sharedMaterial.GetInstanceID()];

            _morphs = _nodes.Values
                .Where(n => n.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length > 0)
                .ToDictionary(n => n.name,
                    n => n.GetComponentsInChildren<SkinnedMeshRenderer>(true).ToArray());
            // These run after the remap, so the liquid and label materials they copy or record are
            // this instance's copies, not template materials.
            _leftLiquid = OwnLiquid("LEFT"); _rightLiquid = OwnLiquid("RIGHT");
            _leftReturnLiquid = OwnLiquid("LEFT", true);
            _rightReturnLiquid = OwnLiquid("RIGHT", true);
            _leftLabels = OwnLabels("LEFT"); _rightLabels = OwnLabels("RIGHT");
            // Single throws unless exactly one template material has this name.
            _inletLiquid = _materials[_source.Materials.Single(p => p.Value.name ==
                "SporeChamber_Native spore syringe liquid - stock game color").Key];
            _processLiquids = _nodes.Where(p => IsProcessLiquid(p.Key))
                .Select(p => p.Value).ToArray();
            _inletHighlights = _materials.Values
                .Where(m => m.name.StartsWith("SporeChamber_Native inlet moving highlights",
                    StringComparison.Ordinal)).ToArray();
            _customSpores = _materials.Values.Where(m => m.name.StartsWith(
                "SporeChamber_Custom spores - purple", StringComparison.Ordinal)).ToArray();
            foreach (var spare in _nodes.Where(p => p.Key.StartsWith(
                         "Shelf spare", StringComparison.Ordinal)))
                spare.Value.gameObject.SetActive(false);
            // Starts in the idle pose: frame 0, both syringes hidden, dock curves at their end
            // pose and all colours white.
            RenameNameplate();
            Render(0f, false, false, false, false, 1f, 1f, Color.white, Color.white, Color.white);
            Root.SetActive(true);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    void RenameNameplate()
    {
        // The flag is set before TryCreate, so a failed creation is not retried; the old name node
        // stays hidden either way.
        if (_nameplateReady) return;
        var source = _nodes["Clean front nameplate"];
        _nodes["Station name"].gameObject.SetActive(false);
        _nameplateReady = true;
        if (!StationNameplate.TryCreate(source, "Spore-O-Nator",
                new UnityEngine.Vector3(0f, 0.008f, -0.006f), out _nameplate)) return;
        // Cancels the source node's horizontal scale: a source x scale of 2 gives the nameplate
        // 0.5, for a net width factor of 1.
        _nameplate.Root.transform.localScale = new UnityEngine.Vector3(
            1f / source.localScale.x, 1f, 1f);
    }

    /// <summary>
    /// The frame is in 24 fps animation frames, and dock values are progress from 0 to 1. The
    /// custom flags choose label branding, the purple transition and the side curves held while
    /// idle.
    /// </summary>
    internal void Render(float frame, bool leftVisible, bool rightVisible,
        bool leftCustom, bool rightCustom, float leftDock, float rightDock,
        Color leftColor, Color rightColor, Color outputColor)
    {
        if (_disposed || Root == null) return;
        // NaN or infinity becomes frame 0; 480 frames is the 20-second animation length that Load
        // checks.
        frame = float.IsFinite(frame) ? Math.Clamp(frame, 0f, 480f) : 0f;
        var processing = frame >= 40f;
        // Before frame 40 the whole process animation is held at frame 40. Each side's syringe and
        // donor nodes are then overwritten: a custom side jumps to frame 480 and a native side
        // stays at 40. Swapping these steps would undo the side overrides.
        Sample(_source.Process, (processing ? frame : 40f) / 24f);
        if (!processing)
        {
            Sample(_leftProcess, (leftCustom ? 480 : 40) / 24f);
            Sample(_rightProcess, (rightCustom ? 480 : 40) / 24f);
        }

        Sample(_source.Left, DockTime(leftDock));
        Sample(_source.Right, DockTime(rightDock));
        _nodes["NATIVE_SYRINGE_LEFT"].gameObject.SetActive(leftVisible);
        _nodes["NATIVE_SYRINGE_RIGHT"].gameObject.SetActive(rightVisible);
        SelectLabels(_leftLabels,
            SyringeBrandingRules.ChamberBranded(leftCustom, frame));
        SelectLabels(_rightLabels,
            SyringeBrandingRules.ChamberBranded(rightCustom, frame));
        foreach (var liquid in _processLiquids) liquid.gameObject.SetActive(processing);
        foreach (var material in _leftLiquid) SetColor(material, leftColor);
        foreach (var material in _rightLiquid) SetColor(material, rightColor);
        // Return liquid shows the syringe's own colour until processing starts, then the output
        // colour.
        foreach (var material in _leftReturnLiquid)
            SetColor(material, processing ? outputColor : leftColor);
        foreach (var material in _rightReturnLiquid)
            SetColor(material, processing ? outputColor : rightColor);
        // customFraction is 0, 0.5 or 1 by how many sides are custom. customInput is the midpoint,
        // so red and blue give (0.5, 0, 0.5). blend moves from it toward outputColor as
        // ColorProgress(frame) rises.
        var customFraction = (leftCustom ? .5f : 0f) + (rightCustom ? .5f : 0f);
        var customInput = Color.Lerp(leftColor, rightColor, .5f);
        var blend = Color.Lerp(customInput, outputColor,
            SporeChamberRules.ColorProgress(frame));
        SetColor(_inletLiquid, customInput);
        foreach (var material in _inletHighlights) SetColor(material, customInput);
        // While idle, the material curves are read at frame 1 (1/24 s).
        foreach (var curve in _source.Colors)
            ApplyMaterialCurve(curve, (processing ? frame : 1f) / 24f,
                customFraction, blend);
        foreach (var material in _customSpores)
        {
            SetColor(material, blend);
            // Emission grows with the same colour progress and is capped at 12% of the blend
            // colour.
            material.SetColor("_EmissionColor", blend * .12f *
                SporeChamberRules.ColorProgress(frame));
        }
    }

    /// <summary>
    /// Maps progress onto the 27-frame insert span starting at frame 1: 0 gives 1/24 s, 1 gives
    /// 28/24 s, and a non-finite value counts as fully docked.
    /// </summary>
    static float DockTime(float progress) =>
        (1f + 27f * (float.IsFinite(progress) ? Math.Clamp(progress, 0f, 1f) : 1f)) / 24f;

    (Renderer Renderer, Material Native, Material Branded)[] OwnLabels(string side)
    {
        var labels = new List<(Renderer, Material, Material)>();
        foreach (var renderer in _nodes["NATIVE_SYRINGE_" + side]
                     .GetComponentsInChildren<Renderer>(true))
        {
            var native = renderer.sharedMaterial;
            if (native == null || !SyringeBrandingRules.IsNativeLabel(native.name)) continue;
            var branded = SyringeVisuals.CreateBrandedLabel(native);
            _owned.Add(branded);
            labels.Add((renderer, native, branded));
        }

        return labels.ToArray();
    }

    /// <summary>
    /// Assigns a material only when it differs from the current one, so repeated frames leave
    /// renderers untouched.
    /// </summary>
    static void SelectLabels(
        (Renderer Renderer, Material Native, Material Branded)[] labels, bool branded)
    {
        foreach (var label in labels)
        {
            var selected = branded ? label.Branded : label.Native;
            if (label.Renderer.sharedMaterial != selected)
                label.Renderer.sharedMaterial = selected;
        }
    }

    /// <summary>
    /// Keeps curves on any node whose name begins with the syringe node name, such as its child
    /// liquid nodes, plus that side's donor liquid node.
    /// </summary>
    static NodeCurveSamplers[] ProcessCurvesForSide(
        NodeCurveSamplers[] curves, string side)
    {
        var prefix = "NATIVE_SYRINGE_" + side;
        var donor = "DONOR_LIQUID_" + side;
        return curves.Where(c => c.TargetNode.Name.StartsWith(prefix, StringComparison.Ordinal) ||
            c.TargetNode.Name == donor).ToArray();
    }

    /// <summary>
    /// Writes only the channels a curve animates. Curves whose node is absent from this clone are
    /// skipped.
    /// </summary>
    void Sample(NodeCurveSamplers[] curves, float time)
    {
        foreach (var curve in curves)
        {
            var name = curve.TargetNode.Name;
            if (!_nodes.TryGetValue(name, out var target)) continue;
            var sampler = _samplers[curve];
            var value = sampler.GetLocalTransform(time);
            if (curve.Translation != null) target.localPosition = V(value.Translation);
            if (curve.Rotation != null) target.localRotation = Q(value.Rotation);
            if (curve.Scale != null) target.localScale = S(value.Scale);
            // glTF weights run 0 to 1 and Unity blend-shape weights run 0 to 100, matching the
            // frame weight BuildMesh uses. Blend shapes beyond the sampled weights are set to 0.
            if (curve.HasMorphingCurves && _morphs.TryGetValue(name, out var renderers))
            {
                sampler.SampleWeights(time);
                var weights = sampler.Weights;
                foreach (var renderer in renderers)
                    for (var i = 0; i < renderer.sharedMesh.blendShapeCount; i++)
                        renderer.SetBlendShapeWeight(i,
                            i < weights.Length ? weights[i] * 100f : 0f);
            }
        }
    }

    /// <summary>
    /// Gives one side's liquid renderers their own materials. Returning selects the syringe liquid,
    /// needle return and visible returning spores; otherwise it selects the donor liquid and inlet
    /// flow. Renderers that shared a material keep sharing one new copy.
    /// </summary>
    Material[] OwnLiquid(string side, bool returning = false)
    {
        var fresh = new Dictionary<int, Material>();
        foreach (var node in _nodes.Where(p => returning
                     ? p.Key.StartsWith("NATIVE_SYRINGE_" + side + " / Liquid", StringComparison.Ordinal) ||
                       p.Key.StartsWith(side + " needle return liquid ", StringComparison.Ordinal) ||
                       p.Key == side + " visible returning spores"
                     : p.Key == "DONOR_LIQUID_" + side ||
                       p.Key.StartsWith(side + " inlet flow ", StringComparison.Ordinal)))
        foreach (var renderer in node.Value.GetComponentsInChildren<Renderer>(true))
        {
            var id = renderer.sharedMaterial.GetInstanceID();
            if (!fresh.TryGetValue(id, out var material))
            {
                // When LiquidMaterial returns null, the copy is made from the renderer's current
                // material instead.
                material = new Material(SyringeVisuals.LiquidMaterial("sporesyringe") ??
                    renderer.sharedMaterial);
                _owned.Add(material);
                fresh.Add(id, material);
            }
            renderer.sharedMaterial = material;
        }
        return fresh.Values.ToArray();
    }

    /// <summary>
    /// These are the nodes Render shows only from frame 40 onward.
    /// </summary>
    static bool IsProcessLiquid(string name) =>
        name is "CENTER_RISING_SPORES" or "CHAMBER_LIQUID_LEVEL" or "CHAMBER_NATIVE_SPORES" or
            "DOWNWARD_INPUT_STREAM" or "SPINNING_LIQUID_VORTEX" ||
        name.StartsWith("UPWARD_FLOW_PACKET_", StringComparison.Ordinal) ||
        name.Contains(" inlet flow ") || name.Contains(" downward flow marker ") ||
        name.Contains(" needle return liquid ") ||
        name.EndsWith(" visible returning spores", StringComparison.Ordinal);

    void ApplyMaterialCurve(MaterialCurve curve, float time, float customFraction,
        Color blendColor)
    {
        // BinarySearch returns the index of an exact match or the complement of the insertion
        // point. With Times [0, 1, 2]: time 1.5 gives next 2, previous 1, amount 0.5; time 3
        // clamps to the last key with amount 1; time -1 gives next and previous 0, amount 0.
        var next = Array.BinarySearch(curve.Times, time);
        if (next < 0) next = ~next;
        next = Math.Clamp(next, 0, curve.Times.Length - 1);
        var previous = Math.Max(0, next - 1);
        var amount = next == previous ? 0 : Mathf.InverseLerp(curve.Times[previous],
            curve.Times[next], time);
        var value = Vector4.Lerp(curve.Values[previous], curve.Values[next], amount);
        var material = _materials[curve.Material];
        switch (curve.Property)
        {
            // The sampled value is not read here; the colour comes from blendColor.
            case "baseColorFactor":
                SetColor(material, blendColor);
                break;
            case "emissiveFactor":
                material.EnableKeyword("_EMISSION");
                // time * 24 turns seconds back into frames for ColorProgress.
                material.SetColor("_EmissionColor", blendColor *
                    Mathf.Lerp(0f, .12f, SporeChamberRules.ColorProgress(time * 24f)));
                break;
            case "roughnessFactor":
                // Pulls roughness toward 0.28 by the custom fraction: a curve value of 0.6 at
                // fraction 0.5 gives 0.44, so smoothness is 0.56.
                var smoothness = 1f - Mathf.Lerp(value.x, .28f, customFraction);
                material.SetFloat("_Smoothness", smoothness);
                material.SetFloat("_Glossiness", smoothness);
                break;
        }
    }

    public void Dispose()
    {
        // Repeat calls return at once. It destroys the clone and owned materials but leaves the
        // shared template and its resources.
        if (_disposed) return;
        _disposed = true;
        _nameplate?.Dispose();
        if (Root != null) Object.Destroy(Root);
        foreach (var material in _owned)
            if (material != null) Object.Destroy(material);
        _owned.Clear();
    }

    static Template Load()
    {
        // Every instance shares the cached template; a failed load leaves it null, so the next
        // construction tries again.
        if (_template != null) return _template;
        var folder = Path.Combine(Path.GetDirectoryName(typeof(SporeChamberModel).Assembly.Location)!,
            "Strain-o-nator", "Models");
        var path = Path.Combine(folder, Filename);
        var model = ModelRoot.Load(path);
        // The loader expects exactly one animation, no skins and a 20-second duration, which the
        // frame clamp in Render depends on.
        if (model.LogicalAnimations.Count != 1 || model.LogicalSkins.Count != 0 ||
            Math.Abs(model.LogicalAnimations[0].Duration - 20f) > .01f)
            throw new InvalidDataException("Unexpected spore chamber animation contract.");
        // The template stays inactive so it never renders itself; it sits under
        // GeneticsItems.Root.
        var root = new GameObject("SporeChamber_Imported");
        root.SetActive(false);
        root.transform.SetParent(GeneticsItems.Root, false);
        var resources = new List<Object>();
        try
        {
            // Textures are cached by image index and normal flag because one image may be loaded
            // both as colour and as a linear normal map.
            var textures = new Dictionary<(int, bool), Texture2D>();
            Material materialFor(SharpGLTF.Schema2.Material m) => BuildMaterial(m, textures, resources);
            var materials = model.LogicalMaterials
                .ToDictionary(m => m.LogicalIndex, materialFor);
            var meshes = new Dictionary<(int, int), Mesh>();

            void BuildNode(Node node, Transform parent)
            {
                // Returning here also skips the camera or light node's children.
                if (node.Camera != null || node.PunctualLight != null) return;
                var created = new GameObject(node.Name);
                created.transform.SetParent(parent, false);
                Apply(created.transform, node.LocalTransform);
                if (node.Mesh != null)
                    for (var index = 0; index < node.Mesh.Primitives.Count; index++)
                    {
                        var primitive = node.Mesh.Primitives[index];
                        // Nodes that reuse a glTF mesh share one Unity Mesh per primitive.
                        var key = (node.Mesh.LogicalIndex, index);
                        if (!meshes.TryGetValue(key, out var mesh))
                        {
                            mesh = BuildMesh(primitive, node.Mesh.Name);
                            resources.Add(mesh);
                            meshes.Add(key, mesh);
                        }
                        var holder = new GameObject("SporeMesh_" + node.LogicalIndex + "_" + index);
                        holder.transform.SetParent(created.transform, false);
                        Renderer renderer;
                        // With no skins allowed, a SkinnedMeshRenderer is used only to play morph
                        // targets. It starts at the node's default weights scaled to 0 to 100.
                        if (mesh.blendShapeCount > 0)
                        {
                            var skinned = holder.AddComponent<SkinnedMeshRenderer>();
                            skinned.sharedMesh = mesh;
                            skinned.localBounds = mesh.bounds;
                            skinned.updateWhenOffscreen = true;
                            var weights = node.MorphWeights;
                            for (var i = 0; i < mesh.blendShapeCount; i++)
                                skinned.SetBlendShapeWeight(i,
                                    weights != null && i < weights.Count ? weights[i] * 100f : 0f);
                            renderer = skinned;
                        }
                        else
                        {
                            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
                            renderer = holder.AddComponent<MeshRenderer>();
                        }
                        renderer.sharedMaterial = materials[primitive.Material.LogicalIndex];
                    }
                foreach (var child in node.VisualChildren)
                    BuildNode(child, created.transform);
            }

            foreach (var node in model.DefaultScene.VisualChildren)
                BuildNode(node, root.transform);
            // Each insert file must animate exactly one node, that side's syringe root.
            NodeCurveSamplers[] insertCurves(string side)
            {
                var curves = Curves(ModelRoot.Load(Path.Combine(folder, side + "-Syringe-Insert.glb")));
                if (curves.Length != 1 || curves[0].TargetNode.Name !=
                    "NATIVE_SYRINGE_" + side)
                    throw new InvalidDataException("Unexpected " +
                        side + " syringe insert animation.");
                return curves;
            }
            // _template is set only after every part has loaded. Resources are kept across scene
            // loads; the root follows GeneticsItems.Root.
            _template = new Template(root, materials, Curves(model),
                insertCurves("LEFT"), insertCurves("RIGHT"), ReadMaterialCurves(path, model));
            foreach (var resource in resources) Object.DontDestroyOnLoad(resource);
            return _template;
        }
        catch
        {
            Object.Destroy(root);
            foreach (var resource in resources) Object.Destroy(resource);
            throw;
        }
    }

    /// <summary>
    /// Keeps nodes with any transform or morph channel in the file's first animation.
    /// </summary>
    static NodeCurveSamplers[] Curves(ModelRoot model) =>
        model.LogicalNodes.Select(n => n.GetCurveSamplers(model.LogicalAnimations[0]))
            .Where(c => c.HasTransformCurves || c.HasMorphingCurves).ToArray();

    static Mesh BuildMesh(MeshPrimitive primitive, string name)
    {
        // 32-bit indices allow primitives with more than 65,535 vertices.
        var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
        try
        {
            mesh.vertices = primitive.GetVertexAccessor("POSITION").AsVector3Array()
                .Select(V).ToArray();
            var normals = primitive.GetVertexAccessor("NORMAL");
            if (normals != null) mesh.normals = normals.AsVector3Array().Select(V).ToArray();
            var uvs = primitive.GetVertexAccessor("TEXCOORD_0");
            // glTF puts the V origin at the top of the image and Unity puts it at the bottom,
            // hence 1 - V.
            if (uvs != null) mesh.uv = uvs.AsVector2Array().Select(v => new Vector2(v.X, 1f - v.Y)).ToArray();
            var tangents = primitive.GetVertexAccessor("TANGENT");
            if (tangents != null)
                mesh.tangents = tangents.AsVector4Array()
                    .Select(v => new Vector4(v.X, v.Y, -v.Z, v.W)).ToArray();
            // Mirroring Z reverses facing, so each triangle's winding is swapped to keep front
            // faces outward.
            mesh.triangles = primitive.GetTriangleIndices()
                .SelectMany(t => new[] { t.A, t.C, t.B }).ToArray();
            if (normals == null) mesh.RecalculateNormals();
            // Tangents can only be rebuilt from UVs, so a primitive with neither keeps none.
            if (tangents == null && uvs != null) mesh.RecalculateTangents();
            for (var target = 0; target < primitive.MorphTargetsCount; target++)
            {
                var accessors = primitive.GetMorphTargetAccessors(target);
                // A morph channel the target lacks becomes an array of zero deltas, one per
                // vertex.
                Vector3[] deltas(string channel) => !accessors.TryGetValue(channel, out var accessor)
                    ? new Vector3[mesh.vertexCount]
                    : accessor.AsVector3Array().Select(V).ToArray();
                mesh.AddBlendShapeFrame("Morph_" + target, 100f,
                    deltas("POSITION"), deltas("NORMAL"), deltas("TANGENT"));
            }
            mesh.RecalculateBounds();
            return mesh;
        }
        catch
        {
            Object.Destroy(mesh);
            throw;
        }
    }

    static Material BuildMaterial(SharpGLTF.Schema2.Material source,
        Dictionary<(int, bool), Texture2D> textures, List<Object> resources)
    {
        // URP Lit is tried first, then Standard. Both shaders' property names are set throughout,
        // such as _BaseMap and _MainTex, and _Smoothness and _Glossiness.
        var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard") ??
            throw new InvalidOperationException("No supported shader for the spore chamber.");
        var material = new Material(shader) { name = "SporeChamber_" + source.Name };
        resources.Add(material);
        var baseChannel = source.FindChannel("BaseColor");
        var baseColor = baseChannel?.Color ?? System.Numerics.Vector4.One;
        SetColor(material, new(baseColor.X, baseColor.Y, baseColor.Z, baseColor.W));
        var baseTexture = texture("BaseColor", false);
        if (baseTexture != null)
        {
            material.SetTexture("_BaseMap", baseTexture);
            material.SetTexture("_MainTex", baseTexture);
        }
        var normal = texture("Normal", true);
        if (normal != null)
        {
            material.SetTexture("_BumpMap", normal);
            material.EnableKeyword("_NORMALMAP");
            material.SetFloat("_BumpScale", source.FindChannel("Normal")?.GetFactor("NormalScale") ?? 1f);
        }
        var metallic = source.FindChannel("MetallicRoughness");
        material.SetFloat("_Metallic", metallic?.GetFactor("MetallicFactor") ?? 0f);
        // Missing factors default to metallic 0 and roughness 0.5, which gives smoothness 0.5.
        var smoothness = 1f - (metallic?.GetFactor("RoughnessFactor") ?? .5f);
        material.SetFloat("_Smoothness", smoothness);
        material.SetFloat("_Glossiness", smoothness);
        // A cull mode of 0 turns culling off for double-sided materials.
        material.SetFloat("_Cull", source.DoubleSided ? 0 : (float)CullMode.Back);
        // The blend and cutout setups use render queue 3000 and 2450 respectively; opaque
        // materials keep the shader default.
        if (source.Alpha == AlphaMode.BLEND)
        {
            material.SetOverrideTag("RenderType", "Transparent");
            material.SetFloat("_Surface", 1f);
            material.SetFloat("_Mode", 2f);
            material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            material.SetInt("_ZWrite", 0);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.renderQueue = 3000;
        }
        else if (source.Alpha == AlphaMode.MASK)
        {
            material.SetOverrideTag("RenderType", "TransparentCutout");
            material.SetFloat("_AlphaClip", 1f);
            material.SetFloat("_Cutoff", source.AlphaCutoff);
            material.EnableKeyword("_ALPHATEST_ON");
            material.renderQueue = 2450;
        }
        var emissive = source.FindChannel("Emissive")?.Color ?? System.Numerics.Vector4.Zero;
        var emissiveTexture = texture("Emissive", false);
        // Emission is switched on only for a non-black emissive colour or an emissive texture.
        if (emissive.X + emissive.Y + emissive.Z > 0f || emissiveTexture != null)
        {
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", new(emissive.X, emissive.Y, emissive.Z));
            if (emissiveTexture != null) material.SetTexture("_EmissionMap", emissiveTexture);
        }
        return material;

        Texture2D? texture(string channelName, bool normal = false)
        {
            var channel = source.FindChannel(channelName);
            var image = channel?.Texture?.PrimaryImage;
            if (image == null) return null;
            var key = (image.LogicalIndex, normal);
            if (textures.TryGetValue(key, out var cached)) return cached;
            // The last argument makes normal maps linear rather than sRGB; LoadImage resizes the
            // 2x2 placeholder.
            var loaded = new Texture2D(2, 2, TextureFormat.RGBA32, true, normal);
            resources.Add(loaded);
            if (!ImageConversion.LoadImage(loaded, image.Content.Content.ToArray()))
                throw new InvalidDataException("Spore chamber texture could not be decoded.");
            // Moves red into alpha and sets red and blue to 1, the layout where Unity's normal
            // unpacking reads X from alpha and Y from green.
            if (normal)
            {
                var pixels = loaded.GetPixels();
                for (var i = 0; i < pixels.Length; i++)
                    pixels[i] = new Color(1f, pixels[i].g, 1f, pixels[i].r);
                loaded.SetPixels(pixels);
                loaded.Apply();
            }
            textures.Add(key, loaded);
            return loaded;
        }
    }

    sealed record MaterialCurve(int Material, string Property, float[] Times, Vector4[] Values);

    sealed record Template(GameObject Root, Dictionary<int, Material> Materials,
        NodeCurveSamplers[] Process, NodeCurveSamplers[] Left, NodeCurveSamplers[] Right,
        MaterialCurve[] Colors);

    /// <summary>
    /// Reads the GLB JSON chunk directly to find the material channels. Under the
    /// KHR_animation_pointer extension, these channels use the "pointer" target path.
    /// </summary>
    static MaterialCurve[] ReadMaterialCurves(string path, ModelRoot model)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        // The GLB header holds magic, version 2 and total length (ignored); the first chunk's
        // length and type follow, and that chunk must be JSON.
        if (reader.ReadUInt32() != 0x46546C67 || reader.ReadUInt32() != 2)
            throw new InvalidDataException("Expected GLB 2.");
        reader.ReadUInt32();
        var length = checked((int)reader.ReadUInt32());
        if (reader.ReadUInt32() != 0x4E4F534A) throw new InvalidDataException("Missing GLB JSON chunk.");
        using var document = JsonDocument.Parse(reader.ReadBytes(length));
        var animation = document.RootElement.GetProperty("animations")[0];
        var curves = new List<MaterialCurve>();
        foreach (var channel in animation.GetProperty("channels").EnumerateArray())
        {
            var target = channel.GetProperty("target");
            if (target.GetProperty("path").GetString() != "pointer") continue;
            // A pointer such as "/materials/3/pbrMetallicRoughness/baseColorFactor" splits into
            // ["", "materials", "3", ..., "baseColorFactor"], giving material index 3 and the last
            // segment as the property.
            var pointer = target.GetProperty("extensions").GetProperty("KHR_animation_pointer")
                .GetProperty("pointer").GetString()!.Split('/');
            if (pointer.Length < 4 || pointer[1] != "materials")
                throw new InvalidDataException("Unsupported chamber animation pointer.");
            var sampler = animation.GetProperty("samplers")[channel.GetProperty("sampler").GetInt32()];
            // A missing interpolation means LINEAR in glTF, so it is accepted.
            if (sampler.TryGetProperty("interpolation", out var interpolation) &&
                interpolation.GetString() != "LINEAR")
                throw new InvalidDataException("Expected linear chamber material curves.");
            var times = model.LogicalAccessors[sampler.GetProperty("input").GetInt32()].AsScalarArray().ToArray();
            var output = model.LogicalAccessors[sampler.GetProperty("output").GetInt32()];
            var property = pointer[^1];
            // Each property's values are widened to Vector4, with unused components set to 0.
            var values = property switch
            {
                "baseColorFactor" => output.AsVector4Array().Select(v => new Vector4(
                    v.X, v.Y, v.Z, v.W)).ToArray(),
                "emissiveFactor" => output.AsVector3Array().Select(v => new Vector4(
                    v.X, v.Y, v.Z, 0)).ToArray(),
                "roughnessFactor" => output.AsScalarArray().Select(
                    v => new Vector4(v, 0, 0, 0)).ToArray(),
                _ => throw new InvalidDataException("Unsupported chamber material curve: " + property)
            };
            if (times.Length == 0 || times.Length != values.Length)
                throw new InvalidDataException("Invalid chamber material curve.");
            curves.Add(new MaterialCurve(int.Parse(pointer[2]), property, times, values));
        }
        // Exactly three material channels must be present.
        if (curves.Count != 3) throw new InvalidDataException("Missing chamber purple material transition.");
        return curves.ToArray();
    }

    /// <summary>
    /// glTF is right-handed and Unity left-handed, so positions negate Z and rotations negate X and
    /// Y to mirror the same axis. Scale needs no change.
    /// </summary>
    static UnityEngine.Vector3 V(System.Numerics.Vector3 v) => new(v.X, v.Y, -v.Z);
    static UnityEngine.Vector3 S(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    static UnityEngine.Quaternion Q(System.Numerics.Quaternion q) =>
        new(-q.X, -q.Y, q.Z, q.W);
    /// <summary>
    /// Sets both the Standard and URP colour names so either shader picks up the colour.
    /// </summary>
    static void SetColor(Material material, Color color)
    {
        material.SetColor("_Color", color);
        material.SetColor("_BaseColor", color);
    }

    static void Apply(Transform target, AffineTransform value)
    {
        target.localPosition = V(value.Translation);
        target.localRotation = Q(value.Rotation);
        target.localScale = S(value.Scale);
    }
}
