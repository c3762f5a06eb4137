/*
 * Cue helpers built on bitmasks: one bit per cue, a test for looping cues, per-station timelines
 * that pick the active cues, and the sound file name for each cue.
 */
using System;

namespace BrateVo;

internal static class StationSoundRules
{
    /// <summary>
    /// Returns true for every cue except the four listed.
    /// </summary>
    internal static bool IsLoop(StationSoundCue cue) => cue is not
        StationSoundCue.CokeLoop and not StationSoundCue.CrankLoop and not StationSoundCue.MjLoop and not StationSoundCue.Spore;

    internal static uint Bit(StationSoundCue cue) => 1U << (int)cue;

    /// <summary>
    /// The windows are Processor for 2 to 6, Stir for 6 to 16 and Pour strictly between 16 and 21.
    /// At exactly 16 no cue is set.
    /// </summary>
    internal static uint Crank(double time, bool active) => active
        ? (time >= 2 && time < 6 ? Bit(StationSoundCue.Processor) : 0) |
          (time >= 6 && time < 16 ? Bit(StationSoundCue.Stir) : 0) |
          (time is > 16 and < 21 ? Bit(StationSoundCue.Pour) : 0)
        : 0;

    internal static uint MaryJane(ReGenePhase? phase) => phase switch
    {
        ReGenePhase.Processor => Bit(StationSoundCue.Processor),
        ReGenePhase.Reaction => Bit(StationSoundCue.Stir),
        ReGenePhase.SeedTreatment or ReGenePhase.Processing => Bit(StationSoundCue.Pump),
        _ => 0,
    };

    /// <summary>
    /// Frame windows: Inject from 40 to 88, Processor together with Stir from 112 to 340, and Draw
    /// from 377 to 458, each end exclusive.
    /// </summary>
    internal static uint Spores(float frame, bool active) => active
        ? (frame >= 112 && frame < 340 ? Bit(StationSoundCue.Processor) | Bit(StationSoundCue.Stir) : 0) |
          (frame >= 40 && frame < 88 ? Bit(StationSoundCue.Inject) : 0) |
          (frame >= 377 && frame < 458 ? Bit(StationSoundCue.Draw) : 0)
        : 0;

    /// <summary>
    /// Processor, Stir and Boil share the "boil" file, and every other cue uses its lowercase name.
    /// </summary>
    internal static string File(StationSoundCue cue) => cue is StationSoundCue.Processor or StationSoundCue.Stir or StationSoundCue.Boil
        ? "boil"
        : cue.ToString().ToLowerInvariant();
}
