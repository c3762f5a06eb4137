/*
 * Keeps the native genetics walkthrough quests in step with the tutorial progress saved in
 * SonService.Save.Tutorials. Game events such as placements, purchases and refinery steps record
 * steps through SonTutorialPlan, call SonService.NotifyChanged only when a record reports a
 * change, and then refresh quest objectives. Synchronize finds or creates the intro quest and one
 * quest per walkthrough and caches them in static fields. RefreshObjectives and
 * RefreshRefineryObjective act only on quests already in that cache. Loaded and Clear empty the
 * caches so quests from an earlier session are not reused.
 */
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.ConstructableScripts;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.TileMap;
using Il2CppScheduleOne.UI.Shop;
using Il2CppTMPro;
using S1API.Building;
using S1API.Quests;
using UnityEngine;
using UnityEngine.UI;
using static BrateVo.SonTutorialPlan;

namespace BrateVo;

/// <summary>
/// Installs the genetics walkthroughs as native quests without letting UI changes
/// or menu save/load replay station placements.
/// </summary>
internal static class SonTutorials
{
    internal static Walkthrough[] Walkthroughs => SonTutorialPlan.Walkthroughs;
    /// <summary>
    /// Walkthrough key to its runtime quest. Only Synchronize fills it, so objective refreshes skip
    /// any walkthrough it has not yet handled.
    /// </summary>
    private static readonly Dictionary<string, SonTutorialQuest> Quests = new();
    /// <summary>
    /// The last mask passed to SyncProgress for each walkthrough key, so RefreshObjectives can skip
    /// quests whose progress has not moved.
    /// </summary>
    private static readonly Dictionary<string, int> RefreshedMasks = new();
    /// <summary>
    /// Intro quest found or created by Synchronize; it stays null until the intro is shown or the
    /// save counts as legacy.
    /// </summary>
    private static SonTutorialIntroQuest? _intro;

    internal static void Placed(BuildEventArgs args) =>
        SonProgressionHooks.Safe(() =>
        {
            var item = args.GameObject?.GetComponent<BuildableItem>();
            // Ghost previews, uninitialized items and destroyed items are ignored, so only a
            // finished placement records "station.placed".
            if (item == null || item.isGhost || !item.Initialized || item.IsDestroyed) return;
            StationStep(args.ItemId, "station.placed");
        });

    internal static void StationStep(string itemId, string step)
    {
        // Each walkthrough whose station matches the item records the step on its own, with one
        // notification per successful record. Objectives are refreshed even when nothing new was
        // recorded.
        foreach (var walkthrough in Walkthroughs
                     .Where(w => SonTutorialPlan.MatchesStation(w, itemId)))
            if (SonTutorialPlan.Record(SonService.Save.Tutorials, step,
                    walkthrough.Kind, walkthrough.Key))
                SonService.NotifyChanged();
        RefreshObjectives();
    }

    internal static void Loaded()
    {
        // Cached quests and masks are dropped before the save's progress is upgraded, so the next
        // Synchronize looks the quests up again.
        Quests.Clear(); RefreshedMasks.Clear();
        _intro = null;
        SonTutorialQuest.ResetTemplate();
        if (SonTutorialPlan.Upgrade(SonService.Save.Tutorials)) SonService.NotifyChanged();
    }

    internal static void Purchased(string id)
    {
        if (SonTutorialPlan.Purchase(SonService.Save.Tutorials, id))
            SonService.NotifyChanged();
        var purchased = SonService.Save.PurchasedItems;
        // A vial receipt counts as committed only when the journal entry is a Collection that has
        // reached the Committed phase.
        if (SonTutorialPlan.RecordVials(SonService.Save.Tutorials,
               SonService.Save.Journal.Where(r => r.ItemId == "strainonator.emptyseedvial")
                   .Select(r => new SonTutorialPlan.VialReceipt(
                       r.Id, r.Quantity,
                       r.Kind == SonJournalKind.Collection && r.Phase == SonJournalPhase.Committed))))
            SonService.NotifyChanged();
        // These checks read every purchase so far, not just the new id, so the same steps are
        // offered again after each purchase. Record returning false keeps repeats from notifying.
        // Buying either maryjane or snowcap records the reagent step for both Weed and Coca.
        if (purchased.Contains("strainonator.maryjane")
            || purchased.Contains("strainonator.snowcap"))
            foreach (var kind in new[] { StrainKind.Weed, StrainKind.Coca })
                Step("reagent.purchased", kind);
        if (purchased.Contains("strainonator.glucos"))
            Step("meth.glucos.purchased", StrainKind.Meth);
        if (purchased.Contains("cocaseed"))
            Step("seed.acquired", StrainKind.Coca);
        if (new[] { "ogkushseed", "sourdieselseed", "greencrackseed", "granddaddypurpleseed" }
                .Any(purchased.Contains))
            Step("seed.acquired", StrainKind.Weed);
    }

    internal static void Step(string step, StrainKind? kind)
    {
        // A null kind records nothing. Notification and refresh follow only when the step was
        // newly recorded.
        if (kind.HasValue
            && SonTutorialPlan.Record(SonService.Save.Tutorials, step, kind.Value, null))
        {
            SonService.NotifyChanged();
            RefreshObjectives();
        }
    }

    internal static void RefineryStep(string step)
    {
        // Refinery steps are always recorded under the Meth kind and the meth walkthrough key.
        if (SonTutorialPlan.Record(SonService.Save.Tutorials, step, StrainKind.Meth,
                "son.tutorial.meth"))
        {
            SonService.NotifyChanged();
            RefreshObjectives();
        }
    }

    internal static void RefreshObjectives()
    {
        // No quest is touched while a save, transaction, exchange or station operation is running
        // or a tutorial transfer is in progress. The next call catches up.
        if (!SonProgression.Active || SonTransactions.Saving || SonTransactions.Busy
            || InventoryExchange.IsBusy || ReGeneRuntime.Busy
            || SporeChamberRuntime.Busy || NativeFiltration.Busy
            || SonTutorialTransfers.InProgress)
            return;
        foreach (var walkthrough in Walkthroughs)
            if (Quests.TryGetValue(walkthrough.Key, out var quest))
            {
                bool ready = SonTutorialPlan.ShouldPresent(walkthrough);
                // SetPresented returns whether visibility changed. A change forces a resync even
                // when the mask matches the cached one.
                bool changed = quest.SetPresented(ready);
                if (ready)
                {
                    int mask = SonTutorialPlan.PresentedMask(
                        SonService.Save.Tutorials, walkthrough);
                    // Syncs when visibility changed, when no mask is cached yet, or when the mask
                    // differs. For example, cached 3 and new mask 7 leads to SyncProgress(7), and
                    // 7 is stored.
                    if (changed || !RefreshedMasks.TryGetValue(walkthrough.Key, out var shown)
                        || shown != mask)
                    { quest.SyncProgress(mask); RefreshedMasks[walkthrough.Key] = mask; }
                }
            }
    }

    /// <summary>Refreshes the refinery walkthrough's objectives from the saved
    /// progress.</summary>
    internal static void RefreshRefineryObjective()
    {
        // Uses the full Mask rather than PresentedMask. It does nothing until Synchronize has
        // cached the meth quest.
        if (!Quests.TryGetValue("son.tutorial.meth", out var quest)) return;
        var refinery = Walkthroughs.First(w => w.Key == "son.tutorial.meth");
        quest.SyncProgress(SonTutorialPlan.Mask(SonService.Save.Tutorials, refinery));
    }

    /// <summary>
    /// Used only when a walkthrough quest has to be created. Any key not listed here throws.
    /// </summary>
    private static Type QuestType(string key) => key switch
    {
        "son.tutorial.weed" => typeof(SonTutorialWeedQuest),
        "son.tutorial.coca" => typeof(SonTutorialCocaQuest),
        "son.tutorial.meth" => typeof(SonTutorialMethQuest),
        "son.tutorial.spores" => typeof(SonTutorialSporeQuest),
        "son.tutorial.methmixer" => typeof(SonTutorialMethMixerQuest),
        _ => throw new ArgumentOutOfRangeException(nameof(key))
    };

    internal static void Synchronize()
    {
        var unlock = SonService.Save.Unlock;
        bool legacy = SonTutorialPlan.MissionsCompleted(SonService.Save.Tutorials);
        bool intro = SonIntroMixRules.ShowIntro(SonIntroMix.Purchased, SonIntroMix.Warehouse,
            unlock.Invited, unlock.PhoneInstalled, unlock.Registered);
        // When the intro should not show, the save is not legacy and the player is not registered,
        // an intro quest left over from before is released.
        if (!intro && !legacy && !unlock.Registered)
        {
            var stale = _intro
                        ?? QuestManager.GetQuestByName("Strain-O-Nator") as SonTutorialIntroQuest;
            if (stale is not null) { stale.Release(); _intro = null; }
        }
        // Nothing to show and nothing cached, so no quest is created.
        if (!intro && SonService.Save.Tutorials.Count == 0 && _intro is null) return;
        if (!legacy) ObserveMaterials();
        // Quests are not created until the mission icon is ready. Because Synchronize returns
        // here, a later call picks up the rest.
        if (!SonTutorialQuest.MissionIconReady) return;
        if (intro || legacy)
        {
            _intro ??= QuestManager.GetQuestByName("Strain-O-Nator")
                           as SonTutorialIntroQuest
                       ?? (SonTutorialIntroQuest)QuestManager.CreateQuest<SonTutorialIntroQuest>();
            // 1|2|4|8|16 is 31, marking all five intro objectives complete. Legacy saves get it
            // directly; other saves get a mask built from unlock and intro-mix state.
            _intro.Sync(legacy ? 1 | 2 | 4 | 8 | 16 : SonIntroMixRules.Mask(
                unlock.Invited, unlock.PhoneInstalled, unlock.Registered,
                SonIntroMix.Mixed, SonIntroMix.Ranked && SonIntroMix.Warehouse));
        }
        else if (_intro is not null && unlock.Registered)
            _intro.Sync(1 | 2 | 4 | 8 | 16);
        foreach (var walkthrough in Walkthroughs)
        {
            // Outside legacy saves, walkthroughs with no saved progress get no quest.
            if (!legacy && !SonService.Save.Tutorials.ContainsKey(walkthrough.Key))
                continue;
            int mask = SonTutorialPlan.PresentedMask(SonService.Save.Tutorials, walkthrough);
            if (!SonTutorialPlan.ShouldPresent(walkthrough))
            {
                SonTutorialQuest? hidden;
                if (!Quests.TryGetValue(walkthrough.Key, out hidden))
                    hidden = QuestManager.GetQuestByName(walkthrough.Title) as SonTutorialQuest;
                if (hidden is not null)
                {
                    Quests[walkthrough.Key] = hidden;
                    // The full mask is (1 << steps) - 1; for 4 steps that is 15. A hidden quest
                    // that is complete stays presented as finished, while an unfinished one is
                    // hidden.
                    if (mask == (1 << walkthrough.Steps.Length) - 1)
                        { hidden.SetPresented(true); hidden.Sync(mask); }
                    else hidden.SetPresented(false);
                }
                continue;
            }

            if (!Quests.TryGetValue(walkthrough.Key, out var runtime))
            {
                // Older saves may hold the weed walkthrough under its previous title.
                runtime = QuestManager.GetQuestByName(walkthrough.Title) as SonTutorialQuest;
                if (runtime is null && walkthrough.Key == "son.tutorial.weed")
                    runtime = QuestManager.GetQuestByName(
                        "MarryJane-O-Nator: Weed") as SonTutorialQuest;
                // Do not recreate an already completed walkthrough whose quest is gone.
                if (runtime is null && !legacy
                    && mask == (1 << walkthrough.Steps.Length) - 1) continue;
                // Created only after lookups by current title, and for weed by the older title,
                // find nothing.
                runtime ??= (SonTutorialQuest)QuestManager.CreateQuest(
                    QuestType(walkthrough.Key));
                Quests[walkthrough.Key] = runtime;
            }
            // Presenting before Sync means the quest is visible when its objectives are applied.
            runtime.SetPresented(true);
            runtime.Sync(mask);
        }
    }

    private static void ObserveMaterials()
    {
        // Skipped during saves, transactions and inventory exchanges, when slot contents may be
        // mid-change.
        if (!SonProgression.Active || SonTransactions.Saving || SonTransactions.Busy
            || InventoryExchange.IsBusy)
            return;
        var inventory = PlayerSingleton<PlayerInventory>.Instance;
        if (inventory == null) return;
        var seen = new List<MaterialStack>();
        foreach (ItemSlot slot in inventory.GetAllInventorySlots())
        {
            var instance = slot?.ItemInstance;
            if (instance?.Definition == null) continue;
            // The slot's native pointer serves as the stack's slot identity in the snapshot.
            seen.Add(new MaterialStack(
                slot!.Pointer.ToInt64(), instance.Definition.ID, instance.Quantity));
        }
        if (SonTutorialPlan.RecordOwnedMaterials(
                SonService.Save.Tutorials, seen,
                GeneticsItems.Basics.Select(b => (b.BaseId, b.Kind)),
                "strainonator.emptyseedvial", "strainonator.maryjane",
                "strainonator.glucos", "strainonator.snowcap"))
            SonService.NotifyChanged();
        foreach (var material in seen.Where(s => s.Quantity > 0))
        {
            // A ReGene prototype takes priority over the plain strain lookup. Stacks with neither
            // are not recorded as carried output.
            StrainRecord? recipe =
                ReGeneItems.TryPrototype(material.Id, out var prototype) ? prototype
                : SonProgressionHooks.Strain(material.Id);
            if (recipe is not null && SonTutorialPlan.RecordCarriedOutput(
                    SonService.Save.Tutorials, material.Id, material.Quantity, recipe))
                SonService.NotifyChanged();
        }
    }

    internal static void Clear()
    {
        // Cached quests, the intro quest and any registry quests are gathered into one set so each
        // is released exactly once.
        var all = new HashSet<SonTutorialQuest>(Quests.Values);
        if (_intro is not null) all.Add(_intro);
        try { if (SonTutorialQuest.Registry is { } items)
                foreach (var quest in items.OfType<SonTutorialQuest>()) all.Add(quest); }
        catch (Exception ex) { SonProgressionHooks.Report("quest registry cleanup", ex); }
        foreach (var quest in all) quest.Release();
        _intro = null; Quests.Clear(); RefreshedMasks.Clear();
        SonTutorialQuest.ResetTemplate();
    }
}
