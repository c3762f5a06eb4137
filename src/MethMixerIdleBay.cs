/*
 * Animates one vial bay while the station is idle, using two 0–1 progress values: a door that
 * opens in 0.5 s, then an insert or remove travel of 1.5 s, after which the door closes again.
 * Advance restarts the motion whenever presence flips. Reset snaps straight to a closed, resting
 * state.
 */
namespace BrateVo;

internal sealed class MethMixerIdleBay
{
    internal float Door { get; private set; }
    internal float Inserted { get; private set; }
    internal bool Removing { get; private set; }
    internal bool Opening => _moving;
    /// <summary>
    /// The bay also counts as visible when an insertion has fully opened the door but travel has
    /// not started yet.
    /// </summary>
    internal bool Visible => Inserted > 0f || (_moving && _target && Door >= 1f);
    bool _moving;
    bool _target;

    internal bool Settled(bool present) =>
        !_moving && Door == 0f && _target == present &&
        Inserted == (present ? 1f : 0f);

    internal void Reset(bool present)
    {
        Door = 0f;
        Inserted = present ? 1f : 0f;
        _target = present;
        Removing = false;
        _moving = false;
    }

    internal void Advance(bool present, float delta)
    {
        if (present != _target)
        {
            _target = present;
            _moving = true;
            Removing = !present;
        }

        if (!float.IsFinite(delta) || delta <= 0f)
            return;

        if (_moving)
        {
            // Example: Door 0 and delta 0.3 give open 0.3 and Door 0.6, and nothing is left for
            // travel.
            var open = Math.Min(delta, (1f - Door) * 0.5f);
            Door = Math.Min(1f, Door + open / 0.5f);
            delta -= open;
            if (Door < 1f)
                return;

            var room = _target ? 1f - Inserted : Inserted;
            var travel = Math.Min(delta, room * 1.5f);
            Inserted = Math.Clamp(
                Inserted + (_target ? 1f : -1f) * travel / 1.5f, 0f, 1f);
            delta -= travel;
            if (travel < room * 1.5f)
                return;

            Inserted = _target ? 1f : 0f;
            _moving = false;
        }

        // Any time left after travel ends, or the whole delta when nothing is moving, closes the
        // door at the opening rate.
        Door = Math.Max(0f, Door - delta / 0.5f);
    }
}
