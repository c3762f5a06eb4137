/*
 * Dispatches a fixed, non-empty set of jobs round-robin, one per Tick, spacing dispatches so each
 * job comes up once per ten-second cycle. A job with Steps is advanced one enumerator step per
 * Tick and holds the rotation until its enumerator ends, fails or is skipped. Each dispatch is
 * timed with the millisecond clock. Slow or failing jobs build up counts that reach the report
 * callback under both a per-job and a global throttle. Start must be called before Tick does
 * anything.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;

namespace BrateVo;

/// <summary>
/// Runs recurring jobs one at a time, spacing dispatches evenly across a fixed
/// cycle and reporting slow or failing jobs at a throttled rate.
/// </summary>
internal sealed class MaintenanceScheduler
{
    /// <summary>
    /// Run is used when Steps is null; otherwise Steps is called to create a fresh enumerator
    /// whenever none is active, though the constructor still requires a non-null Run. A CanRun
    /// returning false skips that dispatch.
    /// </summary>
    internal sealed record Job(
        string Name,
        Action Run,
        Func<bool>? CanRun = null,
        Func<IEnumerator>? Steps = null);

    /// <summary>
    /// Counts cover only the interval since the job's previous report, because Tick zeroes them
    /// after building one; LastMilliseconds is the dispatch that triggered the report.
    /// </summary>
    internal sealed record Report(
        string Name,
        long Runs,
        long SlowRuns,
        long Failures,
        double LastMilliseconds,
        double PeakMilliseconds,
        Exception? LastFailure);

    private sealed class State
    {
        internal readonly Job Job;
        internal long Runs;
        internal long SlowRuns;
        internal long Failures;
        internal double PeakMilliseconds;
        internal Exception? LastFailure;
        /// <summary>
        /// Negative infinity lets a job's first slow or failing run report at once, subject only to
        /// the global throttle.
        /// </summary>
        internal double NextDiagnosticMilliseconds = double.NegativeInfinity;

        internal State(Job job)
        {
            Job = job;
        }
    }

    internal const double CycleSeconds = 10d;
    internal const double SlowJobMilliseconds = 8d;
    internal const double JobDiagnosticSeconds = 60d;
    internal const double GlobalDiagnosticSeconds = 5d;

    private readonly State[] _jobs;
    private readonly Action<Report> _report;
    /// <summary>
    /// Clock used for timing jobs and throttling reports, in milliseconds; it is separate from the
    /// seconds passed to Start and Tick.
    /// </summary>
    private readonly Func<double> _milliseconds;
    /// <summary>
    /// Seconds between dispatches: with 4 jobs it is 10 / 4 = 2.5, so each job runs once per
    /// 10-second cycle.
    /// </summary>
    private readonly double _spacing;
    private double _nextDue;
    private double _lastNow;
    private int _nextJob;
    private bool _running;
    private bool _executing;
    /// <summary>
    /// While set, Tick keeps dispatching this job with its saved enumerator instead of advancing
    /// _nextJob.
    /// </summary>
    private State? _active;
    private IEnumerator? _steps;
    private double _nextDiagnosticMilliseconds = double.NegativeInfinity;
    private double _lastDispatch = double.NegativeInfinity;

    internal MaintenanceScheduler(
        IEnumerable<Job> jobs, Action<Report> report, Func<double>? milliseconds = null)
    {
        _jobs = jobs.Select(job => new State(job)).ToArray();
        if (_jobs.Length == 0 || _jobs.Any(s =>
            string.IsNullOrWhiteSpace(s.Job.Name) || s.Job.Run is null))
            throw new ArgumentException("Maintenance requires named jobs.", nameof(jobs));
        _report = report ?? throw new ArgumentNullException(nameof(report));
        _milliseconds = milliseconds ??
            (() => Stopwatch.GetTimestamp() * (1000d / Stopwatch.Frequency));
        _spacing = CycleSeconds / _jobs.Length;
    }

    internal void Start(double now)
    {
        if (!double.IsFinite(now))
            throw new ArgumentOutOfRangeException(nameof(now));
        ClearSteps();
        _running = true;
        _nextJob = 0;
        _lastNow = now;
        _lastDispatch = double.NegativeInfinity;
        // The first dispatch waits a full cycle: Start(100) makes the first job due at 110.
        _nextDue = now + CycleSeconds;
    }

    internal void Stop()
    {
        _running = false;
        ClearSteps();
    }

    private void ClearSteps()
    {
        var steps = _steps;
        _steps = null;
        _active = null;
        try { (steps as IDisposable)?.Dispose(); }
        catch { /* Unity iterator teardown is best-effort. */ }
    }

    internal bool Tick(double now)
    {
        // _executing rejects Tick calls made from inside a running job.
        if (!_running || _executing || !double.IsFinite(now))
            return false;
        // A clock that moved backwards restarts the schedule, dropping any enumerator in progress
        // and waiting a full cycle again.
        if (now < _lastNow) { Start(now); return false; }
        _lastNow = now;
        // The _lastDispatch check keeps a stepped job, whose next step is due at the same now,
        // from running twice for one timestamp.
        if (now < _nextDue || now <= _lastDispatch)
            return false;

        var state = _active ?? _jobs[_nextJob];
        if (_active is null)
            _nextJob = (_nextJob + 1) % _jobs.Length;
        _lastDispatch = now;
        // The slot and rotation position are used up here, so a dispatch that CanRun skips still
        // consumes them.
        _nextDue = now + _spacing;

        _executing = true;
        var before = _milliseconds();
        Exception? failure = null;
        try
        {
            // A false CanRun also drops a stepped job's enumerator and returns before the timing
            // and counters below, so skips never count as runs.
            if (state.Job.CanRun?.Invoke() == false)
            {
                ClearSteps();
                return false;
            }
            else if (state.Job.Steps is null)
                state.Job.Run();
            else
            {
                _steps ??= state.Job.Steps();
                _active = state;
                var steps = _steps;
                var more = steps.MoveNext();
                // The enumerator is kept or finished only if the step did not call Stop or Start,
                // which would already have cleared or replaced it.
                if (_running && ReferenceEquals(_steps, steps))
                {
                    // Further steps make the job due immediately, so the next Tick with a later
                    // time continues it.
                    if (more) _nextDue = now;
                    else ClearSteps();
                }
            }
        }
        catch (Exception error)
        {
            failure = error;
            ClearSteps();
        }
        finally { _executing = false; }
        var after = _milliseconds();
        // Clamped at zero in case the clock returns a smaller value after the run.
        var elapsed = Math.Max(0d, after - before);

        state.Runs++;
        state.PeakMilliseconds = Math.Max(state.PeakMilliseconds, elapsed);
        // Each step of a stepped job is timed and counted as a run of its own.
        if (elapsed >= SlowJobMilliseconds) state.SlowRuns++;
        if (failure is not null)
        {
            state.Failures++;
            state.LastFailure = failure;
        }

        // A report needs at least one slow or failed run since the last one and both throttles
        // expired. Example: job A reports at 1000 ms, so A waits until 61000 ms and every job
        // until 6000 ms.
        if ((state.SlowRuns > 0 || state.Failures > 0) &&
            after >= state.NextDiagnosticMilliseconds &&
            after >= _nextDiagnosticMilliseconds)
        {
            var report = new Report(state.Job.Name, state.Runs, state.SlowRuns,
                state.Failures, elapsed, state.PeakMilliseconds, state.LastFailure);
            state.NextDiagnosticMilliseconds = after + JobDiagnosticSeconds * 1000d;
            _nextDiagnosticMilliseconds = after + GlobalDiagnosticSeconds * 1000d;
            state.Runs = state.SlowRuns = state.Failures = 0;
            state.PeakMilliseconds = 0;
            state.LastFailure = null;
            try { _report(report); } catch { /* Diagnostics must never fault Unity. */ }
        }
        return true;
    }
}
