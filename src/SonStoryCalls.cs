using System.Reflection;
using Il2CppInterop.Runtime;
using UnityEngine;
namespace BrateVo;

internal static class SonStoryCalls {
    private sealed record Owner(Il2CppScheduleOne.Quests.Quest Quest, bool Skippable);

    private static readonly MethodInfo? Pump = typeof(S1API.PhoneCalls.CallManager).GetMethod(
        "TryProcessQueue", BindingFlags.Static | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
    private static readonly Dictionary<IntPtr, List<Owner>> Owners = new();
    private static readonly HashSet<IntPtr> Reported = new();
    private static int _questCount = -1;
    private static IntPtr _manager;
    private static bool Enabled =>
        SonProgression.Active && !SonTransactions.Saving &&
        (SonStartSequence.Running || SonService.Save.Tutorials.ContainsKey("son.story.skipped") ||
            SonService.Save.Tutorials.ContainsKey("son.story.cookhandoff"));
    internal static bool Obsolete(Il2CppScheduleOne.ScriptableObjects.PhoneCallData? call) {
        if (!Enabled || call == null || !Index()) return false;
        return Owners.TryGetValue(call.Pointer, out var owners) && owners.Count > 0 &&
            owners.All(o => o.Skippable &&
                (o.Quest.State == Il2CppScheduleOne.Quests.EQuestState.Completed ||
                 SonStartSequence.SkipsCall(o.Quest)));
    }
    private static bool Index() {
        var manager = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Quests.QuestManager>.Instance;
        if (manager?.DefaultQuests is null) return false;
        var count = (Il2CppScheduleOne.Quests.Quest.Quests?.Count ?? 0) + manager.DefaultQuests.Length;
        if (_manager == manager.Pointer && _questCount == count) return true;
        var defaults = manager.DefaultQuests.ToArray();
        var finalWarehouse = Array.FindIndex(defaults,
            q => q?.TryCast<Il2CppScheduleOne.Quests.Quest_Warehouse>() != null);
        if (finalWarehouse < 0) return false;
        var custom = Il2CppScheduleOne.Quests.Quest.Quests?.ToArray() ?? Array.Empty<Il2CppScheduleOne.Quests.Quest>();
        Owners.Clear();
        var skippable = defaults.Take(finalWarehouse + 1).Where(q => q != null)
            .Select(q => q.Pointer).ToHashSet();
        foreach (var quest in custom.Concat(defaults).Where(q => q != null).DistinctBy(q => q.Pointer)) {
            var lifecycle = new List<UnityEngine.Events.UnityEvent>
                { quest.onQuestBegin, quest.onActiveState, quest.onComplete, quest.onInitialComplete };
            foreach (var entry in quest.Entries?.ToArray() ?? Array.Empty<Il2CppScheduleOne.Quests.QuestEntry>())
                if (entry != null)
                    lifecycle.AddRange(new[] {
                        entry.onStart, entry.onEnd, entry.onComplete, entry.onInitialComplete });
            foreach (var call in lifecycle.SelectMany(Calls).DistinctBy(c => c.Pointer)) {
                if (!Owners.TryGetValue(call.Pointer, out var owned))
                    Owners[call.Pointer] = owned = new List<Owner>();
                owned.Add(new Owner(quest, skippable.Contains(quest.Pointer)));
            }
        }
        _manager = manager.Pointer;
        _questCount = count;
        return true;
    }
    private static IEnumerable<Il2CppScheduleOne.ScriptableObjects.PhoneCallData> Calls(
        UnityEngine.Events.UnityEvent action) {
        foreach (var persistent in action?.m_PersistentCalls?.m_Calls?.ToArray() ??
                 Array.Empty<UnityEngine.Events.PersistentCall>())
            if (persistent != null && persistent.m_Mode == UnityEngine.Events.PersistentListenerMode.Object &&
                persistent.m_Arguments?.m_ObjectArgument
                    ?.TryCast<Il2CppScheduleOne.ScriptableObjects.PhoneCallData>() is { } call)
                yield return call;
    }
    internal static void Suppressed(Il2CppScheduleOne.ScriptableObjects.PhoneCallData call) {
        if (Reported.Add(call.Pointer))
            BrateVoMod.Log.Msg("SON discarded obsolete skipped-story call: " + call.name);
    }
    internal static void Update() {
        if (!Enabled || Time.timeScale == 0.0f) return;
        if (!SonService.Save.Tutorials.ContainsKey("son.story.skipped")) {
            SonService.Save.Tutorials["son.story.skipped"] = 1;
            SonService.NotifyChanged();
        }
        var manager = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Calling.CallManager>.Instance;
        var ui = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.UI.Phone.CallInterface>.Instance;
        if (manager == null || ui == null || ui.ActiveCallData != null || ui.IsOpen) return;
        if (manager.QueuedCallData is { } queued && Obsolete(queued)) {
            Suppressed(queued);
            manager.ClearQueuedCall();
        }
        for (var attempt = 0; attempt < 32 &&
            manager.QueuedCallData == null && S1API.PhoneCalls.CallManager.PendingCount > 0; attempt++) {
            if (Pump?.ReturnType != typeof(void))
                throw new InvalidOperationException(
                    ModText.T("S1API's call dispatcher is unavailable; pending calls were preserved."));
            var before = S1API.PhoneCalls.CallManager.PendingCount;
            Pump.Invoke(null, null);
            if (S1API.PhoneCalls.CallManager.PendingCount >= before && manager.QueuedCallData == null)
                break;
        }
        if (manager.QueuedCallData != null ||
            S1API.PhoneCalls.CallManager.PendingCount != 0 || !SonService.Save.Tutorials.ContainsKey("son.story.cookhandoff"))
            return;
        var cook = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Quests.QuestManager>
            .Instance?.DefaultQuests?.ToArray().Select(q => q?.TryCast<Il2CppScheduleOne.Quests.Quest_WeNeedToCook>())
            .FirstOrDefault(q => q != null);
        if (cook is not { State: Il2CppScheduleOne.Quests.EQuestState.Active, Entries.Count: >= 1 } ||
            cook.Entries[0] is not { State: Il2CppScheduleOne.Quests.EQuestState.Active }) return;
        var wave1 = Calls(cook.Entries[0].onStart).DistinctBy(c => c.Pointer).ToArray();
        if (wave1.Length != 1) return;
        manager.QueueCall(wave1[0]);
        BrateVoMod.Log.Msg("SON queued the current native Cook payphone call: " +
            wave1[0].name);
    }
    internal static void Clear() {
        Owners.Clear(); Reported.Clear();
        _questCount = -1; _manager = IntPtr.Zero;
    }
}

[HarmonyLib.HarmonyPatch(typeof(Il2CppScheduleOne.Calling.CallManager), nameof(Il2CppScheduleOne.Calling.CallManager.QueueCall))]
internal static class SonSkippedStoryCallQueue {
    [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static bool Prefix(Il2CppScheduleOne.ScriptableObjects.PhoneCallData data) {
        try {
            if (!SonStoryCalls.Obsolete(data)) return true;
            SonStoryCalls.Suppressed(data);
            return false;
        } catch (Exception e) { SonProgressionHooks.Report("story call filtering", e); return true; }
    }
}
