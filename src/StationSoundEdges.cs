/*
 * Turns successive station state samples into a bitmask of cues to fire on transitions: completion
 * turning on, the contents value changing, and ingredient movement stopping.
 */
namespace BrateVo;

internal sealed class StationSoundEdges
{
    private bool _initialized, _complete, _ingredientMoving;
    private ulong _contents;

    internal uint Sample(bool blocked, bool complete, ulong contents, bool ingredientMoving = false)
    {
        uint rising = 0;
        // The first sample only records state. A blocked sample also updates state without
        // emitting, so a change made while blocked is never played later.
        if (_initialized && !blocked)
        {
            if (complete && !_complete) rising |= StationSoundRules.Bit(StationSoundCue.Complete);
            if (contents != _contents) rising |= StationSoundRules.Bit(StationSoundCue.Glass);
            if (_ingredientMoving && !ingredientMoving) rising |= StationSoundRules.Bit(StationSoundCue.Latch);
        }
        _initialized = true;
        _complete = complete;
        _contents = contents;
        _ingredientMoving = ingredientMoving;
        return rising;
    }
}
