/*
 * Builds the station's visual from the demonstration glTF asset parented under a given transform.
 * Each frame, Render poses the whole model at a demo time taken from MethMixerPresentation and
 * then shows, hides and tints individual nodes. While idle, two MethMixerIdleBay instances drive
 * door and insert clips, which are loaded once into a static cache. The input flask, the pour
 * cylinder, the mixer ingredient and the status text are created lazily on first need. Dispose
 * releases the owned assets and lights, and any later Render does nothing.
 */
using System.IO;
using System.Linq;
using MelonLoader;
using S1 = Il2CppScheduleOne;
using SharpGLTF.Schema2;
using Il2CppTMPro;
using UnityEngine;
using PrimitiveType = UnityEngine.PrimitiveType;

namespace BrateVo;

internal sealed class MethMixerModel : IDisposable
{
    internal const string MainFile = "Pseudo-Processor/Pseudo-Processor.glb";
    internal const string DemoFile = "Pseudo-Processor/Pseudo-Processor-Demonstration.glb";
    internal const string FlaskFile = "Pseudo-Processor/Items/Output-Flask-Filled.glb";
    internal static readonly Color Red = new(0.67f, 0.012f, 0.033f);
    internal readonly ReGeneAsset Asset;
    internal GameObject Root => Asset.Root;
    internal Transform Node(string name) => Asset.Nodes[name];
    internal bool VialsSettled(bool basePresent, bool glucosPresent)
        => _base.Settled(basePresent) && _glucos.Settled(glucosPresent);
    internal bool LoadingIngredient => _ingredients.Loading;
    internal bool ProcessorClosed => _ingredients.Hatch == 0f && !_ingredients.Loading;
    /// <summary>
    /// Shared by all instances and keyed by names such as "Base-Open". Each clip file is read at
    /// most once per process.
    /// </summary>
    static readonly Dictionary<string, NodeCurveSamplers[]> Clips = new();
    /// <summary>
    /// Root-local rest position of the reinserted flask; the pour animation lerps away from this
    /// point.
    /// </summary>
    static readonly Vector3 FlaskStage = new(-0.205f, 0.814f, -0.300f);
    readonly Renderer _baseLiquid;
    readonly Color _baseLiquidColor;
    readonly Transform _basePowder;
    readonly Vector3 _basePowderScale;
    readonly MethMixerIdleBay _base = new();
    readonly MethMixerIdleBay _glucos = new();
    /// <summary>
    /// Gathered by name prefix. When no sequence is running, these nodes are shrunk to near zero
    /// rather than disabled.
    /// </summary>
    readonly Transform[] _glucosUpflow;
    ReGeneAsset _inputFlask;
    ReGeneAsset _nameplate;
    GameObject _pour;
    GameObject _mixer;
    string _mixerId;
    readonly ProcessorIngredientPreview _ingredients;
    readonly FoodProcessorModel _processor;
    readonly StationBayLight _baseLight;
    readonly StationBayLight _glucosLight;
    readonly StationBayLight _outputLight;
    TextMeshPro _statusText;
    /// <summary>
    /// Whether the previous Render was active, so the first idle frame after a cycle can snap the
    /// bays.
    /// </summary>
    bool _wasCycle;
    /// <summary>
    /// Lets a second Render in the same frame advance time by zero instead of twice.
    /// </summary>
    int _lastFrame = -1;
    bool _disposed;
    bool _nameplateReady;
    /// <summary>
    /// Latched flask flag, kept while the base bay animates out after its item is gone.
    /// </summary>
    bool _baseIsFlask;

    internal MethMixerModel(Transform parent)
    {
        Asset = new ReGeneAsset(DemoFile, parent);
        _glucosUpflow = Asset.Nodes.Where(
            n => n.Key.StartsWith("PP_Glucos_Upflow_", StringComparison.Ordinal))
            .Select(n => n.Value).ToArray();
        // If any setup step throws, the loaded asset is disposed and the exception is rethrown.
        try
        {
            Root.name = "MethMixer_Model";
            Root.transform.localPosition = MethMixerRegistration.VisualOffset;
            Root.transform.localRotation = MethMixerRegistration.Rotation;
            StationTableHeight.FitLegs(Root, 0f);
            _baseLiquid = Node("Base_Vial_Liquid").GetComponentInChildren<Renderer>(true);
            _baseLiquidColor = _baseLiquid.sharedMaterial.color;
            _basePowder = CreateBasePowder();
            _basePowderScale = _basePowder.localScale;
            _processor = new FoodProcessorModel(Asset);
            _ingredients = new ProcessorIngredientPreview(Root.transform, _processor.Mouth);
            _baseLight = new StationBayLight(Root.transform,
                new Vector3(-0.205f, 1.100f, -0.035f), new Vector3(0.15f, 0.32f, 0.18f));
            _glucosLight = new StationBayLight(Root.transform,
                new Vector3(0.205f, 1.100f, -0.035f), new Vector3(0.15f, 0.32f, 0.18f));
            _outputLight = new StationBayLight(Root.transform,
                new Vector3(-0.662f, 1.020f, -0.045f), new Vector3(0.17f, 0.25f, 0.18f));
            foreach (var prefix in new[] { "Base", "Glucos" })
                foreach (var suffix in new[] { "Open", "Close", "Insert", "Remove" })
                    LoadClip(prefix + "-" + suffix);
            // Inactive, incomplete input makes DemoTime return 2, so the model starts in its idle
            // pose with both bays empty.
            Render(0, MethMixerPresentation.DemoDuration,
                false, false, false, false, false, null, Red);
            RenameNameplate();
        }
        catch
        {
            Asset.Dispose();
            throw;
        }
    }

    static void LoadClip(string name)
    {
        // A clip file must hold exactly one animation; otherwise the exception reaches the
        // constructor and aborts it.
        if (Clips.ContainsKey(name)) return;
        var root = ModelRoot.Load(ReGeneAsset.AssetPath(
            "Pseudo-Processor/Animations/" + name + ".glb"));
        if (root.LogicalAnimations.Count != 1)
            throw new InvalidDataException(
                "Invalid Crank-O-Nator interaction clip: " + name);
        Clips.Add(name, ReGeneAsset.Curves(root));
    }

    internal void Render(double elapsed, double duration, bool active, bool complete,
        bool basePresent, bool glucosPresent, bool packagePresent, string mixerItemId,
        Color outputColor, bool baseIsFlask = false)
    {
        if (_disposed) return;

        // The flask flag is updated only while a cycle runs or a base is present. Otherwise the
        // last value is reused, so a removed flask keeps rendering as a flask until its bay
        // closes.
        if (active || basePresent)
            _baseIsFlask = baseIsFlask;
        baseIsFlask = _baseIsFlask;

        var time = MethMixerPresentation.DemoTime(
            elapsed, duration, active, complete);
        var sequencePresent = active || complete;
        // A negative frame delta is clamped to zero, and a repeated call within one frame adds no
        // time.
        var delta = _lastFrame == Time.frameCount
            ? 0f
            : Math.Max(0f, Time.deltaTime);
        _lastFrame = Time.frameCount;
        // The whole model is posed at the demo time first; every node change below overrides that
        // pose.
        Asset.Sample(time);

        if (!active)
        {
            // On leaving a cycle, both bays snap to the current presence with doors closed instead
            // of animating an insert.
            if (_wasCycle)
            {
                _base.Reset(basePresent);
                _glucos.Reset(glucosPresent);
            }
            _base.Advance(basePresent, delta);
            _glucos.Advance(glucosPresent, delta);
            // Run after Asset.Sample so the bay interaction clips override the demo pose of the
            // bay nodes.
            SampleBay("Base", _base);
            SampleBay("Glucos", _glucos);
            // While idle, the elevators are pinned at their park slots whatever the demo time put
            // there.
            Node("PP_Base_Elevator").localPosition =
                Node("Slot_Base_Park").localPosition;
            Node("PP_Glucos_Elevator").localPosition =
                Node("Slot_Glucos_Park").localPosition;
            Node("Base_Vial_Liquid").gameObject.SetActive(false);
            Node("Base_Pseudo_Solids").localScale = Vector3.one;
            Node("Glucos_Vial_Liquid").localScale = Vector3.one;
        }
        else
        {
            Node("Base_Vial_Liquid").gameObject.SetActive(true);
        }
        _wasCycle = active;
        // && binds tighter than ||, so the vial shows during any cycle, or else when its bay is
        // visible and it is not a flask.
        Node("Base_Vial_Item").gameObject.SetActive(active ||
            _base.Visible && !baseIsFlask);
        Node("Glucos_Vial_Item").gameObject.SetActive(
            active || _glucos.Visible);
        RenderBasePowder(active, baseIsFlask);
        Node("Empty_Pseudo_Package").gameObject.SetActive(false);
        // Demo time windows: mixer liquid from 2 to 6 s, output stream from 16 to 21 s, and output
        // flask liquid after 16 s or once complete (time 24).
        Node("PP_Mixer_Liquid").gameObject.SetActive(
            active && time is >= 2f and < 6f);
        Node("PP_Output_Stream").gameObject.SetActive(
            active && time is > 16f and < 21f);
        Node("Output_Flask_Liquid").gameObject.SetActive(
            complete || (active && time > 16f));
        if (complete || (active && time > 16f))
            Node("Output_Flask_Liquid").localScale = Vector3.one;

        // The base liquid's own colour is shifted by the gap between outputColor and Red, scaled
        // by RedFraction. Example: at time 13, red is 0.5, so each channel moves half that gap.
        // When outputColor equals Red, the colour does not change.
        var sourceColor = _baseLiquidColor;
        var red = MethMixerPresentation.RedFraction(time);
        var blended = new Color(
            Mathf.Clamp01(sourceColor.r + (outputColor.r - Red.r) * red),
            Mathf.Clamp01(sourceColor.g + (outputColor.g - Red.g) * red),
            Mathf.Clamp01(sourceColor.b + (outputColor.b - Red.b) * red),
            sourceColor.a);
        Asset.TintNode("Base_Vial_Liquid", baseIsFlask ? outputColor : blended);
        Asset.TintNode("Output_Flask_Liquid", outputColor);
        Asset.TintNode("PP_Output_Stream", outputColor);
        Asset.TintNode("PP_Mixer_Liquid", outputColor);
        RenderFlask(baseIsFlask, active, time, outputColor);
        RenderMixer(mixerItemId, active, time);
        // The preview renders first because the processor reads its Hatch value.
        _ingredients.Render(delta, true);
        _processor.Render(_ingredients.Hatch, time,
            active && time is >= 2f and < 6f, outputColor);
        _baseLight.Show(Node("Base_Vial_Item"), active || _base.Visible && !baseIsFlask);
        _glucosLight.Show(Node("Glucos_Vial_Item"), active || _glucos.Visible);
        _outputLight.Show(Node("Output_Flask_Item"),
            complete || (active && time > 16f));
        if (!sequencePresent)
            foreach (var upflow in _glucosUpflow)
                upflow.localScale = Vector3.one * 0.0001f;
    }

    Transform CreateBasePowder()
    {
        // Applies the vial visuals and returns the one child named "Pseudo_WhitePowder"; Single
        // throws if there is none or more than one.
        var item = Node("Base_Vial_Item").gameObject;
        PseudoVialVisuals.Apply(item);
        var parts = item.GetComponentsInChildren<Transform>(true).ToArray();
        return parts.Single(t => t.name == "Pseudo_WhitePowder");
    }

    void RenderBasePowder(bool active, bool baseIsFlask)
    {
        var hidden = Node("Base_Pseudo_Solids");
        hidden.gameObject.SetActive(false);
        // During a cycle, the powder height follows the clamped y scale the demo sampled onto the
        // hidden solids node; while idle it stays full.
        var fill = active ? Mathf.Clamp01(hidden.localScale.y) : 1f;
        _basePowder.localScale = new Vector3(_basePowderScale.x,
            _basePowderScale.y * fill, _basePowderScale.z);
        _basePowder.gameObject.SetActive(!baseIsFlask && fill > 0.0001f);
        Node("PP_Base_Stirrer").gameObject.SetActive(active);
    }

    void SampleBay(string name, MethMixerIdleBay bay)
    {
        // Door progress maps onto the first 0.5 s of the Open clip, or onto the Close clip through
        // 1 − Door. Inserted maps onto 0–1.5 s of the Insert or Remove clip. These spans match the
        // bay's durations. Example: a closing Door of 0.6 samples Close at 0.2 s.
        Asset.SampleCurves(Clips[name + (bay.Opening ? "-Open" : "-Close")],
            (bay.Opening ? bay.Door : 1f - bay.Door) * 0.5f);
        Asset.SampleCurves(Clips[name + (bay.Removing ? "-Remove" : "-Insert")],
            (bay.Removing ? 1f - bay.Inserted : bay.Inserted) * 1.5f);
    }

    void RenameNameplate(TMP_FontAsset font = null)
    {
        // Runs once: hides the baked nameplate and creates the runtime one under
        // "Runtime_Nameplate".
        if (_nameplateReady) return;
        var fixtureText = Node("PP_Nameplate");
        fixtureText.gameObject.SetActive(false);
        _nameplateReady = true;
        StationNameplate.TryCreate(Node("Runtime_Nameplate"),
            "Crank-O-Nator", new Vector3(0f, 0f, 0.008f), out _nameplate);
    }

    internal void SetStatus(TMP_FontAsset font, string status)
    {
        RenameNameplate(font);
        // The status text is created on the first SetStatus call, replacing the hidden display
        // legend.
        if (_statusText == null)
        {
            var legend = Node("PP_Display_Legend");
            legend.gameObject.SetActive(false);
            var surface = new GameObject("MethMixer_Status");
            surface.transform.SetParent(Node("Runtime_Status_Display"), false);
            surface.layer = Root.layer;
            _statusText = surface.AddComponent<TextMeshPro>();
            _statusText.font = font;
            _statusText.color = new Color(0.48f, 1f, 0.55f, 1f);
            _statusText.rectTransform.sizeDelta = new Vector2(0.19f, 0.036f);
            _statusText.enableAutoSizing = true;
            _statusText.fontSizeMin = 0.1f;
            _statusText.fontSizeMax = 4f;
            _statusText.fontSize = 4f;
            _statusText.alignment = TextAlignmentOptions.Center;
            _statusText.enableWordWrapping = false;
        }
        // Identical text is not assigned again, so unchanged frames leave the component untouched.
        if (_statusText.text != status) _statusText.text = status;
    }

    void RenderFlask(bool flask, bool active, float time, Color color)
    {
        // During a cycle, the flask shows only before 2 s; while idle, it shows as long as the
        // base bay is visible.
        var visible = flask && (active ? time < 2f : _base.Visible);
        if (visible && _inputFlask == null)
        {
            _inputFlask = new ReGeneAsset(FlaskFile, Root.transform);
            _inputFlask.Root.name = "MethMixer_ReinsertedFlask";
        }
        if (_inputFlask != null)
        {
            _inputFlask.Root.SetActive(visible);
            if (visible)
            {
                var t = _inputFlask.Root.transform;
                t.localRotation = Quaternion.identity;
                // While idle, the flask slides in from an offset of (0, 0.07, −0.27) scaled by 1 −
                // Inserted. Example: Inserted 0.5 places it at (0, 0.035, −0.135) from the stage.
                t.localPosition = FlaskStage + (active
                    ? Vector3.zero
                    : new Vector3(0f, 0.07f, -0.27f) * (1f - _base.Inserted));
                var liquidFraction = 1f;
                if (active)
                {
                    // The pour weight rises from 0 to 1 over 0–0.5 s, holds until 1.5 s, and falls
                    // back to 0 by 2 s.
                    var pour = time < 0.5f
                        ? Mathf.SmoothStep(0f, 1f, time / 0.5f)
                        : time < 1.5f ? 1f
                        : 1f - Mathf.SmoothStep(0f, 1f, (time - 1.5f) / 0.5f);
                    // At full pour, the flask is tilted −105° about Z and placed so that its local
                    // point 0.14 up lands on the offset socket point. That same local point is the
                    // stream's source below.
                    t.localRotation = Quaternion.Slerp(Quaternion.identity,
                        Quaternion.Euler(0f, 0f, -105f), pour);
                    var socket = Node("Socket_Base").localPosition +
                        new Vector3(-0.025f, 0.100f, 0f);
                    t.localPosition = Vector3.Lerp(FlaskStage,
                        socket - t.localRotation * new Vector3(0f, 0.14f, 0f), pour);
                    // The flask liquid drains linearly between 0.5 and 1.5 s.
                    liquidFraction = 1f - MethMixerPresentation.ReinsertTransfer(time);
                }

                var liquid = _inputFlask.Nodes["Output_Flask_Liquid"];
                liquid.gameObject.SetActive(liquidFraction > 0f);
                liquid.localScale = Vector3.one;
                foreach (var renderer in liquid.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    renderer.SetBlendShapeWeight(0, liquidFraction * 100f);
                _inputFlask.TintNode("Output_Flask_Liquid", color);
            }
        }
        if (flask && active)
        {
            Node("Base_Vial_Item").localPosition = Vector3.zero;
            var baseFill = MethMixerPresentation.ReinsertBaseFill(time);
            // An empty fill uses a tiny scale instead of zero.
            Node("Base_Vial_Liquid").localScale = baseFill > 0f
                ? new Vector3(1f, baseFill, 1f) : Vector3.one * 0.0001f;
            ReGeneAsset.Tint(_baseLiquid.sharedMaterial,
                new Color(color.r, color.g, color.b, 0.720f));
        }

        // The stream shows only while the flask is held fully tipped, between 0.5 and 1.5 s.
        var streaming = visible && active && time is > 0.5f and < 1.5f;
        if (streaming && _pour == null)
        {
            // Streaming implies the flask is visible, so the flask was created above before its
            // liquid material is borrowed here.
            _pour = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            _pour.name = "MethMixer_ReinsertStream";
            _pour.transform.SetParent(Root.transform, false);
            var collider = _pour.GetComponent<Collider>();
            // The collider is disabled at once because Destroy takes effect only at the end of the
            // frame.
            collider.enabled = false;
            UnityEngine.Object.Destroy(collider);
            _pour.GetComponent<Renderer>().sharedMaterial =
                _inputFlask.Nodes["Output_Flask_Liquid"].GetComponentInChildren<Renderer>(true)
                    .sharedMaterial;
        }
        if (_pour != null)
        {
            _pour.SetActive(streaming);
            if (streaming)
            {
                var source = _inputFlask.Root.transform.TransformPoint(
                    new Vector3(0f, 0.14f, 0f));
                var target = Node("Socket_Base").position;
                // Unity's cylinder is 2 units tall along Y, so a Y scale of half the distance,
                // aligned to the direction, spans from source to target.
                _pour.transform.position = (source + target) * 0.5f;
                _pour.transform.rotation = Quaternion.FromToRotation(
                    Vector3.up, target - source);
                _pour.transform.localScale = new Vector3(0.004f,
                    Vector3.Distance(source, target) * 0.5f, 0.004f);
            }
        }
    }

    void RenderMixer(string id, bool active, float time)
    {
        var stage = Node("Stage_Mixer");
        // The stage is reset every frame because the active branch moves it in world space, and
        // the lerp must start from a fixed rest point.
        stage.localPosition = new Vector3(0.680f, 0.833f, -0.248f);
        // The ingredient is rebuilt only when the id changes. If the lookup yields no stored item,
        // the id is still recorded, so it is not retried until the id changes again.
        if (_mixerId != id)
        {
            if (_mixer != null)
            {
                _mixer.SetActive(false);
                UnityEngine.Object.Destroy(_mixer);
                _mixer = null;
            }
            _mixerId = null;
            if (!string.IsNullOrEmpty(id))
            {
                var stored = GeneticsItems.Get(id)
                    .TryCast<S1.ItemFramework.StorableItemDefinition>()?.StoredItem;
                if (stored != null)
                {
                    _mixer = PseudoVialItems.Graphics(stored.transform, Root.transform);
                    _mixer.name = "MethMixer_Ingredient";
                    var normalized = PseudoVialItems.Normalize(
                        _mixer.transform, 0.120f, true);
                    _mixer.transform.SetParent(Node("Stage_Mixer"), false);
                    // Raised by half the y of the vector Normalize returns.
                    _mixer.transform.localPosition += Vector3.up * normalized.y * 0.5f;
                }
            }
            _mixerId = id;
        }
        if (_mixer == null) return;
        // The ingredient hides after 1.5 s of a cycle, when its drop ends.
        _mixer.SetActive(!active || time < 1.5f);
        if (active)
        {
            // The ingredient arcs toward Input_Mixer over 1.5 s, with a sine hump along the root's
            // up axis. Example: at 0.75 s, fall is 0.5, so it is halfway there and 0.15 up.
            var fall = Mathf.Clamp01(time / 1.5f);
            stage.position = Vector3.Lerp(stage.position,
                Node("Input_Mixer").position, fall) +
                Root.transform.up * (Mathf.Sin(fall * Mathf.PI) * 0.15f);
        }
    }

    internal void SetProcessorEditing(bool editing) => _ingredients.SetEditing(editing);
    internal void QueueIngredient(int slot, S1.ItemFramework.ItemDefinition item)
        => _ingredients.Queue(slot, item, false);
    internal void RemoveIngredient(int slot, S1.ItemFramework.ItemDefinition item)
        => _ingredients.Queue(slot, item, true);
    internal void CancelIngredient(int slot) => _ingredients.Cancel(slot);
    internal void CancelIngredientPreviews() => _ingredients.Clear();
    public void Dispose()
    {
        // Repeated calls return early, and setting the flag stops any further Render.
        if (_disposed) return;
        _disposed = true;
        _ingredients.Dispose();
        _baseLight.Dispose();
        _glucosLight.Dispose();
        _outputLight.Dispose();
        _nameplate?.Dispose();
        if (_inputFlask != null) _inputFlask.Dispose();
        Asset.Dispose();
    }
}
