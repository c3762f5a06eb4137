/*
 * Holds the timing, fill-animation and save-state rules for a refinery station that runs a
 * two-input batch, 150 seconds by default. Most members are pure functions of batch elapsed time.
 * They turn it into progress, animation clip times and fill sample times, from fixed fractions of
 * the duration. The mutating methods call Validate on a RefinerySave first, then change the beaker
 * stack or start processing. RefineryDripClock spawns drips in real time while a batch runs, and
 * records the batch-elapsed moment of the first landing. The impact-based fill helpers take that
 * kind of value.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace BrateVo;

public static class RefineryRules
{
    /// <summary>
    /// The default batch length in seconds. UpgradeLegacyTiming rescales older 20-second countdowns
    /// onto it.
    /// </summary>
    public const float Duration = 150f;
    public const float TimerTextPitch = 90f;
    public const float TimerTextRoll = 0f;
    /// <summary>
    /// ReagentStagingX is also where the startup animation ends in StartupTime and LoopTime. At 150
    /// s, that is 105 s.
    /// </summary>
    public const float MethStagingX = .4f, ReagentStagingX = .7f, TableSurfaceHeight = .98375607f;
    public const float BodyCollisionWidth = 1.902f, BodyCollisionDepth = 0.848f, BodyCollisionCenterZ = .002f;
    public const float VesselTiltLimit = 175f;
    public const float FullPourAngle = 70f, EmptyPourAngle = 140f, MouthRadius = .06f;
    public const int FootprintWidth = 4, FootprintDepth = 2;
    public const float DripDuration = .25f;
    /// <summary>
    /// These are fractions of the duration. Meth inflow starts at 37.5 s and reagent at 39 s.
    /// InflowEnd, 132 s, ends coil activity.
    /// </summary>
    public const float MethInflowStart = .25f, ReagentInflowStart = .26f, InflowEnd = .88f;
    public const float OutletFlowStart = 0.64166665f, RippleDuration = 100f / 150f;
    /// <summary>
    /// A rate of 1.1 lets the magenta beaker sample reach 1 at progress 0.12 + 0.88/1.1 = 0.92,
    /// before the batch ends.
    /// </summary>
    public const float ReagentEvaporationRate = 165f / 150f;
    public const float SourceDrainStart = .12f;
    public const int BeakerStackLimit = 10;
    /// <summary>
    /// Clip lengths in seconds. Startup 8, Loop 4 and CoilFlow 8 match the ranges produced by
    /// StartupTime, LoopTime and CoilTime.
    /// </summary>
    public static readonly IReadOnlyDictionary<string,float> ClipDurations = new Dictionary<string,float>{["Idle"]=1f,["PourMeth"]=2f,["PourReagent"]=2f,["Startup"]=8f,["Loop"]=4f,["ReceiverFill"]=1f,["CoilFlow"]=8f,["Drip_FirstToCenter"]=.25f,["Drip_ReagentToCenter"]=.25f,["Drip_ToReceiver"]=.25f};
    /// <summary>
    /// A quality or target outside 0–4 gives false rather than throwing.
    /// </summary>
    public static bool BelowTarget(int quality, int target) => quality is >=0 and <=4 && target is >=0 and <=4 && quality < target;
    /// <summary>
    /// One input vessel is wasted per unit, unless the receiver was reused.
    /// </summary>
    public static int InputVesselWaste(RefineryBatch batch) => batch.ReusedReceiver ? 0 : batch.Quantity;
    /// <summary>
    /// The 3599 cap keeps Countdown's mm:ss format correct, since "mm" shows only the minutes
    /// component.
    /// </summary>
    public static bool ValidDuration(float duration) => float.IsFinite(duration) && duration >= 1 && duration <= 3599;
    /// <summary>
    /// A processing batch may have 0–20 s left. An idle one must hold exactly 20. The factor is
    /// 7.5, so 8 s left becomes 60 s of 150.
    /// </summary>
    public static void UpgradeLegacyTiming(RefineryBatch batch)
    {
        if (!float.IsFinite(batch.RemainingSeconds) || batch.RemainingSeconds < 0 || batch.RemainingSeconds > 20 || (!batch.Processing && batch.RemainingSeconds != 20f)) throw new InvalidDataException(ModText.T("Invalid legacy refinery countdown."));
        batch.RemainingSeconds *= Duration / 20f; batch.DurationSeconds = Duration;
    }
    /// <summary>
    /// A capacity of 100 at fraction 0.25 leaves 75 to pour. Bad saved values throw instead of
    /// clamping.
    /// </summary>
    public static float RemainingPourVolume(float capacity, float fraction)
    {
        if (!float.IsFinite(capacity) || capacity <= 0 || !float.IsFinite(fraction) || fraction is <0 or >1) throw new InvalidDataException(ModText.T("Invalid saved pouring volume."));
        return capacity * (1f - fraction);
    }
    /// <summary>
    /// A zero handle never counts as a match, even against another zero.
    /// </summary>
    internal static bool SameNativeTask(IntPtr expected, IntPtr current) => expected != IntPtr.Zero && expected == current;
    /// <summary>
    /// Checks the horizontal distance to the funnel axis within a fixed vertical band. With radius
    /// .06, x=.03 and z=.04 give .0025 ≤ .0036, which is inside.
    /// </summary>
    internal static bool OverFunnel(float x, float y, float z, float radius) =>
        float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z) && float.IsFinite(radius) && radius > 0 && y is >= -.02f and <= .65f && x*x + z*z <= radius*radius;
    /// <summary>
    /// Takes the smallest of the request, the available amount and the space left. Requested 30,
    /// available 50, capacity 100 at fraction .8 gives 20. Invalid input or a full vessel gives 0,
    /// never an exception.
    /// </summary>
    internal static float TransferVolume(float requested, float available, float capacity, float fraction)
    {
        if (!float.IsFinite(requested) || requested <= 0 || !float.IsFinite(available) || available <= 0 || !float.IsFinite(capacity) || capacity <= 0 || !float.IsFinite(fraction) || fraction is < 0 or >= 1) return 0;
        return Math.Min(requested, Math.Min(available, capacity * (1f - fraction)));
    }
    public static bool HasLiquid(float level) => float.IsFinite(level) && level > .0001f;
    internal static bool OutletReached(float level) => float.IsFinite(level) && level >= 1;
    public static float BatchProgress(float elapsed, float duration = Duration) => Math.Clamp(elapsed / duration, 0f, 1f);
    /// <summary>
    /// Maps the first 70% of the batch onto the 8-second startup clip. At 52.5 s it gives 4.
    /// </summary>
    public static float StartupTime(float elapsed, float duration = Duration) => Math.Clamp(elapsed / (ReagentStagingX*duration), 0f, 1f) * 8f;
    /// <summary>
    /// After 105 s the loop plays at half speed and wraps at 4. At 113 s this gives (8·.5) % 4 = 0.
    /// </summary>
    public static float LoopTime(float elapsed, float duration = Duration) => Math.Max(0f, elapsed - ReagentStagingX*duration) * .5f % 4f;
    /// <summary>
    /// Active from 34.5 s up to 132 s at the default duration.
    /// </summary>
    public static bool CoilActive(float elapsed, float duration = Duration) => BatchProgress(elapsed, duration) is >= .23f and < InflowEnd;
    public static float CoilTime(float elapsed, float duration = Duration) => Math.Max(0f, elapsed - .23f*duration) * .5f % 8f;
    /// <summary>
    /// At the default duration, 37.5 s + .25 s drip fall = 37.75 s.
    /// </summary>
    public static float FirstCenterImpact(float duration = Duration) => Math.Min(MethInflowStart, ReagentInflowStart) * duration + DripDuration;
    /// <summary>
    /// Output waits for the later inflow to land (39.25 s) and for the outlet start (96.25 s). The
    /// later of the two wins, here 96.25 s, so the first output drip lands at 96.5 s.
    /// </summary>
    public static float OutputReadyTime(float duration = Duration) => Math.Max(Math.Max(MethInflowStart, ReagentInflowStart) * duration + DripDuration, OutletFlowStart * duration);
    public static float FirstOutputImpact(float duration = Duration) => OutputReadyTime(duration) + DripDuration;
    internal static bool ReceiverReady(bool beaker, bool methArrived, bool reagentArrived, bool centerHasLiquid, bool outletReached) =>
        beaker && methArrived && reagentArrived && centerHasLiquid && outletReached;
    /// <summary>
    /// -1 means no ripple to draw.
    /// </summary>
    internal static float RippleSampleTime(float impactAge, bool active) =>
        active && float.IsFinite(impactAge) && impactAge >= 0 && impactAge < RippleDuration ? impactAge : -1f;
    /// <summary>
    /// Ramps linearly from 0 at the impact to 1 at the end. Elapsed 116.25, impact 96.5 and
    /// duration 150 give 19.75/53.5 ≈ .37. A NaN impact, or one at or after the end, gives 0.
    /// </summary>
    internal static float FillAfterImpact(float elapsed, float duration, float impactElapsed) =>
        float.IsFinite(impactElapsed) && duration > impactElapsed ? Math.Clamp((elapsed - impactElapsed) / (duration - impactElapsed), 0f, 1f) : 0f;
    /// <summary>
    /// The center flask runs from sample .24 up to 1 as it fills.
    /// </summary>
    internal static float CenterSampleTime(float elapsed, float duration, float impactElapsed) => .24f + .76f * FillAfterImpact(elapsed, duration, impactElapsed);
    public static float OutputProgress(float elapsed, float duration = Duration) => FillAfterImpact(elapsed, duration, FirstOutputImpact(duration));
    public static bool ReceiverFillNode(string name) =>
        name.Contains("_Receiver_Beaker_Contents") || name.Contains("_Receiver_Drip_SizeCorrection_") ||
        name is "Output_Drip_Travel_Range" or "Output_Liquid_Surface";
    internal static bool CenterFillNode(string name) =>
        name.EndsWith("_Conical_Flask_Contents", StringComparison.Ordinal) || name is "Center_Drip_Travel_Range" or "Center_Liquid_Surface" ||
        (name.Contains("_Drip_Conical_") && name.EndsWith("_SizeCorrection", StringComparison.Ordinal)) ||
        (name.Contains("_Magenta_Drip_Into_Center_") && name.EndsWith("_SizeCorrection", StringComparison.Ordinal));
    /// <summary>
    /// This overload derives the center and output times from the fixed impact times, not from a
    /// drip clock.
    /// </summary>
    public static float FillSampleTime(string name, float progress, float duration = Duration) =>
        FillSampleTime(name, progress, CenterSampleTime(progress * duration, duration, FirstCenterImpact(duration)), OutputProgress(progress * duration, duration));
    internal static float FillSampleTime(string name, float progress, float centerTime, float outputProgress)
    {
        // The clamp affects only the magenta and default branches. The receiver check comes first,
        // so a name matching both groups uses the receiver mapping.
        progress = Math.Clamp(progress, 0f, 1f);
        // The receiver runs from sample .64 to 1.
        if (ReceiverFillNode(name)) return .64f + .36f*outputProgress;
        if (CenterFillNode(name)) return centerTime;
        // Progress 0 gives .12 - .132, which clamps to 0. Progress .5 gives ≈ .538.
        if (name.EndsWith("_Magenta_Beaker_Contents", StringComparison.Ordinal)) return Math.Clamp(SourceDrainStart + (progress - SourceDrainStart) * ReagentEvaporationRate, 0f, 1f);
        return progress;
    }
    /// <summary>
    /// Returns the contents node whose heat drives this effect, or null. The magenta checks come
    /// before the generic "_Evaporation_" test, so a magenta evaporation node maps to the reagent
    /// beaker.
    /// </summary>
    public static string ThermalSource(string name) =>
        name.StartsWith("Native_Flame_Bake_", StringComparison.Ordinal) || name.Contains("_Vapor_First_Flask_") ? "Round_Flask_Contents" :
        name.Contains("_Active_Heat_Indicator_Reagent") || name.Contains("_Magenta_Boiling_Bubble_") || name.Contains("_Magenta_Evaporation_") ? "Magenta_Beaker_Contents" :
        name.Contains("_Active_Heat_Indicator_Main") || name.Contains("_Evaporation_") || name.Contains("_Vapor_Center_To_Condenser_") ? "Conical_Flask_Contents" : null;
    /// <summary>
    /// Center bubbles warm at 48% (72 s). The others warm at 12% (18 s).
    /// </summary>
    public static bool BubbleWarm(float elapsed, bool center, float duration = Duration) => BatchProgress(elapsed, duration) >= (center ? .48f : SourceDrainStart);
    /// <summary>
    /// Matches names that end in one of the prefixes followed by "1" or "2".
    /// </summary>
    public static bool LegacyDrop(string name) => new[]{"_Drip_Conical_","_Magenta_Drip_Into_Center_","_Drip_Receiver_"}.Any(prefix => name.EndsWith(prefix + "1", StringComparison.Ordinal) || name.EndsWith(prefix + "2", StringComparison.Ordinal));
    /// <summary>
    /// Rounds up, so 0.2 s shows 00:01. Values outside 0..duration are clamped.
    /// </summary>
    public static string Countdown(float remaining, float duration = Duration) => TimeSpan.FromSeconds(Math.Ceiling(Math.Clamp(remaining,0,duration))).ToString("mm\\:ss");
    /// <summary>
    /// A non-finite or non-positive delta is ignored, and the result never drops below zero.
    /// </summary>
    public static float Tick(float remaining, float delta, bool paused)
    {
        if (!paused) remaining = Math.Max(0, remaining - (float.IsFinite(delta) && delta > 0 ? delta : 0));
        return remaining;
    }
    public static bool ProcessVisuals(bool running, float elapsed, float duration) => running && float.IsFinite(elapsed) && ValidDuration(duration) && elapsed >= 0 && elapsed < duration;
    /// <summary>
    /// Allows ±0.1%: a required 10 accepts 9.99 through 10.01.
    /// </summary>
    public static bool PourComplete(float required, float accepted) => float.IsFinite(required) && required > 0 && float.IsFinite(accepted) && accepted >= required * .999f && accepted <= required * 1.001f;
    public static bool PremiumVariant(int inputQuality) => inputQuality == 3;
    /// <summary>
    /// The mounted beaker counts as an empty only while it holds no output.
    /// </summary>
    public static int BeakerSlotQuantity(RefinerySave state) => state.SpareBeakers + (state.Beaker && !state.HasOutput ? 1 : 0);
    /// <summary>
    /// A quantity of 3 mounts one beaker and keeps 2 spares. A quantity of 0 clears the receiver.
    /// </summary>
    public static void SetBeakerQuantity(RefinerySave state, int quantity)
    {
        Validate(state);
        if (state.Batch != null || state.HasOutput || quantity < 0 || quantity > BeakerStackLimit)
            throw new InvalidOperationException(ModText.T("Cannot change the empty beaker stack."));
        state.Beaker = quantity > 0; state.SpareBeakers = Math.Max(0, quantity - 1);
    }
    /// <summary>
    /// Discards any output with the mounted beaker, then promotes a spare if there is one.
    /// </summary>
    public static void RemoveBeaker(RefinerySave state)
    {
        Validate(state);
        if (state.Batch != null || !state.Beaker) throw new InvalidOperationException(ModText.T("The receiver cannot be removed yet."));
        state.HasOutput = false; state.Beaker = state.SpareBeakers > 0; state.SpareBeakers = Math.Max(0, state.SpareBeakers - 1);
    }
    internal static bool ShowStagedInputs(RefinerySave state, bool pouring, int outputQuantity) =>
        !pouring && state.Batch == null && !state.HasOutput && outputQuantity == 0;
    /// <summary>
    /// Space left in the stack is the limit minus the larger of quantity and the current slot
    /// count. Slot 3 with quantity 2 gives 7. A lock, a non-empty beaker, a batch or an output
    /// gives 0.
    /// </summary>
    public static int BeakerCapacity(RefinerySave state, int quantity, bool emptyBeaker, bool locked)
    {
        return !locked && emptyBeaker && quantity is >= 0 and <= BeakerStackLimit && state.Batch == null && !state.HasOutput ? Math.Max(0, BeakerStackLimit - Math.Max(quantity, BeakerSlotQuantity(state))) : 0;
    }
    /// <summary>
    /// Both inputs must be exactly full. A fraction of .999 is not enough.
    /// </summary>
    public static bool ReadyToProcess(RefineryBatch batch) => batch != null && !batch.Processing && batch.MethFraction == 1 && batch.ReagentFraction == 1;
    public static void BeginProcessing(RefinerySave state)
    {
        Validate(state);
        if (!ReadyToProcess(state.Batch)) throw new InvalidOperationException(ModText.T("Finish pouring both inputs first."));
        // Starts the countdown from the full duration.
        state.Batch!.RemainingSeconds = state.Batch.DurationSeconds; state.Batch.Processing = true;
    }
    /// <summary>
    /// Returns false instead of throwing when blocked or not ready. BeginProcessing can still throw
    /// if Validate rejects the state.
    /// </summary>
    internal static bool TryBeginProcessing(RefinerySave state, bool blocked)
    {
        if (blocked || !ReadyToProcess(state.Batch)) return false;
        BeginProcessing(state);
        return true;
    }
    /// <summary>
    /// Runs every step even when earlier ones throw. A failure inside report is swallowed too, so
    /// recovery continues.
    /// </summary>
    internal static void Recover(Action<string,Exception> report, params (string Name, Action Action)[] steps)
    {
        foreach ((string name, Action action) in steps)
            try { action(); } catch (Exception ex) { try { report(name, ex); } catch {} }
    }
    public static void Validate(RefinerySave state)
    {
        // Receiver rules: spares (at most 9) need a mounted beaker, output and batch each need
        // one, and output and batch never coexist.
        if (state == null || state.TargetQuality is <0 or>4 || state.SpareBeakers is <0 or >=BeakerStackLimit ||
            (!state.Beaker && state.SpareBeakers > 0) || ((state.HasOutput || state.Batch != null) && !state.Beaker) || (state.HasOutput && state.Batch != null))
                throw new InvalidDataException(ModText.T("Invalid refinery receiver state."));
        RefineryBatch? batch = state.Batch;
        StationInputReceipt? receipt = batch?.Inputs; receipt?.Validate(2);
        // The receipt must name inputs 0 and 1 with no order, each at the batch quantity.
        if (receipt != null && (!receipt.Indices.SequenceEqual(new[] { 0, 1 }) || receipt.Order.Length != 0 || receipt.Quantities.Any(q => q != batch!.Quantity)))
            throw new InvalidDataException(ModText.T("Invalid refinery input receipt."));
        // Trash release counts need a processing batch and a non-empty token. A non-empty token
        // must parse as an "N"-format Guid. An idle batch must show full remaining time, and a
        // processing one must have both inputs full.
        if (batch != null && (string.IsNullOrWhiteSpace(batch.InputId) || batch.InputId.Length > 160 || string.IsNullOrWhiteSpace(batch.OutputId) || batch.OutputId.Length > 160 ||
            batch.TrashBottlesReleased < 0 || batch.TrashBottlesReleased > batch.Quantity ||
            batch.TrashBeakersReleased < 0 || batch.TrashBeakersReleased > InputVesselWaste(batch) ||
            batch.ReusedReceiver && !batch.Processing ||
            (batch.TrashBottlesReleased > 0 || batch.TrashBeakersReleased > 0) && !batch.Processing ||
            batch.TrashToken == null || batch.TrashToken.Length > 0 && !Guid.TryParseExact(batch.TrashToken, "N", out _) ||
            (batch.TrashBottlesReleased > 0 || batch.TrashBeakersReleased > 0) && batch.TrashToken.Length == 0 ||
            batch.Quantity <= 0 || batch.Quantity > 1000 || batch.Quality is <1 or >4 || !ValidDuration(batch.DurationSeconds) || !float.IsFinite(batch.RemainingSeconds) || batch.RemainingSeconds < 0 || batch.RemainingSeconds > batch.DurationSeconds || !float.IsFinite(batch.MethFraction) || batch.MethFraction is <0 or >1 ||
            !float.IsFinite(batch.ReagentFraction) || batch.ReagentFraction is <0 or>1 || (batch.Processing && (batch.MethFraction != 1 || batch.ReagentFraction != 1)) || (!batch.Processing && batch.RemainingSeconds != batch.DurationSeconds)))
                throw new InvalidDataException(ModText.T("Invalid refinery batch."));
    }
}

/// <summary>
/// Emits drips at a real-time interval while the batch is active, from start·duration onward. New
/// drips stop at end·duration. Each drip falls .25 s, and the first landing is converted to
/// batch-elapsed time.
/// </summary>
public sealed class RefineryDripClock
{
    private readonly float _start,_end,_interval;
    /// <summary>
    /// NaN means no drip is scheduled. -1 means no prior sample.
    /// </summary>
    private float _nextRealTime=float.NaN,_lastElapsed=-1f,_lastRealTime=-1f;
    private float _startedAt=float.NaN,_impactAt=float.NaN;
    public float FirstImpactElapsed { get; private set; } = float.NaN;
    public bool HasImpacted => float.IsFinite(FirstImpactElapsed);
    public float ImpactAge { get; private set; } = -1f;
    public RefineryDripClock(float start,float end,float interval){_start=start;_end=end;_interval=interval;}
    /// <summary>
    /// Can restore a saved first-impact time, so fills resume after a reload.
    /// </summary>
    internal void Reset(float restoredImpactElapsed=float.NaN)
    {
        _startedAt=_nextRealTime=_impactAt=float.NaN;_lastElapsed=_lastRealTime=-1f;
        FirstImpactElapsed=restoredImpactElapsed;ImpactAge=-1f;
    }
    public float Sample(float elapsed,float realTime,bool active,float duration=RefineryRules.Duration,bool sourceAvailable=true)
    {
        // Invalid input clears everything, including the recorded first impact.
        if (!float.IsFinite(elapsed) || !float.IsFinite(realTime) || !float.IsFinite(duration) || duration <= 0) { Reset(); return -1f; }
        float beginning=_start*duration;
        // Time running backwards resets the clock and forgets the first impact.
        if (elapsed < _lastElapsed || realTime < _lastRealTime) Reset();
        float previousElapsed=_lastElapsed,previousRealTime=_lastRealTime;
        _lastElapsed=elapsed;_lastRealTime=realTime;ImpactAge=-1f;
        // Outside the window, only the in-flight drip is dropped. The first impact is kept.
        if (!active || elapsed < beginning || elapsed >= duration) { _startedAt=_nextRealTime=_impactAt=float.NaN; return -1f; }
        if (float.IsFinite(_startedAt) && realTime>=_startedAt+.25f)
        {
            _impactAt=_startedAt+.25f;
            // Interpolates between samples. Previous real 10.0 at elapsed 50, now real 10.5 at
            // elapsed 50.5, landing at 10.2: ratio .4 gives 50.2.
            if (!HasImpacted) { float ratio=realTime>previousRealTime?Math.Clamp((_impactAt-previousRealTime)/(realTime-previousRealTime),0,1):1; FirstImpactElapsed=previousElapsed+(elapsed-previousElapsed)*ratio; }
            _startedAt=float.NaN;
        }
        // The interval is measured from the last drip start. Without a source, no new drip begins.
        if (sourceAvailable && elapsed<_end*duration && (!float.IsFinite(_nextRealTime)||realTime>=_nextRealTime)) {_startedAt=realTime;_nextRealTime=realTime+_interval;}
        if (float.IsFinite(_impactAt)) ImpactAge=realTime-_impactAt;
        float age = realTime-_startedAt;
        // Returns the fall age in [0, .25), or -1 when nothing is falling.
        return float.IsFinite(age)&&age>=0&&age<.25f?age:-1f;
    }
}
