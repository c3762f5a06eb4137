/*
 * Builds, without changing the save, the progress a "missioncomplete" console command applies. It
 * validates the current unlock, copies the tutorial map with the completion flag set, and returns
 * both with the unlock marked invited, installed and registered.
 */
namespace BrateVo;

internal static class SonMissionCompleteRules
{
    internal static bool Matches(System.Collections.Generic.IReadOnlyList<string> args) =>
        args.Count == 1 && string.Equals(args[0], "missioncomplete", System.StringComparison.OrdinalIgnoreCase);

    internal static Completion Plan(SonSave save, long gameMinute)
    {
        SonUnlockRules.Validate(save.Unlock);
        if (gameMinute < 0) throw new System.ArgumentOutOfRangeException(nameof(gameMinute));
        // Setting the flag on a copy leaves the caller's save untouched until it applies the
        // returned Completion; an existing key is overwritten, not added again.
        var tutorials = new System.Collections.Generic.Dictionary<string, int>(save.Tutorials)
        { ["son.missions.completed"] = 1 };
        // The limit is checked after the flag is added, so a map of 128 entries without the flag
        // fails at 129.
        if (tutorials.Count > 128) throw new System.InvalidOperationException(ModText.T("SON mission progress is full. No progress was changed."));
        var unlock = save.Unlock with
        {
            QualifiedAtMinute = save.Unlock.QualifiedAtMinute ?? gameMinute,
            Invited = true,
            PhoneInstalled = true,
            Registered = true
        };
        return new Completion(tutorials, unlock);
    }

    internal sealed record Completion(
        System.Collections.Generic.Dictionary<string, int> Tutorials,
        SonUnlockProgress Unlock);
}
