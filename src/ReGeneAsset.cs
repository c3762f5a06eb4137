/*
 * Loads a glTF station model once per file into an inactive template hierarchy, then gives each
 * instance its own active copy under a parent, with per-instance material clones while meshes and
 * textures stay shared with the template. Load builds the template through reflected mesh and
 * material builders, gathers the first animation's node curves, and separately parses material
 * colour channels straight from the GLB JSON. Sample applies node transforms, morph weights and
 * material colour curves at a given time, binding curves to instance nodes by name on first use.
 * RetainPart trims an instance down to one part and its materials, and Dispose destroys the copy
 * and its cloned materials but not the shared template.
 */
using MelonLoader;
using SharpGLTF.Schema2;
using UnityEngine;
using Material = UnityEngine.Material;
using Mesh = UnityEngine.Mesh;

namespace BrateVo;

// The Re-gene-O-Nator is a glTF asset instantiated under a parent transform. Runtime code
// animates the retained node transforms of each instance.
internal sealed class ReGeneAsset : IDisposable
{
    /// <summary>
    /// Process-wide cache of built templates keyed by the file name passed to Load, so each model
    /// is parsed and built once and every instance of it shares the template's meshes and textures.
    /// </summary>
    private static readonly Dictionary<string, Template> Templates = new();
    /// <summary>
    /// Non-public builders on SporeChamberModel, looked up by name through HarmonyLib and invoked
    /// reflectively in Load: BuildMesh with a primitive and mesh name, BuildMaterial with a glTF
    /// material plus shared texture and resource collections.
    /// </summary>
    private static readonly System.Reflection.MethodInfo BuildMesh = HarmonyLib.AccessTools.Method(typeof(SporeChamberModel), "BuildMesh");
    private static readonly System.Reflection.MethodInfo BuildMaterial = HarmonyLib.AccessTools.Method(typeof(SporeChamberModel), "BuildMaterial");
    private readonly Template _source;
    /// <summary>
    /// Per-instance material clones keyed by glTF material index, the same key the colour curves
    /// carry; Sample, RetainPart and Dispose all act on these.
    /// </summary>
    private readonly Dictionary<int, Material> _materials = new();
    /// <summary>
    /// For each node name, every SkinnedMeshRenderer anywhere in that node's subtree, so a morph
    /// curve on a node drives all blend-shape meshes beneath it.
    /// </summary>
    private readonly Dictionary<string, SkinnedMeshRenderer[]> _morphs;
    /// <summary>
    /// The tuple key compares the curve array by reference, so callers must pass the same array
    /// instance each time to reuse a binding.
    /// </summary>
    private readonly Dictionary<(NodeCurveSamplers[], string), BoundCurve[]> _bindings = new();
    /// <summary>
    /// Distinct materials under each node name, resolved on the first TintNode call for that name.
    /// </summary>
    private readonly Dictionary<string, Material[]> _tintMaterials = new();

    internal readonly GameObject Root;
    internal readonly Dictionary<string, Transform> Nodes;

    internal static string AssetPath(string file)
    {
        // The Strain-o-nator/Models folder beside the plugin assembly is tried first, then its
        // Re-gene-O-Nator subfolder; the first existing file wins.
        string root = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(typeof(ReGeneAsset).Assembly.Location)!,
            "Strain-o-nator", "Models");
        foreach (string directory in new[] { root, System.IO.Path.Combine(root, "Re-gene-O-Nator") })
        {
            string path = System.IO.Path.Combine(directory, file);
            if (System.IO.File.Exists(path)) return path;
        }

        throw new System.IO.FileNotFoundException("A required station model asset has not been deployed.");
    }

    internal ReGeneAsset(string file, Transform parent)
    {
        _source = Load(file);
        // The template root is inactive, so the copy starts inactive too and is only switched on
        // after materials and sorting are set up.
        Root = UnityEngine.Object.Instantiate(_source.Root, parent, false);
        // Includes the copy's own root; transform names must be unique within the copy, since
        // ToDictionary throws on a repeated key.
        Nodes = Root.GetComponentsInChildren<Transform>(true).ToArray().ToDictionary(t => t.name);

        // Template meshes and textures are shared; materials must not be. Each installation
        // needs independently tintable and mutable surfaces. Only the materials are cloned.
        Dictionary<int, Material> clones = new();
        foreach (KeyValuePair<int, Material> source in _source.Materials)
        {
            Material material = new(source.Value);
            _materials.Add(source.Key, material);
            // The copy's renderers still reference the template materials, so clones are also
            // indexed by template instance ID to swap them in below; a renderer using any other
            // material makes the lookup throw.
            clones.Add(source.Value.GetInstanceID(), material);
        }

        foreach (Renderer renderer in Root.GetComponentsInChildren<Renderer>(true))
            renderer.sharedMaterial = clones[renderer.sharedMaterial.GetInstanceID()];

        // Nodes with no skinned renderer below them get no entry, and SampleCurves then applies no
        // weights for their curves.
        _morphs = Nodes.Values
            .Where(n => n.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length > 0)
            .ToDictionary(n => n.name, n => n.GetComponentsInChildren<SkinnedMeshRenderer>(true).ToArray());
        // Vial liquids sit inside transparent glass. Drawing the liquid renderers just before
        // their glass keeps all transparency intact while making the glass the stable occluder.
        StabilizeVialLayers();
        Root.SetActive(true);
    }

    private void StabilizeVialLayers()
    {
        (string Glass, string Liquid)[] vials =
        {
            ("Mary_Jane_Bottle", "Mary_Jane_Pink_Liquid"),
            ("Seed vial glass", "Seed vial liquid"),
        };
        foreach ((string glass, string liquid) in vials)
        {
            // A model lacking either node of a pair is left untouched.
            if (!Nodes.TryGetValue(glass, out Transform g) || !Nodes.TryGetValue(liquid, out Transform l)) continue;
            Renderer glassRenderer = g.GetComponentInChildren<Renderer>(true);
            foreach (Renderer liquidRenderer in l.GetComponentsInChildren<Renderer>(true))
            {
                // Liquids join the sorting layer of the first renderer found under the glass node,
                // because sorting order only ranks renderers within one layer.
                liquidRenderer.sortingLayerID = glassRenderer.sortingLayerID;
                // One order below the glass, so a tie cannot place the glass back in front.
                liquidRenderer.sortingOrder = glassRenderer.sortingOrder - 1;
            }
        }
    }

    /// <summary>
    /// Passing the template's own curve array keeps the binding cache hit on every call;
    /// skipSubtree names a node whose whole subtree is left unanimated.
    /// </summary>
    internal void Sample(float seconds, string? skipSubtree = null)
    {
        SampleCurves(_source.Curves, seconds, skipSubtree);
        foreach (ColorCurve cc in _source.Colors)
        {
            // With Times {0, 1, 2} and seconds 1.5, BinarySearch returns ~2, giving index 2 and
            // previous 1; seconds 3 clamps to index 2, and seconds below 0 gives index 0 with
            // previous 0.
            int index = Array.BinarySearch(cc.Times, seconds);
            if (index < 0) index = ~index;
            index = Math.Clamp(index, 0, cc.Times.Length - 1);
            int previous = Math.Max(0, index - 1);
            // Linear mode at 1.5 lands halfway between Values[1] and Values[2]; InverseLerp
            // clamps, so past the last key the last value holds. Step mode holds Values[previous]
            // until the next key time, and an exact hit returns that key's value.
            Vector4 value = cc.Step && seconds < cc.Times[index]
                ? cc.Values[previous]
                : Vector4.Lerp(cc.Values[previous], cc.Values[index],
                    previous == index ? 0 : Mathf.InverseLerp(cc.Times[previous], cc.Times[index], seconds));
            // The curve's material index must still be in _materials; RetainPart removes the
            // entries it destroys.
            Material m = _materials[cc.Material];
            if (cc.Property == "baseColorFactor") Tint(m, new Color(value.x, value.y, value.z, value.w));
            else if (cc.Property == "emissiveFactor")
            {
                m.EnableKeyword("_EMISSION");
                // Emission alpha is dropped because emissiveFactor curves carry only RGB.
                m.SetColor("_EmissionColor", new Color(value.x, value.y, value.z));
            }
            else // Unity Standard smoothness is the inverse of glTF roughness
            {
                // Only roughnessFactor reaches this branch, as ReadColors rejects other
                // properties; roughness 0.3 becomes smoothness 0.7, written under both names so
                // whichever the shader reads receives it.
                m.SetFloat("_Smoothness", 1 - value.x);
                m.SetFloat("_Glossiness", 1 - value.x);
            }
        }
    }

    internal void SampleCurves(NodeCurveSamplers[] curves, float time, string? skip = null)
    {
        if (!_bindings.TryGetValue((curves, skip), out BoundCurve[]? bound))
        {
            // Bind each curve to its instantiated node by name, once per curve set and skipped subtree.
            List<BoundCurve> resolved = new();
            foreach (NodeCurveSamplers curve in curves)
            {
                // Curves whose node was never built, such as camera and light helpers, or was
                // pruned by RetainPart are left out of the binding.
                if (!Nodes.TryGetValue(curve.TargetNode.Name, out Transform target)) continue;
                // Nodes[skip] throws if skip names no node in this instance.
                if (skip != null && (target == Nodes[skip] || target.IsChildOf(Nodes[skip]))) continue;
                (SkinnedMeshRenderer Renderer, int Count)[] morphs = curve.HasMorphingCurves &&
                    _morphs.TryGetValue(curve.TargetNode.Name, out SkinnedMeshRenderer[]? renderers)
                    ? renderers.Select(r => (r, r.sharedMesh.blendShapeCount)).ToArray()
                    : Array.Empty<(SkinnedMeshRenderer, int)>();
                resolved.Add(new(target, new StationAnimationCurve(curve), morphs));
            }
            bound = resolved.ToArray();
            _bindings.Add((curves, skip), bound);
        }

        foreach (BoundCurve item in bound)
        {
            StationAnimationCurve curve = item.Curve;
            Transform target = item.Target;
            var transform = curve.GetLocalTransform(time);
            // Only animated channels are written; the others keep the transform's current value.
            if (curve.Translation != null) target.localPosition = V(transform.Translation);
            if (curve.Rotation != null) target.localRotation = Q(transform.Rotation);
            if (curve.Scale != null) target.localScale = S(transform.Scale);
            if (item.Morphs.Length > 0)
            {
                // Weights are sampled into the curve's buffer; shapes beyond its length are reset.
                curve.SampleWeights(time);
                foreach ((SkinnedMeshRenderer renderer, int count) in item.Morphs)
                    for (int i = 0; i < count; i++)
                        renderer.SetBlendShapeWeight(i, i < curve.Weights.Length ? curve.Weights[i] * 100f : 0f);
            }
        }
    }

    internal void TintNode(string name, Color color)
    {
        // A name with no node returns before caching, so later calls look it up again.
        if (!_tintMaterials.TryGetValue(name, out Material[]? materials))
        {
            if (!Nodes.TryGetValue(name, out Transform t)) return;
            materials = t.GetComponentsInChildren<Renderer>(true).ToArray()
                .Select(r => r.sharedMaterial).DistinctBy(m => m.GetInstanceID()).ToArray();
            _tintMaterials.Add(name, materials);
        }
        foreach (Material m in materials)
        {
            Color current = m.color;
            // Only RGB is compared and written, keeping the material's alpha; an unchanged colour
            // skips the property writes.
            if (current.r != color.r || current.g != color.g || current.b != color.b)
                Tint(m, new Color(color.r, color.g, color.b, current.a));
        }
    }

    internal void RetainPart(Transform part)
    {
        // The imported source hierarchy must not stay behind in the world. Keep the selected
        // part, its descendants, and the materials those renderers reference.
        HashSet<int> retained = part.GetComponentsInChildren<Renderer>(true).ToArray()
            .Select(r => r.sharedMaterial.GetInstanceID()).ToHashSet();
        // Iterates a snapshot so entries can be removed inside the loop; materials not used under
        // part are destroyed.
        foreach (var entry in _materials.ToArray())
        {
            if (retained.Contains(entry.Value.GetInstanceID())) continue;
            UnityEngine.Object.Destroy(entry.Value);
            _materials.Remove(entry.Key);
        }
        foreach (var n in Nodes.ToArray())
            if (n.Value != part && !n.Value.IsChildOf(part)) Nodes.Remove(n.Key);
        // Morph lookups and cached bindings point into the pruned hierarchy, so they are dropped;
        // with _morphs empty, later bindings drive no blend-shape weights.
        _morphs.Clear();
        _bindings.Clear();
        _tintMaterials.Clear();
        // Every direct child of Root is destroyed with its descendants, so part survives only if
        // it is no longer beneath Root; Root itself stays, inactive.
        foreach (Transform child in Root.GetComponentsInChildren<Transform>(true).ToArray()
                     .Where(t => t.parent == Root.transform))
            UnityEngine.Object.Destroy(child.gameObject);
        Root.SetActive(false);
    }

    /// <summary>
    /// Both colour property names are written so the value reaches whichever one the material's
    /// shader reads.
    /// </summary>
    internal static void Tint(Material material, Color color)
    {
        material.SetColor("_Color", color);
        material.SetColor("_BaseColor", color);
    }

    /// <summary>
    /// A model with no animations yields an empty array.
    /// </summary>
    internal static NodeCurveSamplers[] Curves(ModelRoot model)
    {
        // Only the first animation is used; every node with transform or morph curves is driven by it.
        return model.LogicalAnimations.Count == 0
            ? Array.Empty<NodeCurveSamplers>()
            : model.LogicalNodes.Select(n => n.GetCurveSamplers(model.LogicalAnimations[0]))
                .Where(c => c.HasTransformCurves || c.HasMorphingCurves).ToArray();
    }

    private static Template Load(string file)
    {
        // A failed load is never cached, so the next call for that file retries from disk.
        if (Templates.TryGetValue(file, out Template? template)) return template;

        string path = AssetPath(file);
        ModelRoot model = ModelRoot.Load(path);
        // Skinned models are rejected; instances animate only through node transforms and morph
        // weights.
        if (model.LogicalSkins.Count > 0) throw new System.IO.InvalidDataException("Unexpected skinned station asset.");
        GameObject root = new("ReGene_Imported_" + System.IO.Path.GetFileNameWithoutExtension(file));
        // Kept inactive under GeneticsItems.Root so the template itself never renders.
        root.SetActive(false);
        root.transform.SetParent(GeneticsItems.Root, false);
        List<UnityEngine.Object> resources = new();
        try
        {
            // Textures are shared across materials through this dictionary, and every built object
            // is recorded in resources so a failure can destroy it.
            Dictionary<(int, bool), Texture2D> textures = new();
            Dictionary<int, Material> materials = model.LogicalMaterials.ToDictionary(
                m => m.LogicalIndex,
                m => (Material)BuildMaterial.Invoke(null, new object[] { m, textures, resources })!);
            // Keyed by glTF mesh index and primitive index, so a mesh used by several nodes is
            // built once and shared.
            Dictionary<(int, int), Mesh> meshes = new();
            void Build(Node node, Transform parent)
            {
                // Camera and light helper nodes are not physical station components.
                if (node.Camera != null || node.PunctualLight != null) return;
                // Returning before recursion skips a helper node's children too; each part takes
                // its glTF node name, which is how Nodes and curve bindings find it.
                GameObject part = new(node.Name);
                part.transform.SetParent(parent, false);
                part.transform.localPosition = V(node.LocalTransform.Translation);
                part.transform.localRotation = Q(node.LocalTransform.Rotation);
                part.transform.localScale = S(node.LocalTransform.Scale);
                if (node.Mesh != null) for (int i = 0; i < node.Mesh.Primitives.Count; i++)
                {
                    MeshPrimitive p = node.Mesh.Primitives[i];
                    if (!meshes.TryGetValue((node.Mesh.LogicalIndex, i), out Mesh mesh))
                    {
                        mesh = (Mesh)BuildMesh.Invoke(null, new object[] { p, node.Mesh.Name })!;
                        meshes.Add((node.Mesh.LogicalIndex, i), mesh);
                        resources.Add(mesh);
                    }
                    // Each primitive gets its own child object, so a node with several primitives
                    // holds several renderers.
                    GameObject child = new("ReGeneMesh_" + node.LogicalIndex + "_" + i);
                    child.transform.SetParent(part.transform, false);
                    Renderer renderer;
                    if (mesh.blendShapeCount > 0)
                    {
                        SkinnedMeshRenderer skinned = child.AddComponent<SkinnedMeshRenderer>();
                        skinned.sharedMesh = mesh;
                        skinned.localBounds = mesh.bounds;
                        // Bounds start from the mesh and, with updateWhenOffscreen set, are
                        // recalculated as morph weights move the vertices.
                        skinned.updateWhenOffscreen = true;
                        for (int weight = 0; weight < mesh.blendShapeCount; weight++)
                            skinned.SetBlendShapeWeight(weight,
                                node.MorphWeights != null && weight < node.MorphWeights.Count
                                    ? node.MorphWeights[weight] * 100f : 0f);
                        renderer = skinned;
                    }
                    else { child.AddComponent<MeshFilter>().sharedMesh = mesh; renderer = child.AddComponent<MeshRenderer>(); }
                    renderer.sharedMaterial = materials[p.Material.LogicalIndex];
                }
                foreach (Node childNode in node.VisualChildren) Build(childNode, part.transform);
            }
            foreach (Node node in model.DefaultScene.VisualChildren) Build(node, root.transform);
            // Resources are marked DontDestroyOnLoad only after the whole build succeeds, and the
            // template is cached last so a partial build is never stored.
            template = new(root, materials, Curves(model), ReadColors(path, model)); foreach (UnityEngine.Object resource in resources) UnityEngine.Object.DontDestroyOnLoad(resource); Templates.Add(file, template);
            return template;
        }
        catch
        {
            // Any failure, including one from ReadColors, destroys the half-built hierarchy and
            // every mesh and material built so far before rethrowing.
            UnityEngine.Object.Destroy(root);
            foreach (UnityEngine.Object resource in resources) UnityEngine.Object.Destroy(resource);
            throw;
        }
    }

    // SharpGLTF does not expose KHR_animation_pointer material channels, so they are read from
    // the GLB JSON directly. This is only used for the station's timed material colours.
    private sealed record ColorCurve(int Material, string Property, float[] Times, Vector4[] Values, bool Step);

    /// <summary>
    /// Reopens the GLB to read its JSON chunk; pointer channels from every animation are collected,
    /// not only the first one that Curves uses.
    /// </summary>
    private static ColorCurve[] ReadColors(string path, ModelRoot model)
    {
        using System.IO.BinaryReader r = new(System.IO.File.OpenRead(path));
        // The first two header words must match the GLB magic and version 2; the third, the total
        // length, is skipped.
        if (r.ReadUInt32() != 0x46546C67 || r.ReadUInt32() != 2) throw new System.IO.InvalidDataException("Expected GLB 2.");
        _ = r.ReadUInt32();
        // checked makes a length above int.MaxValue throw instead of wrapping negative.
        int jsonLength = checked((int)r.ReadUInt32());
        if (r.ReadUInt32() != 0x4E4F534A) throw new System.IO.InvalidDataException("Missing GLB JSON.");
        using System.Text.Json.JsonDocument json = System.Text.Json.JsonDocument.Parse(r.ReadBytes(jsonLength));
        List<ColorCurve> result = new();
        if (!json.RootElement.TryGetProperty("animations", out System.Text.Json.JsonElement animations)) return result.ToArray();
        foreach (System.Text.Json.JsonElement animation in animations.EnumerateArray())
        foreach (System.Text.Json.JsonElement channel in animation.GetProperty("channels").EnumerateArray())
        {
            System.Text.Json.JsonElement target = channel.GetProperty("target");
            // Ordinary node channels are left to Curves.
            if (target.GetProperty("path").GetString() != "pointer") continue;
            // A pointer such as /materials/3/emissiveFactor splits into an empty first element,
            // "materials", "3" and the property, so index 2 holds the material index and the last
            // element the property.
            string[] pointer = target.GetProperty("extensions").GetProperty("KHR_animation_pointer")
                .GetProperty("pointer").GetString()!.Split('/');
            if (pointer.Length < 4 || pointer[1] != "materials") throw new System.IO.InvalidDataException("Unsupported station animation pointer.");
            System.Text.Json.JsonElement sampler = animation.GetProperty("samplers")[channel.GetProperty("sampler").GetInt32()];
            // glTF defaults to LINEAR when a sampler omits interpolation.
            string mode = sampler.TryGetProperty("interpolation", out System.Text.Json.JsonElement e) ? e.GetString()! : "LINEAR";
            if (mode is not ("LINEAR" or "STEP")) throw new System.IO.InvalidDataException("Unsupported station material interpolation.");
            float[] times = model.LogicalAccessors[sampler.GetProperty("input").GetInt32()].AsScalarArray().ToArray();
            var output = model.LogicalAccessors[sampler.GetProperty("output").GetInt32()];
            // Every property is widened to Vector4 so Sample treats all curves alike: emission
            // gets alpha 0 and roughness sits in x.
            Vector4[] values = pointer[^1] switch
            {
                "baseColorFactor" => output.AsVector4Array().Select(v => new Vector4(v.X, v.Y, v.Z, v.W)).ToArray(),
                "emissiveFactor" => output.AsVector3Array().Select(v => new Vector4(v.X, v.Y, v.Z, 0)).ToArray(),
                "roughnessFactor" => output.AsScalarArray().Select(v => new Vector4(v, 0, 0, 0)).ToArray(),
                _ => throw new System.IO.InvalidDataException("Unsupported station material property."),
            };
            // Sample's index arithmetic relies on at least one key and exactly one value per key.
            if (times.Length == 0 || times.Length != values.Length) throw new System.IO.InvalidDataException("Invalid station material curve.");
            // int.Parse throws if the index segment is not a number.
            result.Add(new(int.Parse(pointer[2]), pointer[^1], times, values, mode == "STEP"));
        }
        return result.ToArray();
    }
    /// <summary>
    /// glTF is right-handed and Unity left-handed: positions flip Z, rotations negate X and Y, and
    /// scale passes through unchanged.
    /// </summary>
    internal static Vector3 V(System.Numerics.Vector3 v) => new(v.X, v.Y, -v.Z);
    private static Vector3 S(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    private static Quaternion Q(System.Numerics.Quaternion q) => new(-q.X, -q.Y, q.Z, q.W);
    public void Dispose()
    {
        // Unity's overloaded null check skips an already destroyed root; template meshes, textures
        // and materials are left alone because other instances share them.
        if (Root != null) UnityEngine.Object.Destroy(Root);
        foreach (Material material in _materials.Values) UnityEngine.Object.Destroy(material);
        _materials.Clear();
        _bindings.Clear();
        _tintMaterials.Clear();
    }
    /// <summary>
    /// Build output shared by every instance of one file: the inactive root, materials keyed by
    /// glTF index, the first animation's node curves and the material colour curves.
    /// </summary>
    private sealed record Template(GameObject Root, Dictionary<int, Material> Materials,
        NodeCurveSamplers[] Curves, ColorCurve[] Colors);
    /// <summary>
    /// A curve resolved against this instance's transform, plus the skinned renderers and shape
    /// counts its weights drive.
    /// </summary>
    private sealed record BoundCurve(Transform Target, StationAnimationCurve Curve,
        (SkinnedMeshRenderer Renderer, int Count)[] Morphs);
}
