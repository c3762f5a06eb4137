/*
 * Converts cycle progress into a 24 s demo timeline and derives colour and fill fractions from
 * that time. Inactive stations sit at 2 s; complete ones sit at the end.
 */
namespace BrateVo;

internal static class MethMixerPresentation
{
    internal const float DemoDuration = 24f;

    internal static float DemoTime(double elapsed, double duration, bool active,
        bool complete)
    {
        if (complete)
            return DemoDuration;
        if (!active)
            return 2f;
        // Non-finite or non-positive input yields 0. Otherwise, progress is clamped to 0–1 and
        // scaled, so half progress gives 12.
        return !double.IsFinite(elapsed) || !double.IsFinite(duration) ||
            duration <= 0d
                ? 0f
                : (float)(Math.Clamp(elapsed / duration, 0d, 1d) * DemoDuration);
    }

    internal static float RedFraction(float time)
        => Math.Clamp((time - 10f) / 6f, 0f, 1f);

    internal static float ReinsertTransfer(float time)
        => Math.Clamp(time - 0.5f, 0f, 1f);

    /// <summary>
    /// The base fills to 0.55 during transfer, holds, rises to full from 10 to 16 s, then empties
    /// from 16 to 21 s.
    /// </summary>
    internal static float ReinsertBaseFill(float time) => time switch
    {
        < 2f => ReinsertTransfer(time) * 0.55f,
        < 10f => 0.55f,
        < 16f => 0.55f + 0.45f * RedFraction(time),
        _ => Math.Clamp((21f - time) / 5f, 0f, 1f),
    };
}
