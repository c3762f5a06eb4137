/*
 * Imports a glTF refinery model into a Unity GameObject hierarchy and animates one copy per
 * station. Load builds the hierarchy, meshes and materials once per premium flag, along with curve
 * samplers for each animation clip, and caches the result in a static Template. Each RefineryModel
 * instantiates that template, indexes every transform by name and locates the fixed nodes it
 * drives. SetState is then called repeatedly: it poses the model from the clips, switches effect
 * nodes on or off and advances three drip clocks, whose impact times feed the fill and ripple
 * sampling. Dispose destroys only the instance; the cached template, meshes, materials and
 * textures stay shared.
 */
using SharpGLTF.Schema2;
using SharpGLTF.Transforms;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrateVo;
internal sealed class RefineryModel
{
    /// <summary>
    /// Clips maps each animation name to the curve samplers of every node that has transform curves
    /// in that clip; these samplers are shared by all instances of the same variant.
    /// </summary>
    private sealed record Template(GameObject Root, Dictionary<string, NodeCurveSamplers[]> Clips);
    /// <summary>
    /// Keyed by the premium flag, so each model file is imported at most once per process; entries
    /// are never removed.
    /// </summary>
    private static readonly Dictionary<bool, Template> Templates = [];
    internal readonly GameObject Root;
    internal readonly Transform PourTarget, ReagentTarget, Receiver;
    internal Vector3 ReceiverPoint => Dispenser.ReceiverPoint;
    private readonly Dictionary<string, Transform> _nodes;
    private readonly Dictionary<string, Transform> _liquidSources;
    private readonly Transform _outletLiquid;
    private RefineryInputTint? _inputTint, _outputTint;
    private readonly Dictionary<string, NodeCurveSamplers[]> _clips;
    private readonly Dictionary<NodeCurveSamplers, StationAnimationCurve> _samplers;
    private readonly Dictionary<NodeCurveSamplers, RefineryFlowCurve> _flowSamplers;
    private readonly HashSet<string> _processNodes;
    private readonly NodeCurveSamplers[] _rippleCurves, _dripTravel;
    private static readonly string[] DripClips = ["Drip_FirstToCenter", "Drip_ReagentToCenter", "Drip_ToReceiver"];
    /// <summary>
    /// Index order matches DripClips: 0 is the first flask, 1 the reagent beaker, 2 the receiver.
    /// The leading .25 and .26 are the same duration fractions SetState uses for the expected first
    /// impacts.
    /// </summary>
    private readonly RefineryDripClock[] _drips = [new(.25f, .88f, .8f), new(.26f, .88f, .9f), new(0, 1, .65f)];
    /// <summary>
    /// Together with _lastElapsed, this detects a start, a restart or a rewind, any of which resets
    /// the drip clocks.
    /// </summary>
    private bool _wasRunning;
    private float _lastElapsed;
    private bool _nameplateReady;
    private ReGeneAsset? _nameplate;
    internal readonly RefineryDispenser Dispenser;
    private readonly RefineryPipeSurface[] _pipes;
    internal Transform Node(string name) => _nodes[name];
    internal float DripImpactAge(int index) => _drips[index].ImpactAge;
    /// <summary>
    /// Returns false for an unknown suffix rather than throwing, and also when the source node is
    /// inactive or its Y scale fails HasLiquid.
    /// </summary>
    internal bool ContainsLiquid(string suffix) => _liquidSources.TryGetValue(suffix, out var t) && t.gameObject.activeInHierarchy && RefineryRules.HasLiquid(t.localScale.y);
    internal RefineryModel(Transform parent, bool premium = false)
    {
        var template = Load(premium);
        Root = Object.Instantiate(template.Root, parent, false);
        try
        {
            Root.transform.localPosition = RefineryPlacement.ModelOffset;
            // ToDictionary throws on a duplicate name, so every transform name in the model must
            // be unique, including inactive ones and the root itself.
            _nodes = Root.GetComponentsInChildren<Transform>(true).ToArray().ToDictionary(static t => t.name);
            // Single needs exactly one node ending in "_" plus the suffix; zero or several matches
            // throw, which the catch below cleans up and rethrows.
            _liquidSources = new[] { "Round_Flask_Contents", "Magenta_Beaker_Contents", "Conical_Flask_Contents" }.ToDictionary(static s => s, s => _nodes.Single(p => p.Key.EndsWith("_" + s, StringComparison.Ordinal)).Value);
            _outletLiquid = _nodes.Single(static p => p.Key.EndsWith("_Liquid_Core_Distillation_Arm_Segment_031", StringComparison.Ordinal)).Value;
            PourTarget = _nodes["Interaction_PourTarget"];
            ReagentTarget = _nodes["Interaction_MagentaPourTarget"];
            Receiver = _nodes["Output_Beaker_Assembly"];
            _clips = template.Clips;
            // Each distinct curve gets its own per-instance sampler, even when several clips share
            // it.
            _samplers = _clips.Values.SelectMany(static c => c).Distinct().ToDictionary(static c => c, static c => new StationAnimationCurve(c));
            // Where a flow curve exists, Sample uses it instead of the plain sampler; only
            // translation curves on nodes that AppliesTo accepts qualify.
            _flowSamplers = _samplers.Where(static p => p.Key.Translation != null && RefineryFlowCurve.AppliesTo(p.Key.TargetNode.Name)).ToDictionary(static p => p.Key, static p => new RefineryFlowCurve(p.Key, p.Value));
            // Order matters: index 0 is the conical-flask ripple and index 1 the receiver ripple,
            // as used by the ApplyRipple calls in SetState.
            _rippleCurves = new[] { "_Ripple_Conical", "_Ripple_Receiver" }.Select(suffix => _clips["Loop"].Single(c => c.TargetNode.Name.EndsWith(suffix, StringComparison.Ordinal))).ToArray();
            // Each drip clip must contain exactly one translation curve; ApplyRipple reads it as
            // the drip path, indexed like DripClips and _drips.
            _dripTravel = DripClips.Select(clip => _clips[clip].Single(c => c.Translation != null)).ToArray();
            // Effect-like nodes are switched by SetState only if one of these two clips animates
            // them.
            _processNodes = _clips["Startup"].Concat(_clips["Loop"]).Select(c => c.TargetNode.Name).ToHashSet();
            RenameNameplate();
            Dispenser = new RefineryDispenser(Root.transform, Receiver, _nodes);
            _pipes = RefineryPipeSurface.Create(Root.transform, _nodes.Values);
            // Poses the model idle and stopped before it is activated.
            SetState(false, false, false, 0, pouringMeth: false, pouringReagent: false, paused: false);
            Root.SetActive(true);
        }
        catch
        {
            // Fields not yet assigned when the failure happened are still null, hence the null
            // checks. Each step runs inside Release, so one failing disposal cannot skip the rest
            // before the original exception is rethrown.
            Release(() => Dispenser?.Dispose());
            Release(() => _nameplate?.Dispose());
            Release(() => _inputTint?.Dispose());
            Release(() => _outputTint?.Dispose());
            Release(() => { if (_pipes != null) foreach (var pipe in _pipes) pipe.Dispose(); });
            Release(() => Object.Destroy(Root));
            throw;
        }
        static void Release(Action action) { try { action(); } catch { } }
    }
    private void RenameNameplate()
    {
        // The flag is set before TryCreate, so creation is attempted at most once even if it
        // yields no nameplate.
        if (_nameplateReady) return;
        var nameplate = _nodes["Engraved_Chemical_Refinery_Nameplate"];
        foreach (var renderer in nameplate.GetComponentsInChildren<MeshRenderer>(true))
            if (renderer.sharedMaterial?.name.Contains("Charcoal_Rubber") == true) renderer.enabled = false;
        _nameplateReady = true;
        StationNameplate.TryCreate(nameplate, "Heisenberg-O-Nator", new(0, 0, -.006f), out _nameplate);
    }
    /// <summary>
    /// A tint is created only when the first non-null color arrives; until then null does nothing,
    /// and after that null is passed on to Set.
    /// </summary>
    internal void SetInputColor(Color? color) { if (_inputTint == null && color.HasValue) _inputTint = new(Root, false); _inputTint?.Set(color); }
    internal void SetOutputColor(Color? color) { if (_outputTint == null && color.HasValue) _outputTint = new(Root, true); _outputTint?.Set(color); }
    /// <summary>
    /// The order of steps matters. Idle is sampled first so that later clips override it. Node
    /// visibility is set before the drips run, and the drip clips then show or hide their own
    /// nodes. Center and receiver fill are sampled again after the drips so they use the newest
    /// impact times. Ripples come last.
    /// </summary>
    internal void SetState(bool beaker, bool running, bool output, float elapsed, float meth = 0, float reagent = 0, bool pouringMeth = false, bool pouringReagent = false, bool paused = false, float duration = RefineryRules.Duration)
    {
        RenameNameplate();
        // On a reset, a clock that is already past its expected first impact is seeded with that
        // time so fills continue. For example, with duration 10 the first drip lands at 2.75;
        // resuming at elapsed 5 seeds 2.75, while elapsed 1 seeds NaN.
        if (!running || !_wasRunning || elapsed < _lastElapsed)
        {
            var first = new[] { .25f * duration + .25f, .26f * duration + .25f, RefineryRules.FirstOutputImpact(duration) };
            for (var i = 0; i < _drips.Length; i++) _drips[i].Reset(running && elapsed > first[i] ? first[i] : float.NaN);
        }
        _wasRunning = running; _lastElapsed = elapsed;
        var visible = RefineryRules.ProcessVisuals(running, elapsed, duration);
        // Once output exists, both center and receiver are treated as full.
        var centerTime = output ? 1 : CenterSampleTime();
        var receiverFill = output ? 1 : RefineryRules.FillAfterImpact(elapsed, duration, _drips[2].FirstImpactElapsed);
        // Uses the earlier impact of the first and reagent drips; it is +Infinity while neither
        // has landed.
        float CenterSampleTime()
        {
            var first = _drips[0].HasImpacted ? _drips[0].FirstImpactElapsed : float.PositiveInfinity;
            var reagent = _drips[1].HasImpacted ? _drips[1].FirstImpactElapsed : float.PositiveInfinity;
            return RefineryRules.CenterSampleTime(elapsed, duration, Math.Min(first, reagent));
        }
        // Sets only the channels a curve animates. Z is mirrored for positions, and X and Y are
        // negated for rotations, to move from glTF's right-handed axes to Unity's. For
        // ReceiverFill, each node's time comes from FillSampleTime using the captured centerTime
        // and receiverFill, which are updated later in this method.
        void Sample(string clip, float time, Func<string, bool>? filter = null)
        {
            foreach (var curve in _clips[clip])
            {
                if (filter != null && !filter(curve.TargetNode.Name)) continue;
                var target = _nodes[curve.TargetNode.Name];
                var actual = clip == "ReceiverFill" ? RefineryRules.FillSampleTime(curve.TargetNode.Name, time, centerTime, receiverFill) : time;
                var value = _flowSamplers.TryGetValue(curve, out var flow) ? flow.GetLocalTransform(actual) : _samplers[curve].GetLocalTransform(actual);
                if (curve.Scale != null) target.localScale = new(value.Scale.X, value.Scale.Y, value.Scale.Z);
                if (curve.Translation != null) target.localPosition = V(value.Translation);
                if (curve.Rotation != null) { var q = value.Rotation; target.localRotation = new(-q.X, -q.Y, q.Z, q.W); }
            }
        }
        // Resets the pose every call, so nodes a later clip does not touch fall back to idle.
        Sample("Idle", 0);
        if (running)
        {
            if (visible)
            {
                // Startup covers the first 70% of the run and Loop the rest; with duration 10 the
                // switch is at elapsed 7.
                if (elapsed < .7f * duration) Sample("Startup", RefineryRules.StartupTime(elapsed, duration));
                else Sample("Loop", RefineryRules.LoopTime(elapsed, duration));
            }
            Sample("ReceiverFill", RefineryRules.BatchProgress(elapsed, duration));
            if (RefineryRules.CoilActive(elapsed, duration)) Sample("CoilFlow", RefineryRules.CoilTime(elapsed, duration));
        }
        else if (output) Sample("ReceiverFill", 1);
        else
        {
            // Maps pour progress, clamped to 0..1, onto clip time 0..2.
            if (meth > 0) Sample("PourMeth", Math.Clamp(meth, 0, 1) * 2);
            if (reagent > 0) Sample("PourReagent", Math.Clamp(reagent, 0, 1) * 2);
        }
        Dispenser.ShowReceiver(beaker, output);
        // The first matching branch wins. Legacy and flow-curve nodes are always hidden, and nodes
        // that match no branch keep their current state.
        foreach (var child in _nodes)
        {
            if (RefineryRules.LegacyDrop(child.Key) || RefineryFlowCurve.AppliesTo(child.Key)) child.Value.gameObject.SetActive(false);
            else if (child.Key.Contains("_PourMeth_")) child.Value.gameObject.SetActive(pouringMeth && !paused);
            else if (child.Key.Contains("_PourReagent_")) child.Value.gameObject.SetActive(pouringReagent && !paused);
            else if (child.Key.Contains("_Liquid_Core_", StringComparison.Ordinal)) child.Value.gameObject.SetActive(visible);
            else if (RefineryRules.ThermalSource(child.Key) is { } sourceSuffix) child.Value.gameObject.SetActive(visible && !paused && ContainsLiquid(sourceSuffix));
            else if (_processNodes.Contains(child.Key) && (child.Key.Contains("Flame", StringComparison.OrdinalIgnoreCase) || child.Key.Contains("Heat_Puff", StringComparison.OrdinalIgnoreCase) || child.Key.Contains("Active_Heat_Indicator") || child.Key.Contains("Vapor") || child.Key.Contains("Evaporation") || child.Key.Contains("Flow") || child.Key.Contains("Drip") || child.Key.Contains("Ripple"))) child.Value.gameObject.SetActive(visible && !paused);
        }
        // Runs after the general loop, so it overrides it: CoilFlow nodes show only when they are
        // not flow-curve nodes, the process is visible and not paused, and the coil is active.
        foreach (var curve in _clips["CoilFlow"]) _nodes[curve.TargetNode.Name].gameObject.SetActive(!RefineryFlowCurve.AppliesTo(curve.TargetNode.Name) & visible && !paused && RefineryRules.CoilActive(elapsed, duration));
        // A negative clock time means no drip is in flight; the clip is then posed at .25 and its
        // nodes are hidden.
        void Drip(int i, bool sourceAvailable)
        {
            var time = _drips[i].Sample(elapsed, Time.unscaledTime, running && !paused, duration, sourceAvailable);
            Sample(DripClips[i], time >= 0 ? time : .25f);
            foreach (var curve in _clips[DripClips[i]]) _nodes[curve.TargetNode.Name].gameObject.SetActive(time >= 0);
        }
        // Drips 0 and 1 must run before the center fill is sampled again, and before drip 2, whose
        // availability depends on their impacts.
        Drip(0, ContainsLiquid("Round_Flask_Contents"));
        Drip(1, ContainsLiquid("Magenta_Beaker_Contents"));
        if (running) { centerTime = CenterSampleTime(); Sample("ReceiverFill", RefineryRules.BatchProgress(elapsed, duration), RefineryRules.CenterFillNode); }
        Drip(2, ReceiverSourceAvailable(beaker));
        if (running) { receiverFill = RefineryRules.FillAfterImpact(elapsed, duration, _drips[2].FirstImpactElapsed); Sample("ReceiverFill", RefineryRules.BatchProgress(elapsed, duration), RefineryRules.ReceiverFillNode); }
        // Picks the reagent drip when it landed more recently than the first drip, or when the
        // first has not landed. For example, ages 1.2 and 0.3 give 1.
        var ripple = _drips[1].ImpactAge >= 0 && (_drips[0].ImpactAge < 0 || _drips[1].ImpactAge < _drips[0].ImpactAge) ? 1 : 0;
        // The center ripple stops once the center is full (centerTime reaches 1).
        ApplyRipple(_rippleCurves[0], ripple, running && !paused && _drips[ripple].HasImpacted && centerTime < 1);
        ApplyRipple(_rippleCurves[1], 2, running && !paused && beaker && _drips[2].HasImpacted);
        foreach (var pipe in _pipes) pipe.Update();
    }
    /// <summary>
    /// Hidden while RippleSampleTime returns a negative age. Otherwise the ripple is animated at
    /// that age, then moved horizontally under the drip's path point at time .25 in world space,
    /// keeping its own height.
    /// </summary>
    private void ApplyRipple(NodeCurveSamplers curve, int drip, bool active)
    {
        var age = RefineryRules.RippleSampleTime(_drips[drip].ImpactAge, active);
        var node = _nodes[curve.TargetNode.Name];
        var visible = age >= 0;
        node.gameObject.SetActive(visible);
        if (!visible) return;
        Apply(node, _samplers[curve].GetLocalTransform(age));
        var travel = _dripTravel[drip];
        var point = _nodes[travel.TargetNode.Name].parent.TransformPoint(V(_samplers[travel].GetLocalTransform(.25f).Translation));
        node.position = new(point.x, node.position.y, point.z);
    }
    /// <summary>
    /// The receiver is fed only when RefineryRules accepts the drip impacts, the conical flask's
    /// liquid, and an active outlet liquid whose Y scale reaches the outlet.
    /// </summary>
    internal bool ReceiverSourceAvailable(bool beaker) => RefineryRules.ReceiverReady(beaker, _drips[0].HasImpacted, _drips[1].HasImpacted, ContainsLiquid("Conical_Flask_Contents"), _outletLiquid.gameObject.activeInHierarchy && RefineryRules.OutletReached(_outletLiquid.localScale.y));
    /// <summary>
    /// Destroys only this instance; the cached template and its shared meshes, materials and
    /// textures remain.
    /// </summary>
    internal void Dispose()
    {
        Dispenser.Dispose();
        _nameplate?.Dispose();
        _inputTint?.Dispose();
        _outputTint?.Dispose();
        foreach (var pipe in _pipes) pipe.Dispose();
        if (Root != null) Object.Destroy(Root);
    }
    /// <summary>
    /// The file is read from a Strain-o-nator/Models folder next to the assembly. Clip names and
    /// durations must match ClipDurations within .01, and the model must have no skins; otherwise
    /// InvalidDataException is thrown before anything is built.
    /// </summary>
    private static Template Load(bool premium)
    {
        if (Templates.TryGetValue(premium, out var cached)) return cached;
        var name = premium ? "ChemicalRefinery_Premium_GreenToBlue.glb" : "ChemicalRefinery_BelowPremium_BeigeToGreen.glb";
        var folder = Path.Combine(Path.GetDirectoryName(typeof(RefineryModel).Assembly.Location)!, "Strain-o-nator", "Models");
        var model = ModelRoot.Load(Path.Combine(folder, name));
        var expected = RefineryRules.ClipDurations;
        if (model.LogicalAnimations.Count != expected.Count || model.LogicalAnimations.Any(a => !expected.TryGetValue(a.Name, out var duration) || Math.Abs(a.Duration - duration) > .01f) || model.LogicalSkins.Count != 0) throw new InvalidDataException("Unexpected Heisenberg-O-Nator animation contract.");
        var root = new GameObject("Refinery_Imported");
        root.transform.SetParent(GeneticsItems.Root, false);
        var textures = new Dictionary<int, Texture2D>();
        var meshes = new Dictionary<(int, int), UnityEngine.Mesh>();
        // Every material is built up front; the texture dictionary lets materials that use the
        // same image share one Texture2D.
        var materials = model.LogicalMaterials.ToDictionary(static m => m.LogicalIndex, m => BuildMaterial(m, textures));
        try
        {
            void Build(Node node, Transform parent)
            {
                var created = new GameObject(node.Name); created.transform.SetParent(parent, false); Apply(created.transform, node.LocalTransform);
                if (node.Mesh != null) for (var j = 0; j < node.Mesh.Primitives.Count; j++)
                {
                    var primitive = node.Mesh.Primitives[j]; var key = (node.Mesh.LogicalIndex, j);
                    if (!meshes.TryGetValue(key, out var mesh))
                    {
                        // 32-bit indices allow meshes with more than 65535 vertices.
                        mesh = new UnityEngine.Mesh { name = node.Mesh.Name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                        // Mirroring Z flips triangle winding, so the indices are reordered A, C, B
                        // to keep faces pointing outward, and V is flipped because glTF and Unity
                        // put the texture origin on opposite edges.
                        mesh.vertices = primitive.GetVertexAccessor("POSITION").AsVector3Array().Select(V).ToArray();
                        var accessor = primitive.GetVertexAccessor("NORMAL"); if (accessor != null) mesh.normals = accessor.AsVector3Array().Select(V).ToArray();
                        var uv = primitive.GetVertexAccessor("TEXCOORD_0"); if (uv != null) mesh.uv = uv.AsVector2Array().Select(v => new Vector2(v.X, 1 - v.Y)).ToArray();
                        mesh.triangles = primitive.GetTriangleIndices().SelectMany(t => new[] { t.A, t.C, t.B }).ToArray();
                        // Normals are recalculated only when the file has none; bounds are always
                        // recalculated.
                        if (accessor == null) mesh.RecalculateNormals(); mesh.RecalculateBounds();
                        // Meshes are cached by mesh and primitive index, so nodes that reuse a
                        // glTF mesh share one Unity mesh.
                        Object.DontDestroyOnLoad(mesh); meshes.Add(key, mesh);
                    }
                    var part = new GameObject("Mesh_" + node.LogicalIndex + "_" + j); part.transform.SetParent(created.transform, false);
                    part.AddComponent<MeshFilter>().sharedMesh = mesh; part.AddComponent<MeshRenderer>().sharedMaterial = materials[primitive.Material.LogicalIndex];
                }
                foreach (var child in node.VisualChildren) Build(child, created.transform);
            }
            foreach (var node in model.DefaultScene.VisualChildren) Build(node, root.transform);
            // For one animation, collects the samplers of every logical node that has transform
            // curves in it.
            NodeCurveSamplers[] Curves(SharpGLTF.Schema2.Animation a) => model.LogicalNodes.Select(n => n.GetCurveSamplers(a)).Where(c => c.HasTransformCurves).ToArray();
            var template = new Template(root, model.LogicalAnimations.ToDictionary(static a => a.Name, Curves));
            // The template is cached only after a full build, so a failed load leaves no entry and
            // the next call retries.
            Templates.Add(premium, template);
            return template;
        }
        catch { Object.Destroy(root); throw; }
    }
    private static Vector3 V(System.Numerics.Vector3 v) => new(v.X, v.Y, -v.Z);
    /// <summary>
    /// Unlike Sample, sets position, rotation and scale together.
    /// </summary>
    private static void Apply(Transform target, AffineTransform value)
    {
        target.localPosition = V(value.Translation);
        var q = value.Rotation; target.localRotation = new(-q.X, -q.Y, q.Z, q.W);
        var s = value.Scale; target.localScale = new(s.X, s.Y, s.Z);
    }
    /// <summary>
    /// Sets both URP and built-in property names (_BaseColor/_Color, _BaseMap/_MainTex,
    /// _Smoothness/_Glossiness), so either shader picks the values up.
    /// </summary>
    private static UnityEngine.Material BuildMaterial(SharpGLTF.Schema2.Material source, Dictionary<int, Texture2D> textures)
    {
        var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
        if (shader == null) throw new InvalidOperationException("No supported shader for the refinery.");
        var material = new UnityEngine.Material(shader) { name = "Refinery_" + source.Name };
        var colorChannel = source.FindChannel("BaseColor");
        var multiplier = colorChannel?.Color ?? System.Numerics.Vector4.One;
        var color = new Color(multiplier.X, multiplier.Y, multiplier.Z, multiplier.W);
        var outputLiquid = source.Name == "ChemicalRefinery_Liquid_Blue_Output";
        var outputHighlight = source.Name == "ChemicalRefinery_Blue_Output_Highlight";
        // The two output materials ignore the file's color and use LiquidColor(4); the highlight
        // is made 65% opaque.
        if (outputLiquid || outputHighlight)
        {
            color = (Color)HeavenlyMethVisuals.LiquidColor(4);
            if (outputHighlight) color.a = .65f;
        }
        material.SetColor("_Color", color); material.SetColor("_BaseColor", color);
        var image = colorChannel?.Texture?.PrimaryImage;
        if (image != null)
        {
            if (!textures.TryGetValue(image.LogicalIndex, out var texture))
            {
                // The 2x2 size is a placeholder, because LoadImage resizes the texture to the
                // decoded image; a decode failure throws.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                var bytes = image.Content.Content;
                if (!ImageConversion.LoadImage(texture, bytes.ToArray())) throw new InvalidDataException("Refinery texture could not be decoded.");
                Object.DontDestroyOnLoad(texture);
                textures.Add(image.LogicalIndex, texture);
            }
            material.SetTexture("_BaseMap", texture); material.SetTexture("_MainTex", texture);
        }
        var metallic = source.FindChannel("MetallicRoughness");
        material.SetFloat("_Metallic", metallic?.GetFactor("MetallicFactor") ?? 0);
        // Smoothness is one minus roughness, so the default roughness of .5 gives .5.
        var smoothness = 1 - (metallic?.GetFactor("RoughnessFactor") ?? .5f);
        material.SetFloat("_Smoothness", smoothness); material.SetFloat("_Glossiness", smoothness);
        // A cull value of 0 disables culling for double-sided materials; 2 culls back faces.
        material.SetFloat("_Cull", source.DoubleSided ? 0 : 2);
        // Blend factors 5 and 10 are SrcAlpha and OneMinusSrcAlpha, and queue 3000 is Unity's
        // transparent queue. The output materials always take this path.
        if (source.Alpha == AlphaMode.BLEND || outputLiquid || outputHighlight)
        {
            material.SetOverrideTag("RenderType", "Transparent"); material.SetFloat("_Surface", 1); material.SetFloat("_Mode", 2);
            material.SetInt("_SrcBlend", 5); material.SetInt("_DstBlend", 10); material.SetInt("_ZWrite", 0);
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); material.EnableKeyword("_ALPHABLEND_ON"); material.renderQueue = 3000;
        }
        var emission = source.FindChannel("Emissive")?.Color ?? System.Numerics.Vector4.Zero;
        // The highlight glows at 18% of its base color.
        if (outputHighlight) emission = new(color.r * .18f, color.g * .18f, color.b * .18f, 1);
        // Emission is enabled only when the summed RGB is above zero.
        if (emission.X + emission.Y + emission.Z > 0) { material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", new(emission.X, emission.Y, emission.Z)); }
        Object.DontDestroyOnLoad(material);
        return material;
    }
}
