/*
 * Watches the We Need To Cook quest and, once its first entry has completed while the next three
 * entries are still inactive, saves a marker and keeps replaying that first entry until a later
 * entry starts. Update finds the quest among the default quests. Without the marker it checks the
 * arming condition; with the marker it hands off to Repair. Repair calls Done to remove the marker
 * when the quest completes or any later entry leaves Inactive. Each change to the marker in
 * SonService.Save.Tutorials is followed by NotifyChanged.
 */
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Quests;
using UnityEngine;

namespace BrateVo {
    internal static class SonCookHandoff {
        internal static void Arm(Quest_WeNeedToCook mission) {
            // Completed missions are terminal and are never armed again.
            if (mission.State == EQuestState.Completed) return;
            // The marker's presence, not its value, is what Update checks, so it survives save and
            // load until Done removes it.
            SonService.Save.Tutorials["son.story.cookhandoff"] = 1;
            SonService.NotifyChanged();
            Repair(mission);
        }
        internal static void Update() {
            // Nothing runs while progression is off, while a save is in progress, or while the
            // game is paused with a zero time scale.
            if (!SonProgression.Active || SonTransactions.Saving ||
                Time.timeScale == 0) return;
            var mission = NetworkSingleton<QuestManager>.Instance?.DefaultQuests?
                .ToArray().Select(q => q?.TryCast<Quest_WeNeedToCook>())
                .FirstOrDefault(q => q != null);
            if (mission == null) return;
            if (!SonService.Save.Tutorials.ContainsKey("son.story.cookhandoff")) {
                var entries = mission.Entries?.ToArray();
                // Arm only once the invitation entry has finished while none of
                // the three following entries has begun yet.
                if (mission.State != EQuestState.Active || entries is null ||
                    entries.Length < 4 ||
                    entries[0]?.State != EQuestState.Completed ||
                    entries.Skip(1).Take(3).Any(e =>
                        e == null || e.State != EQuestState.Inactive)) return;
                Arm(mission);
                return;
            }
            Repair(mission);
        }
        // Replays the invitation entry until one of the three following
        // entries has begun, then clears the saved marker.
        static void Repair(Quest_WeNeedToCook mission) {
            // A finished quest needs no handoff, so the marker is dropped even though the entries
            // were never checked.
            if (mission.State == EQuestState.Completed) { Done(); return; }
            if (mission.State != EQuestState.Active) return;
            var entries = mission.Entries?.ToArray();
            if (entries is null || entries.Length < 4) return;
            var invitation = entries[0];
            var later = entries.Skip(1).Take(3).ToArray();
            if (invitation == null || later.Any(e => e == null)) return;
            if (later.Any(e => e.State != EQuestState.Inactive)) { Done(); return; }
            // An invitation reset to Inactive is started again instead of having its completion
            // callback replayed.
            if (invitation.State == EQuestState.Inactive) invitation.Begin();
            else if (invitation.State == EQuestState.Completed
                     && invitation.onInitialComplete != null) {
                invitation.onInitialComplete.Invoke();
                // If the replayed callback started no later entry, the marker stays and the next
                // Update tries again.
                if (later.Any(e => e.State != EQuestState.Inactive)) {
                    BrateVoMod.Log.Msg(
                        "SON restored We Need To Cook's native payphone handoff.");
                    Done();
                }
            }
        }
        static void Done() {
            if (SonService.Save.Tutorials.Remove("son.story.cookhandoff"))
                SonService.NotifyChanged();
        }
    }
}
