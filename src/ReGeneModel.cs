/*
 * Builds and animates the in-world model of a processing station from a glTF asset, with
 * interaction clips loaded from separate files. Each frame, Render first samples the base
 * animation frame for the current batch. It then layers on the syringe lift, the dock vials and
 * doors, any one-shot clips and the liquid visibility and tints. Callers request motion through
 * Door and Play, and poll DoorReady, DoorClosed and VialsSettled to learn when it has finished.
 * Render skips all work while the station stays idle, and each call that changes state clears
 * _idleRendered to force a fresh frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SharpGLTF.Schema2;
using UnityEngine;
using PrimitiveType = UnityEngine.PrimitiveType;
using static BrateVo.ReGeneAsset;

namespace BrateVo;

internal sealed class ReGeneModel : IDisposable
{
    internal const string MainFile = "Re-gene-O-Nator-prototype.glb";
    internal readonly ReGeneAsset Asset;
    internal GameObject Root => Asset.Root;
    internal Transform Node(string name) => Asset.Nodes[name];
    /// <summary>
    /// True while the transfer syringe is held elsewhere; it is then left out of base sampling, and
    /// its door is not forced shut during batch phases.
    /// </summary>
    internal bool SyringeOwned;
    internal bool TrashRemovalRequested;
    private bool _wasMechanical;
    private bool _wasCollecting;
    private bool _clearingSeed;
    private bool _clearingOutput;
    private bool _seedVisible;
    private bool _outputVisible;
    /// <summary>
    /// Set once an idle frame has been drawn, so later idle frames can return early; Door, Play and
    /// SetProcessorEditing clear it.
    /// </summary>
    private bool _idleRendered;
    internal bool LoadingIngredient => _ingredients.Loading;
    internal bool VialsSettled(bool seed, bool output) =>
        !_clearingSeed && !_clearingOutput && _seedBay.Settled(seed) && _outputBay.Settled(output);
    /// <summary>
    /// Ready only after removal was requested and the seed bay has hidden its vial and fully
    /// withdrawn it.
    /// </summary>
    internal bool TrashRemovalReady =>
        TrashRemovalRequested && !_seedBay.Visible && _seedBay.Inserted == 0f;
    private readonly ProcessorIngredientPreview _ingredients;
    private readonly FoodProcessorModel _processor;
    private readonly Transform _processorLiquid;
    private readonly Color _seedMediumColor;
    private readonly Transform _syringeCarrier, _syringePress, _syringeDrive;
    private readonly StationBayLight _seedLight, _transferLight, _outputLight;
    /// <summary>
    /// Keyed by slot, e.g. "SeedVial", holding the clip name and the seconds played; door keys are
    /// removed again by SampleDock.
    /// </summary>
    private readonly Dictionary<string, (string Animation, float Time)> _playing = new();
    /// <summary>
    /// Per door index: 0.5 once the door has reached its target, 0 while it is moving. DoorReady
    /// and DoorClosed test for &gt;= 0.5.
    /// </summary>
    private readonly Dictionary<int, float> _doors = new();
    /// <summary>
    /// Target state per door index, true for open.
    /// </summary>
    private readonly Dictionary<int, bool> _open = new();
    /// <summary>
    /// Current travel per door index, from 0 (closed) to 1 (open).
    /// </summary>
    private readonly Dictionary<int, float> _doorPositions = new();
    private readonly Transform[] _seedRack;
    private readonly Transform[] _reactionBubbles;
    private readonly MethMixerIdleBay _seedBay = new(), _outputBay = new();
    private bool _nameplateReady;
    private ReGeneAsset _nameplate;
    private MaryJanePlateSpacing _plateSpacing;
    private readonly bool _coke;
    private CokeNameplate _cokeNameplate;

    internal ReGeneModel(Transform parent, bool coke = false)
    {
        _coke = coke;
        // Every Node lookup below depends on the asset being loaded first.
        Asset = new(MainFile, parent);
        _seedMediumColor = Node("Seed tank level").GetComponentInChildren<Renderer>(true).sharedMaterial.color;
        _seedRack = Asset.Nodes.Where(n => SeedVialVisuals.RackNode(n.Key)).Select(n => n.Value).ToArray();
        _reactionBubbles = Asset.Nodes.Where(n => n.Key.StartsWith("Reaction bubble ", StringComparison.Ordinal)).Select(n => n.Value).ToArray();
        Root.transform.localPosition = ReGeneRegistration.VisualOffset;
        Root.transform.localRotation = ReGeneRegistration.Rotation;
        StationTableHeight.FitLegs(Root);
        _processor = new FoodProcessorModel(Root.transform);
        // Read during the Processor phase to drive the mix tank window level.
        _processorLiquid = _processor.Mouth.parent.Find("PP_Mixer_Liquid");
        // Hides the asset's own processor nodes except the link to the mix reservoir, while
        // _processor renders its own model.
        foreach (var node in Asset.Nodes.Where(n => n.Key.StartsWith("Processor", StringComparison.Ordinal) && n.Key != "Processor to mix reservoir"))
            node.Value.gameObject.SetActive(false);
        _ingredients = new(Root.transform, _processor.Mouth);
        _syringeCarrier = new GameObject("ReGene_SyringeLiftCarrier").transform;
        _syringeCarrier.SetParent(Root.transform, false);
        // The dock keeps its world pose but now moves with the carrier when RenderSyringeMechanism
        // lifts it.
        Node("Syringe_Machine_Dock").SetParent(_syringeCarrier, true);
        var metal = Node("Transfer finger flange").GetComponentInChildren<Renderer>(true).sharedMaterial;
        Marry("ReGene_SyringeLiftGuide", new(-0.068f, 1.18f, 0.064f), new(0.012f, 0.57f, 0.014f));
        Marry("ReGene_SyringeLiftGuide", new(0.068f, 1.18f, 0.064f), new(0.012f, 0.57f, 0.014f));
        Marry("ReGene_SyringeLiftBearing", new(0f, 0.997f, 0.059f), new(0.16f, 0.038f, 0.055f), _syringeCarrier);
        Marry("ReGene_SyringePressBridge", new(0f, 1.505f, 0.015f), new(0.17f, 0.028f, 0.12f));
        _syringePress = Marry("ReGene_SyringePressHead", Vector3.zero, new(0.092f, 0.016f, 0.078f));
        _syringeDrive = Marry("ReGene_SyringePressDrive", Vector3.zero, new(0.018f, 0.1f, 0.018f));
        // Adds a cube styled with the flange metal. Without an owner it sits on Root, so only the
        // bearing rides the carrier.
        Transform Marry(string name, Vector3 position, Vector3 size, Transform owner = null)
        {
            var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name;
            part.transform.SetParent(owner ?? Root.transform, false);
            part.transform.localPosition = position;
            part.transform.localScale = size;
            var collider = part.GetComponent<Collider>();
            // Destroy only takes effect at the end of the frame, so the collider is disabled first
            // to stop it acting in the meantime.
            collider.enabled = false;
            UnityEngine.Object.Destroy(collider);
            part.GetComponent<Renderer>().sharedMaterial = metal;
            return part.transform;
        }
        _seedLight = new(Root.transform, new(-0.305f, 1.13f, -0.035f), new(0.145f, 0.35f, 0.19f));
        _transferLight = new(Root.transform, new(0f, 1.13f, -0.035f), new(0.13f, 0.33f, 0.17f));
        _outputLight = new(Root.transform, new(0.305f, 1.13f, -0.035f), new(0.145f, 0.35f, 0.19f));
        // Clips must be loaded before the Render call below, because RenderDocks samples door and
        // vial clips by name.
        foreach (var prefix in new[] { "Seed-Door", "Transfer-Door", "Output-Door" })
            foreach (var suffix in new[] { "Open", "Close" })
                LoadClip(prefix + "-" + suffix);
        foreach (var prefix in new[] { "Seed-Vial", "Output-Vial" })
            foreach (var suffix in new[] { "Insert", "Remove" })
                LoadClip(prefix + "-" + suffix);
        // Poses the model in its empty idle state straight away.
        Render(null, false, false, false, Color.white, Color.white, 0f);
        RenameNameplate();
    }

    internal void RenameNameplate(Il2CppTMPro.TMP_FontAsset font = null)
    {
        // The flag is set before creation is attempted, so a failed TryCreate is not retried on
        // later Render calls.
        if (_nameplateReady) return;
        Node("Machine name").gameObject.SetActive(false);
        _nameplateReady = true;
        if (!StationNameplate.TryCreate(
                Root.transform, "MarryJane-O-Nator",
                new Vector3(-0.225f, 1.491f, -0.166f), out _nameplate))
            return;
        _plateSpacing = MaryJanePlateSpacing.TryCreate(Root.transform, _nameplate.Root.transform);
        if (_coke)
            _cokeNameplate = CokeNameplate.TryCreate(_nameplate.Root.transform);
    }

    /// <summary>
    /// Shared by all instances, so each clip file is parsed once per process.
    /// </summary>
    private static readonly Dictionary<string, (NodeCurveSamplers[] Curves, float Duration)> Clips = new();
    private static readonly string[] DoorNames = { "Seed", "Transfer", "Output" };
    private static readonly string[] IdleLiquids = { "Reaction liquid", "Mix tank level", "Seed tank level", "Transfer syringe liquid" };
    private static readonly string[] ActiveLiquids = { "Reaction liquid", "Mix tank level", "Seed tank level", "Transfer syringe liquid", "Output vial liquid" };
    private static readonly string[] FinalTintLiquids = { "Mix tank level", "Transfer syringe liquid", "Output vial liquid" };
    private static void LoadClip(string name)
    {
        // Skips names that are already loaded.
        if (Clips.ContainsKey(name)) return;
        var model = ModelRoot.Load(AssetPath(System.IO.Path.Combine("Interaction-Clips", name + ".glb")));
        if (model.LogicalAnimations.Count != 1)
            throw new InvalidDataException("Invalid MarryJane-O-Nator interaction clip: " + name);
        // One frame at 24 fps is cut from the length, and SampleCurves adds it back as an offset.
        // A 1 s clip is therefore stored as about 0.958 s and sampled from 1/24 s to 1 s.
        Clips.Add(name, (Curves(model), model.LogicalAnimations[0].Duration - 1f / 24f));
    }

    internal void Door(int index, bool open)
    {
        // Index 3 is the processor hatch. Closing it ends ingredient editing, and opening it does
        // nothing here.
        if (index == 3)
        {
            if (!open) SetProcessorEditing(false);
            return;
        }
        // Repeating the current target changes nothing. A real change marks the door as moving and
        // forces a redraw.
        if (_open.TryGetValue(index, out var previous) && previous == open) return;
        _open[index] = open; _doors[index] = 0; _idleRendered = false;
    }
    internal bool DoorReady(int index) => index == 3
        ? _ingredients.Hatch == 1f
        : _open.GetValueOrDefault(index) && _doors.GetValueOrDefault(index) >= .5f;
    internal bool DoorClosed(int index) =>
        !_open.GetValueOrDefault(index) && _doors.GetValueOrDefault(index) >= .5f;
    /// <summary>
    /// True only when all three doors are closed and settled and the hatch is fully shut.
    /// </summary>
    internal bool DoorsClosed =>
        Enumerable.Range(0, DoorNames.Length).All(i => !_open.GetValueOrDefault(i) && _doors.GetValueOrDefault(i) >= .5f) && _ingredients.Hatch == 0f;
    internal void Play(string name)
    {
        // Names like "Transfer-Door-Open" become door targets. Any other name restarts its clip
        // under a slot key, so "Output-Vial-Remove" replaces whatever is playing in "OutputVial".
        var index = Array.FindIndex(DoorNames, prefix => name.StartsWith(prefix + "-Door-", StringComparison.Ordinal));
        if (index >= 0) { Door(index, name.EndsWith("-Open", StringComparison.Ordinal)); return; }
        _idleRendered = false;
        _playing[name.Split('-')[0] + (name.Contains("Vial") ? "Vial" : "Door")] = (name, 0);
    }

    internal void Render(ReGeneBatch batch, bool seed, bool output, bool editing,
        Color inputColor, Color finalColor, float delta)
    {
        // The station counts as idle only with no batch, the syringe home, the bays and ingredient
        // preview settled, and the transfer door closed. Even then, any clip still short of its
        // end keeps it active.
        var idle = batch is null && !SyringeOwned &&
            !_clearingSeed && !_clearingOutput &&
            _seedBay.Settled(seed) && _outputBay.Settled(output) &&
            _ingredients.Settled && DoorClosed(1);
        if (idle) foreach (var play in _playing.Values)
            if (play.Time < Clips[play.Animation].Duration) { idle = false; break; }
        if (idle && _idleRendered) return;
        _idleRendered = idle;
        RenameNameplate();
        Asset.Sample(ReGeneStateRules.Frame(batch) / 24f,
            SyringeOwned ? "Transfer_Syringe" : null);
        RenderSyringeMechanism(batch);
        var mechanical = batch is not null;
        var collecting = batch?.Phase is ReGenePhase.Collect;
        RenderDocks(batch, seed, output, delta);
        // The transfer door closes whenever no batch runs. During non-Collect batch phases the
        // seed and output doors close too, and the transfer door stays open only while the syringe
        // is out.
        if (!mechanical) Door(1, false);
        if (mechanical && !collecting)
        {
            Door(0, false);
            Door(2, false);
            if (!SyringeOwned) Door(1, false);
        }
        // The transfer door always animates here. The seed and output doors do so only while the
        // mechanism owns them, and otherwise RenderDocks drives them through SampleDock.
        for (var i = 0; i < DoorNames.Length; i++)
            if (i == 1 || (mechanical && !collecting))
                RenderDoor(i, delta);
        // The keys are copied first because entries are rewritten inside the loop. Each clip
        // advances by delta and stops at its trimmed duration.
        foreach (var key in _playing.Keys.ToArray())
            if (!key.EndsWith("Door", StringComparison.Ordinal))
            {
                var play = _playing[key];
                var (curves, duration) = Clips[play.Animation];
                var time = Math.Min(duration, play.Time + delta);
                Asset.SampleCurves(curves, time + 1f / 24f);
                _playing[key] = (play.Animation, time);
            }
        // During machine phases the seed vial shows until the trash is released and the output
        // vial always shows. Otherwise both follow their idle bays.
        _seedVisible = mechanical && !collecting ? !batch.TrashReleased : _seedBay.Visible;
        _outputVisible = (mechanical && !collecting) || _outputBay.Visible;
        Node("Seed_Vial_Item").gameObject.SetActive(_seedVisible);
        Node("Output_Vial_Item").gameObject.SetActive(_outputVisible);
        // The seed assembly and rack vials show only before the TrashRelease phase and never while
        // the seed bay is clearing.
        var placeholder = _seedVisible && !_clearingSeed &&
            (!mechanical || (int)batch.Phase < (int)ReGenePhase.TrashRelease);
        Node("Native_Seed_Assembly").gameObject.SetActive(placeholder);
        foreach (var vial in _seedRack)
            vial.gameObject.SetActive(placeholder);
        var sourceFraction = ReGenePresentationRules.SeedMediumFraction(batch);
        var seedLevel = Node("Seed vial liquid");
        seedLevel.gameObject.SetActive(_seedVisible && sourceFraction > 0f);
        seedLevel.localScale = Vector3.Scale(seedLevel.localScale, new(1f, sourceFraction, 1f));
        if (!mechanical)
        {
            Node("Output vial liquid").gameObject.SetActive(_clearingOutput && _outputBay.Visible);
            foreach (var name in IdleLiquids) Node(name).gameObject.SetActive(false);
        }
        else
        {
            // The Pour phase shrinks the reaction liquid, with a floor of 0.001 so the scale never
            // reaches zero.
            foreach (var name in ActiveLiquids) Node(name).gameObject.SetActive(true);
            if (batch.Phase is ReGenePhase.Pour)
                Node("Reaction liquid").localScale = new(1, Math.Max(.001f, batch.Pour), 1);
            // The blend from reagent to input colour tracks Reaction progress, e.g. 0.5 halfway
            // through. It is 0 before that phase and 1 after it.
            Asset.TintNode("Reaction liquid", Color.Lerp(ReGeneItems.ReagentColor(batch.ReagentId), inputColor,
                batch.Phase is ReGenePhase.Reaction ? (float)(batch.Elapsed / ReGeneStateRules.PhaseDuration(batch)) :
                (int)batch.Phase > (int)ReGenePhase.Reaction ? 1 : 0));
            foreach (var name in FinalTintLiquids) Asset.TintNode(name, finalColor);
        }
        foreach (var bubble in _reactionBubbles) bubble.gameObject.SetActive(batch?.Phase is ReGenePhase.Reaction);
        _ingredients.Render(delta);
        _processor.Render(_ingredients.Hatch, ProcessorCycleTime(batch),
            batch?.Phase is ReGenePhase.Processor, finalColor);
        // The seed tank uses the reagent colour for one reagent id and the colour read from its
        // material at construction for all others.
        Asset.TintNode("Seed tank level", batch?.ReagentId == "strainonator.snowcap"
            ? ReGeneItems.ReagentColor(batch.ReagentId) : _seedMediumColor);
        RenderLiquidWindows(batch);
        _seedLight.Show(Node("Seed_Vial_Item"), _seedVisible);
        _transferLight.Show(Node("Transfer_Syringe"), true);
        _outputLight.Show(Node("Output_Vial_Item"), _outputVisible);
    }

    private static float ProcessorCycleTime(ReGeneBatch batch)
    {
        // Outside the Processor phase the cycle value is 2. Inside it, elapsed seconds become 24
        // fps frames capped at 30. Frame 12 gives 2 + 1.8 = 3.8, frame 20 gives 5, and frame 30
        // gives 6, so the two ramps meet at frame 20.
        if (batch?.Phase is not ReGenePhase.Processor) return 2f;
        var oldFrame = Math.Clamp((float)batch.Elapsed * 24f, 0f, 30f);
        return oldFrame <= 20f ? 2f + oldFrame * .15f : 5f + (oldFrame - 20f) / 10f;
    }

    private void RenderLiquidWindows(ReGeneBatch batch)
    {
        // Maps the seed tank's sampled scale from [0.00001, 1] onto [0, 1], so a scale of 0.00001
        // reads as empty.
        var source = batch?.Phase is ReGenePhase.SeedTreatment
            ? Math.Clamp((Node("Seed tank level").localScale.y - .00001f) / (1f - .00001f), 0f, 1f) : 0f;
        var seed = batch?.Phase is ReGenePhase.Inject
            ? ReGeneSyringeMotion.Stroke(batch.Inject) : source;
        // While processing, the mix window fills as the processor liquid shrinks. From Fill
        // through Pour it stays full. In other phases it follows the seed source value, which is 0
        // outside SeedTreatment.
        var processor = batch?.Phase is ReGenePhase.Processor
            ? Math.Clamp((1f - _processorLiquid.localScale.y) / (1f - .0001f), 0f, 1f)
            : batch is not null && (int)batch.Phase is >= (int)ReGenePhase.Fill and <= (int)ReGenePhase.Pour
                ? 1f : source;
        SetWindowLevel("Seed tank level", seed);
        SetWindowLevel("Mix tank level", processor);
    }

    private void SetWindowLevel(string name, float fraction)
    {
        var node = Node(name);
        // Hidden at zero so no flattened mesh stays visible.
        node.gameObject.SetActive(fraction > 0);
        node.localScale = new(1, fraction, 1);
    }

    private void RenderDocks(ReGeneBatch batch, bool seed, bool output, float delta)
    {
        var collecting = batch?.Phase is ReGenePhase.Collect;
        if (batch is null) TrashRemovalRequested = false;
        // Through non-Collect batch phases the mechanism owns the doors and slots. The flag makes
        // the first later frame reset both bays.
        if (batch is not null && !collecting)
        {
            // During non-Collect phases mechanism owns Meth Mixer doors/slots.
            _wasMechanical = true;
            _wasCollecting = false;
            return;
        }
        // When Collect ends with a vial still present, the bay is cleared out before new requests
        // apply.
        if (_wasCollecting && !collecting)
        {
            _clearingSeed = !_seedBay.Settled(false);
            _clearingOutput = !_outputBay.Settled(false);
        }
        // In Collect, the seed vial stays until the trash is released or removal is requested. The
        // output vial stays until output is committed, and after that only if the caller asks for
        // it.
        var requestedSeed = collecting ? (!batch.TrashReleased && !TrashRemovalRequested) : seed;
        var requestedOutput = collecting ? (!batch.OutputCommitted || output) : output;
        // Bays jump straight to the requested state when leaving machine control or entering
        // Collect, rather than animating there.
        if (_wasMechanical || collecting && !_wasCollecting)
            { _seedBay.Reset(collecting ? !batch.TrashReleased : requestedSeed);
              _outputBay.Reset(requestedOutput); }
        _wasMechanical = false;
        _wasCollecting = collecting;
        _seedBay.Advance(requestedSeed && !_clearingSeed, delta);
        _outputBay.Advance(requestedOutput && !_clearingOutput, delta);
        if (_seedBay.Settled(false)) _clearingSeed = false;
        if (_outputBay.Settled(false)) _clearingOutput = false;
        SampleDock("Seed", 0, _seedBay);
        SampleDock("Output", 2, _outputBay);
    }
    private void RenderDoor(int index, float delta)
    {
        var open = _open.GetValueOrDefault(index);
        var position = _doorPositions.GetValueOrDefault(index);
        // A door travels its full range in 0.5 s, so a delta of 0.1 moves it by 0.2. Non-finite or
        // non-positive deltas leave it where it is.
        if (float.IsFinite(delta) && delta > 0f)
            position = Math.Clamp(position + (open ? delta : -delta) / 0.5f, 0f, 1f);
        _doorPositions[index] = position;
        // Marked settled only on reaching 0 or 1 exactly, which the clamp guarantees at the ends.
        _doors[index] = position == (open ? 1 : 0) ? .5f : 0f;
        var name = DoorNames[index];
        var (curves, duration) = Clips[name + "-Door-Open"];
        Asset.SampleCurves(curves, ReGenePresentationRules.DockClipTime(position, duration));
    }

    internal void RenderSyringeMechanism(ReGeneBatch batch)
    {
        // Inject lift comes from the motion curve. SeedTreatment lowers from 0.1 as its smoothed
        // progress rises, and all other phases sit at 0.
        float lift = batch?.Phase is ReGenePhase.Inject ? ReGeneSyringeMotion.Lift(batch.Inject) :
            batch?.Phase is ReGenePhase.SeedTreatment ? .1f * (1f - ReGeneSyringeMotion.Smooth((float)(batch.Elapsed / ReGeneStateRules.PhaseDuration(batch)))) : 0;
        _syringeCarrier.localPosition = Vector3.up * lift;
        // When the syringe is home, its base-sampled pose is raised by the same lift so it rides
        // with the carrier.
        if (!SyringeOwned && lift > 0f) Node("Transfer_Syringe").position += Root.transform.up * lift;
        var stroke = batch?.Phase is ReGenePhase.Inject ? ReGeneSyringeMotion.Stroke(batch.Inject) : 0;
        // The press head rests at 1.484 and drops by up to 0.135 over the stroke, to 1.349.
        // SeedTreatment lerps it from 1.349 back to 1.484.
        float head = batch?.Phase is ReGenePhase.Inject ? 1.484f - .135f * stroke :
            batch?.Phase is ReGenePhase.SeedTreatment ? Mathf.Lerp(1.3490001f, 1.484f, ReGeneSyringeMotion.Smooth((float)(batch.Elapsed / ReGeneStateRules.PhaseDuration(batch)))) : 1.484f;
        _syringePress.localPosition = new(0, head, -.027f);
        // The drive rod spans from the bridge at 1.505 down to the head. A head at 1.349 gives a
        // rod 0.156 long centred at 1.427, and the 0.001 floor keeps the scale nonzero.
        _syringeDrive.localPosition = new(0, (1.505f + head) / 2, -.027f);
        _syringeDrive.localScale = new(.018f, Math.Max(.001f, 1.505f - head), .018f);
    }

    private void SampleDock(string name, int index, MethMixerIdleBay bay)
    {
        // The bay state replaces any queued door clip and the door bookkeeping, so DoorReady and
        // DoorClosed reflect the bay.
        _playing.Remove(name + "Door");
        _open[index] = bay.Door > 0f;
        _doorPositions[index] = bay.Door;
        _doors[index] = bay.Door is 0 or 1 ? .5f : 0f;
        var door = Clips[name + (bay.Opening ? "-Door-Open" : "-Door-Close")];
        // A closing door plays its Close clip forward, so door travel 0.25 samples that clip at
        // the 0.75 point.
        Asset.SampleCurves(door.Curves, ReGenePresentationRules.DockClipTime(bay.Opening ? bay.Door : 1f - bay.Door, door.Duration));
        var vial = Clips[name + (bay.Removing ? "-Vial-Remove" : "-Vial-Insert")];
        Asset.SampleCurves(vial.Curves, ReGenePresentationRules.DockClipTime(
            bay.Removing ? 1f - bay.Inserted : bay.Inserted, vial.Duration));
    }

    internal void SetProcessorEditing(bool editing)
    {
        if (_ingredients.Editing != editing) _idleRendered = false;
        _ingredients.SetEditing(editing);
    }
    internal void QueueIngredient(int slot, Il2CppScheduleOne.ItemFramework.ItemDefinition item) => _ingredients.Queue(slot, item);
    internal void RemoveIngredient(int slot, Il2CppScheduleOne.ItemFramework.ItemDefinition item) => _ingredients.Queue(slot, item, true);
    internal void CancelIngredient(int slot) => _ingredients.Cancel(slot);
    internal void CancelIngredientPreviews() => _ingredients.Clear();
    /// <summary>
    /// Helpers built on top of the asset are released first, and the asset itself last.
    /// </summary>
    public void Dispose()
    {
        _ingredients.Dispose();
        _seedLight.Dispose();
        _transferLight.Dispose();
        _outputLight.Dispose();
        _cokeNameplate?.Dispose();
        _plateSpacing?.Dispose();
        _nameplate?.Dispose();
        _processor.Dispose();
        Asset.Dispose();
    }
}
