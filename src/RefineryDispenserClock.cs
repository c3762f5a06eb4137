/*
 * Animates a refinery's beaker dispenser from successive RefinerySave snapshots. Tick compares
 * each snapshot with the beaker flag and spare count it remembered, starts a Load, Restock or
 * Unload cycle with Time reset to zero when they differ, then advances Time until the cycle's
 * Duration and falls back to Idle. The visual properties (heights, gate, arm, visibility, motion
 * flags) are read after Tick and are pure functions of Cycle, Time and the remembered counts.
 * Clink is a one-tick pulse raised when Time passes a beaker arrival, settle or release instant.
 */
namespace BrateVo;

sealed class RefineryDispenserClock
{
    internal RefineryDispenserCycle Cycle { get; private set; }
    internal bool Feeding => Cycle != RefineryDispenserCycle.Idle;
    internal bool Clink { get; private set; }
    internal int PreviousSpares { get; private set; }
    /// <summary>
    /// Starts at the full cycle length so an idle clock reads as finished.
    /// </summary>
    internal float Time { get; private set; } = RefineryDispenserRules.CycleSeconds;
    bool _initialized, _beaker;
    int _spares;
    /// <summary>
    /// Spares gained by a restock: PreviousSpares is fixed at cycle start while _spares follows the
    /// save every tick.
    /// </summary>
    int Added => _spares - PreviousSpares;
    /// <summary>
    /// Loading brings in the beaker plus every spare; with 2 spares this is LoadSeconds(3).
    /// </summary>
    float LoadDuration => RefineryDispenserRules.LoadSeconds(_spares + 1);
    bool Loading => Cycle == RefineryDispenserCycle.Load && Time < LoadDuration;
    /// <summary>
    /// During Load the feed phase begins only after LoadDuration, so it reads 0 until the arrivals
    /// finish.
    /// </summary>
    internal float FeedTime => Cycle == RefineryDispenserCycle.Load ? Math.Max(0, Time - LoadDuration) : Time;
    internal float Duration => Cycle switch
    {
        RefineryDispenserCycle.Load => LoadDuration + RefineryDispenserRules.CycleSeconds,
        RefineryDispenserCycle.Restock => RefineryDispenserRules.LoadSeconds(Added),
        _ => RefineryDispenserRules.CycleSeconds,
    };
    internal bool ReceiverVisible => Cycle is RefineryDispenserCycle.Idle or RefineryDispenserCycle.Restock || FeedTime >= RefineryDispenserRules.Settle;
    internal bool MovingVisible => Cycle is RefineryDispenserCycle.Load or RefineryDispenserCycle.Unload && FeedTime < RefineryDispenserRules.Settle;
    internal float MovingHeight => Loading ? RefineryDispenserRules.IncomingHeight(0, Time, 0) : 0;
    internal float MovingX => RefineryDispenserRules.FeedX - RefineryDispenserRules.Stroke * RefineryDispenserRules.Push(FeedTime);
    internal float Arm => Cycle is RefineryDispenserCycle.Idle or RefineryDispenserCycle.Restock || Loading ? 0 : RefineryDispenserRules.Arm(FeedTime);
    internal float Gate
    {
        get
        {
            if (Cycle == RefineryDispenserCycle.Restock) return PreviousSpares == 0 ? RefineryDispenserRules.LoadGate(Time) : 0;
            if (Loading) return RefineryDispenserRules.LoadGate(Time);
            return Feeding && _spares > 0 ? RefineryDispenserRules.Gate(FeedTime) : 0;
        }
    }
    internal bool ArmMoving => Cycle == RefineryDispenserCycle.Restock
        ? PreviousSpares == 0 && RefineryDispenserRules.LoadGateMoving(Time)
        : Loading
            ? RefineryDispenserRules.LoadGateMoving(Time)
            : Feeding && RefineryDispenserRules.ArmMoving(FeedTime, _spares > 0);
    internal bool Sliding => Cycle is RefineryDispenserCycle.Load or RefineryDispenserCycle.Unload && !Loading && RefineryDispenserRules.Sliding(FeedTime);
    /// <summary>
    /// In Load slot 0 of the stagger is the beaker, so spare i shows at (i + 1) * LoadStagger; in
    /// Restock old spares stay shown and new ones stagger from their own offset, e.g. with 2
    /// previous spares, index 3 shows at 1 * LoadStagger.
    /// </summary>
    internal bool StockVisible(int index) => index < _spares &&
        (Cycle != RefineryDispenserCycle.Load || Time >= (index + 1) * RefineryDispenserRules.LoadStagger)
        && (Cycle != RefineryDispenserCycle.Restock || index < PreviousSpares || Time >= (index - PreviousSpares) * RefineryDispenserRules.LoadStagger);

    internal float StockHeight(int index)
    {
        if (Loading) return RefineryDispenserRules.IncomingHeight(index + 1, Time, RefineryDispenserRules.UpperHeight + index * RefineryDispenserRules.NestPitch);
        float baseline = RefineryDispenserRules.StockHeight(index, false, 0);
        if (Cycle == RefineryDispenserCycle.Restock) return index < PreviousSpares ? baseline : RefineryDispenserRules.IncomingHeight(index - PreviousSpares, Time, baseline);
        return RefineryDispenserRules.StockHeight(index, Cycle is RefineryDispenserCycle.Load or RefineryDispenserCycle.Unload, FeedTime);
    }

    /// <summary>
    /// True once initialized when a beaker sits idle (no output, no batch) and either it was absent
    /// before or the spare count changed.
    /// </summary>
    internal bool Pending(RefinerySave state) => _initialized && state.Beaker && !state.HasOutput && state.Batch is null && (!_beaker || state.SpareBeakers != _spares);

    internal void Tick(RefinerySave state, float delta, bool paused)
    {
        // Cleared every tick so a clink lasts a single tick.
        Clink = false;
        if (!_initialized)
        {
            // The first tick only records the save, so a state already present at startup plays no
            // animation.
            _initialized = true;
            _beaker = state.Beaker;
            _spares = state.SpareBeakers;
            return;
        }
        if (Pending(state))
        {
            PreviousSpares = _beaker ? _spares : 0;
            // No beaker before means Load; more spares means Restock; any other count change means
            // Unload.
            Cycle = !_beaker ? RefineryDispenserCycle.Load : state.SpareBeakers > _spares ? RefineryDispenserCycle.Restock : RefineryDispenserCycle.Unload;
            Time = 0;
        }
        // Recorded after the comparison so Pending stays false until the save changes again.
        _beaker = state.Beaker;
        _spares = state.SpareBeakers;
        // Output, a running batch or a missing beaker force Idle with a finished clock.
        if (!state.Beaker || state.HasOutput || state.Batch is not null)
        {
            Cycle = RefineryDispenserCycle.Idle;
            Time = RefineryDispenserRules.CycleSeconds;
            return;
        }
        if (!Feeding || paused) return;
        // Duration is captured before Time moves, and previous lets Crossed detect any instant
        // passed during this step.
        float previous = Time, Duration = this.Duration;
        bool Crossed(float at) => previous < at && Time >= at;
        // Non-finite or non-positive deltas add nothing, and Time never passes Duration.
        Time = Math.Min(Duration, Time + (float.IsFinite(delta) && delta > 0 ? delta : 0));
        // One possible clink per arriving item: the beaker plus spares for Load, only the added
        // spares for Restock.
        if (Cycle is RefineryDispenserCycle.Load or RefineryDispenserCycle.Restock)
            for (int index = 0; index < (Cycle == RefineryDispenserCycle.Load ? _spares + 1 : Added); index++)
                Clink |= Crossed(RefineryDispenserRules.Arrival(index));
        if (Cycle is RefineryDispenserCycle.Load or RefineryDispenserCycle.Unload)
        {
            float start = Cycle == RefineryDispenserCycle.Load ? LoadDuration : 0;
            // The release clink needs spares to release; Load offsets both instants by the loading
            // phase.
            Clink |= Crossed(start + RefineryDispenserRules.Settle) || _spares > 0 && Crossed(start + RefineryDispenserRules.ReleaseEnd);
        }
        if (Time >= Duration) Cycle = RefineryDispenserCycle.Idle;
    }
}
