/*
 * Handles the RV in the Welcome to Hyland Point quest once progression is active and the story has
 * been marked skipped. Each Update rebinds to the current SleepController and runs cleanup while a
 * sleep is in progress. It then extinguishes the fire if cleanup is pending or already recorded,
 * and then may trigger the explosion. Extinguishing relies on RV.OnSleep to deactivate the fire
 * effects and records a flag in the save's Tutorials map. Two Harmony prefixes block both
 * explosion entry points when the config disables the explosion.
 */
using HarmonyLib;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace BrateVo;

internal static class SonRVHandoff
{
    /// <summary>
    /// Save key in Tutorials; once present, Completed never triggers an explosion again and
    /// Extinguish keeps clearing fire effects on every Update.
    /// </summary>
    internal const string FireExtinguished = "son.story.rv.fireout";
    static Il2CppScheduleOne.GameTime.SleepController? _sleep;
    static Il2CppSystem.Action? _onSleep;
    static bool _cleanupPending;
    /// <summary>
    /// Incremented on every detach, so a sleep handler created under an older generation turns into
    /// a no-op.
    /// </summary>
    static int _generation;
    static bool Enabled => SonProgression.Active && SonService.Save.Tutorials.ContainsKey("son.story.skipped");

    internal static void Completed(Quest mission)
    {
        // Nothing happens while a save is in progress, while time scale is zero, or after the fire
        // was recorded as extinguished.
        if (!ModConfig.Settings.EnableRVExplosion || !Enabled || SonTransactions.Saving || UnityEngine.Time.timeScale == 0f || SonService.Save.Tutorials.ContainsKey(FireExtinguished)) return;
        BindSleep(); if (_sleep?.IsSleepInProgress == true) return;
        var welcome = mission.TryCast<Quest_WelcomeToHylandPoint>();
        // Only a completed quest whose RV exists, is not destroyed and has not yet exploded is
        // blown up.
        if (welcome?.State != EQuestState.Completed || welcome.RV == null || welcome.RV.IsDestroyed || welcome.RV._exploded) return;
        welcome.BlowupRV();
        BrateVoMod.Log.Msg("SON restored the native RV explosion after Welcome to Hyland Point completion.");
    }

    internal static void Update()
    {
        if (!Enabled) return; BindSleep(); if (_sleep?.IsSleepInProgress == true) RequestCleanup();
        var welcome = Welcome(); if (welcome == null) return;
        // Extinguish runs before Completed, so a recorded flag clears any effects before the
        // explosion check, which then returns early on that flag.
        Extinguish(welcome); Completed(welcome);
    }

    static Quest_WelcomeToHylandPoint? Welcome()
    {
        var manager = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Quests.QuestManager>.Instance;
        if (manager == null) return null;
        var quests = manager.DefaultQuests; if (quests == null) return null;
        // Picks the first default quest that casts to the Welcome type, or null if none does.
        return quests.ToArray().Select(q => q?.TryCast<Quest_WelcomeToHylandPoint>()).FirstOrDefault(q => q != null);
    }

    static void BindSleep()
    {
        var next = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.GameTime.SleepController>.Instance;
        // Comparing native pointers keeps an unchanged controller bound; when both are null this
        // also returns.
        if (_sleep?.Pointer == next?.Pointer) return;
        DetachSleep(); if (next == null) return;
        _sleep = next; var generation = _generation;
        // The handler captures the generation and controller at bind time, so a handler left on a
        // replaced controller ignores sleep events.
        _onSleep = new Action(() =>
        {
            if (generation == _generation && _sleep?.Pointer == next.Pointer) SonProgressionHooks.Safe(RequestCleanup);
        });
        // If either subscription throws, DetachSleep removes whatever was added before the
        // exception is rethrown.
        try { next.OnSleepStart += _onSleep; next.OnSleepEnd += _onSleep; }
        catch { DetachSleep(); throw; }
    }

    static void RequestCleanup()
    {
        if (!Enabled) return;
        var mission = Welcome();
        // Cleanup only applies once the RV has exploded or been destroyed. The pending flag lets
        // Extinguish run before the save flag exists.
        if (mission?.State != EQuestState.Completed || mission.RV == null || (!mission.RV._exploded && !mission.RV.IsDestroyed)) return;
        _cleanupPending = true;
        Extinguish(mission);
    }

    static void Extinguish(Quest_WelcomeToHylandPoint welcome)
    {
        if (SonTransactions.Saving || welcome.State != EQuestState.Completed || welcome.RV == null || (!welcome.RV._exploded && !welcome.RV.IsDestroyed) ||
            (!_cleanupPending && !SonService.Save.Tutorials.ContainsKey(FireExtinguished))) return;
        var container = welcome.RV.FXContainer; if (container == null) return;
        // OnSleep is expected to deactivate the FX container. If it is still active afterwards,
        // the method throws and leaves _cleanupPending set.
        if (container.gameObject.activeSelf) welcome.RV.OnSleep();
        if (container.gameObject.activeSelf) throw new InvalidOperationException(ModText.T("RV fire cleanup did not finish."));
        // The flag is written and change notification raised only the first time.
        if (!SonService.Save.Tutorials.ContainsKey(FireExtinguished)) { SonService.Save.Tutorials[FireExtinguished] = 1; SonService.NotifyChanged(); }
        _cleanupPending = false;
    }

    static void DetachSleep()
    {
        // Fields are cleared and the generation bumped before unsubscribing, so a failed removal
        // is only reported and does not leave stale state.
        var sleep = _sleep; var action = _onSleep; _sleep = null; _onSleep = null; _generation++;
        if (sleep == null || action == null) return;
        try { sleep.OnSleepStart -= action; } catch (Exception e) { SonProgressionHooks.Report("RV sleep-start cleanup", e); }
        try { sleep.OnSleepEnd -= action; } catch (Exception e) { SonProgressionHooks.Report("RV sleep-end cleanup", e); }
    }

    internal static void Clear() { DetachSleep(); _cleanupPending = false; }
}

[HarmonyPatch(typeof(Quest_WelcomeToHylandPoint), nameof(Quest_WelcomeToHylandPoint.BlowupRV))]
internal static class SonStoryRVExplosion
{
    /// <summary>
    /// Returning false skips the original method; Priority.First runs this before other prefixes.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool Prefix() => ModConfig.Settings.EnableRVExplosion;
}

[HarmonyPatch(typeof(Il2CppScheduleOne.Property.RV), nameof(Il2CppScheduleOne.Property.RV.BlowUp))]
internal static class SonDirectRVExplosion
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool Prefix() => ModConfig.Settings.EnableRVExplosion;
}
