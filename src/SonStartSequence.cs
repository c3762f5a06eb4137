/*
 * Start arms a run, and it throws if a run is already going. Update, called repeatedly, advances
 * the run by at most one quest per unscaled second. It finds the warehouse mission in the quest
 * manager's default list and completes the first unfinished quest up to and including it,
 * beginning an inactive quest first. When no quest is left, the run stops and starts the
 * introduction. Any exception ends the run, and so does SON progression going inactive.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Quests;
using UnityEngine;
using GameConsole = Il2CppScheduleOne.Console;
namespace BrateVo;

// "start son": completes the story missions up to the warehouse, one per second, then starts SON's introduction.
internal static class SonStartSequence {
    /// <summary>
    /// Native pointers of the quests completed here, read by SkipsCall; both Start and Clear empty
    /// it.
    /// </summary>
    private static readonly HashSet<IntPtr> Skipped = new();
    private static float _next;
    internal static bool Running { get; private set; }

    internal static void Start() {
        if (Running) throw new InvalidOperationException(ModText.T("start son is already running."));
        Skipped.Clear();
        _next = 0f;
        Running = true;
        BrateVoMod.Log.Msg("start son: advancing missions to the warehouse.");
    }

    internal static void Update() {
        if (!Running) return;
        try {
            if (!SonProgression.Active) { Clear(); return; }
            // Waits while time scale is zero, while SON data is saving, or until the one-second
            // step has passed. Using unscaled time keeps that pace whatever the time scale is.
            if (Time.timeScale == 0.0f || SonTransactions.Saving || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1.0f;
            var defaults = NetworkSingleton<QuestManager>.Instance?.DefaultQuests?.ToArray();
            if (defaults is null) return;
            var warehouse = Array.FindIndex(defaults, q => q?.TryCast<Quest_Warehouse>() != null);
            if (warehouse < 0) throw new InvalidOperationException(ModText.T("The warehouse mission is not loaded."));
            var next = defaults.Take(warehouse + 1).FirstOrDefault(q => q != null && q.State != EQuestState.Completed);
            if (next != null) {
                Skipped.Add(next.Pointer);
                if (next.State == EQuestState.Inactive) next.Begin();
                next.Complete();
                return;
            }
            Running = false;
            SonDeveloperCommand.StartIntroduction();
        }
        catch (Exception exception) {
            Running = false;
            GameConsole.LogCommandError(exception.Message);
            BrateVoMod.Log.Warning("start son stopped: " + exception);
        }
    }

    // A call owned by a mission this sequence completed is no longer worth ringing.
    internal static bool SkipsCall(Quest quest) => quest != null && Skipped.Contains(quest.Pointer);

    internal static void Clear() {
        Running = false;
        Skipped.Clear();
    }
}
