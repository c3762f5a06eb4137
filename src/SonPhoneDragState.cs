/*
 * Keeps the drag source last seen over the target. A cancellation is accepted once, and only when
 * it comes from that same source.
 */
namespace BrateVo;

/// <summary>Ignores native drags that began on neighboring phone apps.</summary>
internal sealed class SonPhoneDragState
{
    internal long NativeSource { get; private set; }

    internal void Observe(long source, bool overTarget)
        => NativeSource = overTarget ? source : 0;

    internal bool TakeCancellation(long currentSource)
    {
        var accepted = NativeSource != 0 && NativeSource == currentSource;
        // This is cleared on every call, so a repeated cancellation is refused.
        NativeSource = 0;
        return accepted;
    }
}
