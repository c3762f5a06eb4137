/*
 * Tracks the current save by reference and bumps a generation whenever it changes or is cleared.
 * Work tagged with an older generation, or arriving after a clear, is rejected.
 */
namespace BrateVo;

internal sealed class SonPhoneSession
{
    private object _save;

    internal int Generation { get; private set; }

    internal bool Observe(object save)
    {
        // Because the field is typed as object, this is a reference comparison, so the same save
        // does not bump the generation.
        if (_save == save) return false;
        _save = save;
        Generation++;
        return true;
    }

    internal bool Accepts(int generation)
        => _save != null && generation == Generation;

    internal void Clear()
    {
        _save = null;
        Generation++;
    }
}
