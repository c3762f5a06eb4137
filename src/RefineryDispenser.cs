/*
 * Drives a dispenser model that feeds supply beakers onto the refinery table. The constructor
 * loads the dispenser asset and finds its carriage, four telescope stages and two gates. It also
 * builds nine stacked stock beakers and one moving beaker by copying the receiver glass and label
 * meshes. Each Tick advances RefineryDispenserClock and poses those parts from its arm, gate and
 * height values, while RefineryDispenserRules holds the timeline and easing curves behind those
 * values. Dispose releases the loaded asset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrateVo;

/// <summary>Published dispenser asset, authored rails, one supply beaker, and its vertical transfer.</summary>
internal sealed class RefineryDispenser : IDisposable
{
    private readonly ReGeneAsset _asset;
    /// <summary>
    /// Nine stock holders, matching the index range 0–8 that RefineryDispenserRules.StockHeight
    /// accepts.
    /// </summary>
    private readonly GameObject[] _stock = new GameObject[9];
    private readonly Transform _root, _receiver, _carriage, _leftGate, _rightGate;
    private readonly Transform[] _stages;
    private readonly Vector3 _carriageRest, _leftRest, _rightRest;
    private readonly Vector3[] _stageRest;
    private readonly GameObject _moving;
    private readonly RefineryDispenserClock _clock = new();
    /// <summary>
    /// Receiver glass bounds in root space; Pose aligns every copied beaker by this box.
    /// </summary>
    private readonly Bounds _glassBounds;

    internal Vector3 ReceiverPoint => _root.TransformPoint(_glassBounds.center);
    internal bool Feeding => _clock.Feeding;
    internal bool Loading => _clock.Cycle is RefineryDispenserCycle.Load or RefineryDispenserCycle.Restock;
    internal bool Pending(RefinerySave state) => _clock.Pending(state);
    internal bool Clink => _clock.Clink;
    /// <summary>
    /// Bit mask of active sound cues; it stays zero whenever the dispenser is not feeding.
    /// </summary>
    internal uint Sounds => Feeding
        ? (_clock.ArmMoving ? StationSoundRules.Bit(StationSoundCue.BeakerArm) : 0) |
            (_clock.Sliding ? StationSoundRules.Bit(StationSoundCue.GlassSlide) : 0)
        : 0;
    internal RefineryDispenser(Transform root, Transform receiver,
        Dictionary<string, Transform> nodes)
    {
        _root = root; _receiver = receiver;
        _asset = new ReGeneAsset("Heisenberg/Beaker-Dispenser.glb", root);
        try
        {
            // Smoked guard materials lose specular highlights and reflections; DistinctBy makes
            // sure each shared material is edited once.
            foreach (var material in _asset.Root.GetComponentsInChildren<Renderer>(true)
                .Select(r => r.sharedMaterial)
                .DistinctBy(m => m.GetInstanceID())
                .Where(m => m.name.Contains("Dispenser_Clear_Smoked_Guard", StringComparison.Ordinal)))
            {
                if (material.HasProperty("_SpecularHighlights")) material.SetFloat("_SpecularHighlights", 0);
                if (material.HasProperty("_EnvironmentReflections")) material.SetFloat("_EnvironmentReflections", 0);
                material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                material.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
            }
            _carriage = _asset.Nodes["Dispenser_Carriage"];
            _stages = Enumerable.Range(1, 4).Select(i => _asset.Nodes["Dispenser_Telescope_" + i]).ToArray();
            _stageRest = _stages.Select(t => t.localPosition).ToArray();
            _leftGate = _asset.Nodes["Dispenser_Gate_Left"];
            _rightGate = _asset.Nodes["Dispenser_Gate_Right"];
            _carriageRest = _carriage.localPosition;
            _leftRest = _leftGate.localPosition; _rightRest = _rightGate.localPosition;
            var sources = nodes["Glass_Final_Liquid_Meth_Receiver"].GetComponentsInChildren<MeshRenderer>(true).ToArray();
            _glassBounds = RefineryFlaskView.BoundsIn(root, sources);
            var receiverSources = sources.Concat(
                nodes["Native_Liquid_Meth_Receiver_Label"].GetComponentsInChildren<MeshRenderer>(true)).ToArray();
            // All copies start inactive, and Tick sets their visibility.
            for (var i = 0; i < _stock.Length; i++) _stock[i] = Copy("Dispenser_Stock_" + i, receiverSources);
            _moving = Copy("Dispenser_Feeding_Beaker", receiverSources);
        }
        catch { _asset.Dispose(); throw; }
    }

    /// <summary>
    /// Each source mesh is copied under an inactive holder, with its world pose re-expressed
    /// relative to _root and its lossy scale divided per axis by the root's.
    /// </summary>
    private GameObject Copy(string name, MeshRenderer[] sources)
    {
        var holder = new GameObject(name); holder.transform.SetParent(_root, false); holder.SetActive(false);
        var rootScale = _root.lossyScale;
        foreach (var source in sources)
        {
            var copy = new GameObject(name + "_" + source.name) { layer = source.gameObject.layer };
            copy.transform.SetParent(holder.transform, false);
            copy.transform.localPosition = _root.InverseTransformPoint(source.transform.position);
            copy.transform.localRotation = Quaternion.Inverse(_root.rotation) * source.transform.rotation;
            var parent = source.transform.lossyScale; copy.transform.localScale = new(parent.x / rootScale.x, parent.y / rootScale.y, parent.z / rootScale.z);
            copy.AddComponent<MeshFilter>().sharedMesh = source.GetComponent<MeshFilter>().sharedMesh;
            Renderer copied = copy.AddComponent<MeshRenderer>(); copied.sharedMaterials = source.sharedMaterials;
            copied.shadowCastingMode = source.shadowCastingMode; copied.receiveShadows = source.receiveShadows;
        }
        return holder;
    }

    /// <summary>
    /// Puts the bottom of the bounds at table surface plus height and centres the bounds on x, z.
    /// For example, a bounds centre x of 0.1 at FeedX 0.832 gives local x 0.732.
    /// </summary>
    private void Pose(GameObject holder, float height, float x, float z)
        => holder.transform.localPosition = new(x - _glassBounds.center.x, RefineryRules.TableSurfaceHeight - _glassBounds.min.y + height,
            z - _glassBounds.center.z);

    internal void Tick(RefinerySave state, float delta, bool paused)
    {
        _clock.Tick(state, delta, paused);
        const float stroke = RefineryDispenserRules.Stroke;
        // The carriage moves Stroke × Arm along z. Stage i moves (i+1)/4 of that, so stage four
        // travels the full stroke and stage one a quarter of it.
        _carriage.localPosition = _carriageRest + new Vector3(0, 0, stroke * _clock.Arm);
        for (var i = 0; i < _stages.Length; i++)
            _stages[i].localPosition = _stageRest[i] + new Vector3(0, 0, stroke * _clock.Arm * (i + 1) / 4);
        // At full Gate, each gate slides 0.018 outward, in opposite directions.
        const float gate = 0.018f;
        _leftGate.localPosition = _leftRest - Vector3.right * gate * _clock.Gate;
        _rightGate.localPosition = _rightRest + Vector3.right * gate * _clock.Gate;
        for (var i = 0; i < _stock.Length; i++)
        {
            bool visible = _clock.StockVisible(i);
            if (_stock[i].activeSelf != visible) _stock[i].SetActive(visible);
            Pose(_stock[i], _clock.StockHeight(i), RefineryDispenserRules.FeedX, RefineryDispenserRules.FeedZ);
        }
        var movingVisible = _clock.MovingVisible;
        if (_moving.activeSelf != movingVisible) _moving.SetActive(movingVisible);
        if (movingVisible) Pose(_moving, _clock.MovingHeight, _clock.MovingX,
            RefineryDispenserRules.FeedZ);
    }

    internal void ShowReceiver(bool beaker, bool output)
    {
        // && binds first: output always shows the receiver, while a beaker shows it only when the
        // clock allows.
        bool active = output || beaker && _clock.ReceiverVisible;
        if (_receiver.gameObject.activeSelf != active)
            _receiver.gameObject.SetActive(active);
    }

    public void Dispose() => _asset.Dispose();
}

internal static class RefineryDispenserRules
{
    /// <summary>
    /// Feed-cycle timeline in seconds within a 3.5 s cycle: push .3–1.35, back-off 1.45–1.65,
    /// return 1.65–2.55, release 2.9–3.4. The rest are positions, heights and load timings.
    /// </summary>
    internal const float CycleSeconds = 3.5f, PushStart = .3f, PushEnd = 1.35f,
        Settle = 1.45f, ReturnStart = 1.65f, ReturnEnd = 2.55f,
        ReleaseStart = 2.9f, ReleaseEnd = 3.4f, FeedX = .832f, ReceiverX = .65f, FeedZ = .16f, ReceiverZ = .16f,
        Stroke = 0.18200004f, UpperHeight = .235f, NestPitch = .05f, Backoff = .045f,
        LoadEntryHeight = .85f, LoadDropSeconds = .55f, LoadStagger = .16f, LoadPause = .15f;

    /// <summary>
    /// A quantity of 3 takes .55 + 2 × .16 + .15 = 1.02 s; a quantity of 0 or 1 takes .70 s.
    /// </summary>
    internal static float LoadSeconds(int quantity) => LoadDropSeconds + Math.Max(0, quantity - 1) * LoadStagger + LoadPause;
    internal static float Arrival(int index) => index * LoadStagger + LoadDropSeconds;
    /// <summary>
    /// The beaker at index falls from LoadEntryHeight to destination, starting index × LoadStagger
    /// seconds in and landing at Arrival.
    /// </summary>
    internal static float IncomingHeight(int index, float time, float destination)
        => LoadEntryHeight + (destination - LoadEntryHeight) * Smooth(Progress(time, index * LoadStagger, Arrival(index)));
    /// <summary>
    /// The gate opens over the first .10 s and closes over .55–.65 s; LoadGateMoving covers the
    /// same two windows.
    /// </summary>
    internal static float LoadGate(float time) => Smooth(Progress(time, 0, .10f))
        * (1 - Smooth(Progress(time, LoadDropSeconds, LoadDropSeconds + .10f)));
    internal static bool LoadGateMoving(float time) => time >= 0 && time < .10f ||
        time >= LoadDropSeconds && time < LoadDropSeconds + .10f;

    internal static float Progress(float time, float start, float end) => Math.Clamp((time - start) / (end - start), 0f, 1f);
    /// <summary>
    /// Smoothstep: 0 and 1 map to themselves with zero slope, and .5 stays .5.
    /// </summary>
    internal static float Smooth(float value) => value * value * (3f - 2f * value);
    internal static float Push(float time) => Smooth(Progress(time, PushStart, PushEnd));
    /// <summary>
    /// The arm rises to 1 by PushEnd, backs off to settled = 1 − .045/Stroke ≈ .75 by ReturnStart,
    /// then eases back to 0 by ReturnEnd.
    /// </summary>
    internal static float Arm(float time)
    {
        const float settled = 1 - Backoff / Stroke;
        if (time < ReturnStart)
            return Push(time) - (1 - settled) * Smooth(Progress(time, Settle, ReturnStart));
        return settled * (1 - Smooth(Progress(time, ReturnStart, ReturnEnd)));
    }
    internal static float Drop(float time) => Smooth(Progress(time, ReleaseStart, ReleaseEnd));
    /// <summary>
    /// Resting height is 0 for the bottom beaker and .235 + (index−1) × .05 above it. While
    /// feeding, each beaker starts one slot higher and drops during the release, so index 2 goes
    /// .335 → .285 and index 0 goes .235 → 0.
    /// </summary>
    internal static float StockHeight(int index, bool feeding, float time)
    {
        if (index is < 0 or > 8)
            throw new ArgumentOutOfRangeException(nameof(index));
        float resting = index == 0 ? 0 : UpperHeight + (index - 1) * NestPitch;
        if (!feeding) return resting;
        return (UpperHeight + index * NestPitch) * (1 - Drop(time)) + resting * Drop(time);
    }
    /// <summary>
    /// Opens from 2.8 to 2.9 s, holds, then closes from 3.3 to 3.4 s.
    /// </summary>
    internal static float Gate(float time) => Smooth(Progress(time, ReleaseStart - .1f, ReleaseStart))
        * (1 - Smooth(Progress(time, ReleaseEnd - .1f, ReleaseEnd)));
    /// <summary>
    /// Counts the push, back-off and return windows, and adds the two gate moves only when hasNext
    /// is set.
    /// </summary>
    internal static bool ArmMoving(float time, bool hasNext = true)
        => time >= PushStart && time < PushEnd || time >= Settle && time < ReturnEnd
        || hasNext && (time >= ReleaseStart - .1f && time < ReleaseStart
        || time >= ReleaseEnd - .1f && time < ReleaseEnd);
    internal static bool Sliding(float time) => time >= PushStart && time < PushEnd;
}
