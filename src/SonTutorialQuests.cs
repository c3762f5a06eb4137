/*
 * Runs the mod's tutorials as S1API quests that each show a single journal entry. A caller passes
 * a progress bit mask to Sync, which refreshes the mission icon and calls SyncProgress.
 * SyncProgress begins the quest on first use, turns the mask into a step index, retitles entry 0
 * and completes the quest once no step is left. SetPresented hides or restores the quest in the
 * native journal, and Release tears it down. Reflection reaches the native quest object and the
 * QuestManager list, while a static icon template is cached and searched for at most once every
 * five seconds.
 */
using System.Linq;
using System.Reflection;
using System.Collections;
using S1API.Quests;
using Il2CppScheduleOne.Map;
using UnityEngine;

namespace BrateVo;

public abstract class SonTutorialQuest : Quest
{
    /// <summary>
    /// _presented starts true so a quest shows on its first sync. _begun makes Begin run only once.
    /// _completed latches completion, so every later call takes the completed path.
    /// </summary>
    bool _created, _begun, _presented = true, _completed;
    /// <summary>
    /// Shared by all instances. _nextTemplateSearch holds the unscaled time before which no new
    /// search runs.
    /// </summary>
    static RectTransform _missionTemplate;
    static float _nextTemplateSearch;
    protected abstract string TutorialKey { get; }

    /// <summary>
    /// Reads QuestManager's private static Quests field through reflection. It yields null if the
    /// field is absent or is not an IList.
    /// </summary>
    internal static IList Registry => typeof(QuestManager).GetField("Quests",
        BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as IList;
    Il2CppScheduleOne.Quests.Quest Native => typeof(Quest).GetField("S1Quest",
        BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(this) as Il2CppScheduleOne.Quests.Quest;
    /// <summary>
    /// First throws if no walkthrough has this TutorialKey, so every subclass key must exist in
    /// SonTutorials.Walkthroughs.
    /// </summary>
    SonTutorialPlan.Walkthrough Walk => SonTutorials.Walkthroughs
        .First(w => w.Key == TutorialKey);
    protected override string Title => Walk.Title;
    protected override string Description => TutorialKey == "son.tutorial.weed"
        ? ModText.T("Both machines work with weed and coca seeds. Use Mary Jane in MarryJane-O-Nator and Snowcap in Coke-O-Nator. Prepare a seed vial, create and register a prototype, then grow your custom strain.")
        : ModText.T("Develop, register and produce your custom strain.");
    protected override bool AutoBegin => false;
    protected override UnityEngine.Sprite QuestIcon => NativeMissionStar();
    /// <summary>
    /// One title per step. SyncProgress indexes this by step and shows the last title once the
    /// quest is completed.
    /// </summary>
    protected virtual string[] EntryTitles => Walk.Steps.Select(s => s.Title).ToArray();

    /// <summary>
    /// Returns whether visibility changed. A completed quest ignores the request, resyncs with mask
    /// 0 if it was created, and returns false. Hiding forces the entry, tracking and native state
    /// inactive on every call. Showing reactivates and tracks the quest only on an actual change
    /// and only after Begin has run.
    /// </summary>
    internal bool SetPresented(bool show)
    {
        if (_completed || QuestState == S1API.Quests.Constants.QuestState.Completed)
        {
            if (_created) SyncProgress(0);
            return false;
        }
        var changed = _presented != show;
        _presented = show;
        var native = Native;
        if (native != null)
        {
            if (!show)
            {
                if (QuestEntries.Count > 0 &&
                    QuestEntries[0].State == S1API.Quests.Constants.QuestState.Active)
                    QuestEntries[0].SetState(S1API.Quests.Constants.QuestState.Inactive);
                if (native.IsTracked) native.SetIsTracked(false);
                if (native.State != Il2CppScheduleOne.Quests.EQuestState.Inactive)
                    native.SetQuestState(Il2CppScheduleOne.Quests.EQuestState.Inactive, true);
            }
            else if (changed && _begun)
            {
                native.SetQuestState(Il2CppScheduleOne.Quests.EQuestState.Active, true);
                native.SetIsTracked(true);
            }
        }
        return changed;
    }

    protected override void OnCreated()
    {
        base.OnCreated();
        var native = Native;
        // Native auto-completion is turned off, so the quest completes only through SyncProgress
        // calling Complete.
        if (native != null) native.AutoCompleteOnAllEntriesComplete = false;
        ApplyMissionIcon();
        // Seeds the single entry that the rest of the class reads as QuestEntries[0]. The guard
        // keeps a second entry from being added.
        if (QuestEntries.Count == 0) AddEntry(EntryTitles[0]);
        _created = true;
        OnComplete += PreserveCompletion;
        SonQuestCommands.TryInstall();
    }

    internal virtual void Sync(int mask)
    {
        if (!_created) return;
        if (!_completed && QuestState !=
                S1API.Quests.Constants.QuestState.Completed) ApplyMissionIcon();
        SyncProgress(mask);
    }

    internal void SyncProgress(int mask)
    {
        if (!_created) return;
        var titles = EntryTitles;
        // Completed quests pin entry 0 to the final title and to Completed, and they re-save
        // completion on every sync.
        if (_completed || QuestState == S1API.Quests.Constants.QuestState.Completed)
        {
            var final = titles[titles.Length - 1];
            if (QuestEntries[0].Title != final) QuestEntries[0].Title = final;
            if (QuestEntries[0].State != S1API.Quests.Constants.QuestState.Completed)
                QuestEntries[0].SetState(S1API.Quests.Constants.QuestState.Completed);
            PreserveCompletion();
            return;
        }
        // A hidden quest neither begins nor advances until SetPresented(true).
        if (!_presented) return;
        if (!_begun) { Begin(); _begun = true; }
        var step = SonTutorialPresentation.CurrentStep(mask, titles.Length);
        var entry = QuestEntries[0];
        // A negative step from CurrentStep means no step is pending, so the entry and then the
        // quest are completed.
        if (step < 0)
        {
            if (entry.State != S1API.Quests.Constants.QuestState.Completed)
                entry.SetState(S1API.Quests.Constants.QuestState.Completed);
            if (QuestState != S1API.Quests.Constants.QuestState.Completed) Complete();
            PreserveCompletion();
        }
        else
        {
            if (entry.Title != titles[step]) entry.Title = titles[step];
            if (entry.State != S1API.Quests.Constants.QuestState.Active)
                entry.SetState(S1API.Quests.Constants.QuestState.Active);
        }
    }

    void PreserveCompletion()
    {
        _completed = true;
        // The intro quest is not recorded in the save's tutorial state. The other quests notify
        // only when CompleteKnownMission reports a change.
        if (TutorialKey == "intro") return;
        if (SonTutorialPlan.CompleteKnownMission(SonService.Save.Tutorials, Walk))
            SonService.NotifyChanged();
    }

    /// <summary>
    /// Sets the template as the native icon. It then, once per POI UI prefab, hides IconContainer
    /// and adds a 20×20 copy of the template. The SON_NativeMissionIcon name check makes repeated
    /// calls add nothing more.
    /// </summary>
    void ApplyMissionIcon()
    {
        var native = Native;
        if (native == null) return;
        var template = NativeMissionTemplate();
        if (template == null) return;
        native.IconPrefab = template;
        var ui = native.PoIPrefab?.GetComponent<POI>()?.UIPrefab?.transform;
        if (ui == null || ui.Find("SON_NativeMissionIcon") != null) return;
        var container = ui.Find("IconContainer");
        if (container != null) container.gameObject.SetActive(false);
        var icon = UnityEngine.Object.Instantiate(template, ui, false);
        icon.name = "SON_NativeMissionIcon";
        icon.sizeDelta = new Vector2(20f, 20f);
        icon.gameObject.SetActive(true);
    }

    internal static bool MissionIconReady => NativeMissionTemplate() != null;

    /// <summary>
    /// Clears both the cache and the throttle, so the next lookup searches immediately.
    /// </summary>
    internal static void ResetTemplate()
    {
        _missionTemplate = null;
        _nextTemplateSearch = 0f;
    }

    static Sprite NativeMissionStar() =>
        NativeMissionTemplate()?.Find("Fill")?.GetComponent<UnityEngine.UI.Image>()?.sprite;

    /// <summary>
    /// Returns the cached template if there is one. Otherwise it searches at most once per 5
    /// seconds of unscaled time. For example, a miss at 12 s returns null until 17 s. It first
    /// tries three native quests whose icon has a Fill image with a sprite. It then scans loaded
    /// RectTransforms named QuestIcon that have Background and Fill children.
    /// </summary>
    static RectTransform NativeMissionTemplate()
    {
        if (_missionTemplate != null) return _missionTemplate;
        if (Time.unscaledTime < _nextTemplateSearch) return null;
        _nextTemplateSearch = Time.unscaledTime + 5f;
        foreach (var mission in new[] { "Getting Started", "We Need To Cook", "Making the Rounds" })
        {
            var quest = Il2CppScheduleOne.Quests.Quest.GetQuest(mission);
            if (quest?.IconPrefab?.Find("Fill")?.GetComponent<UnityEngine.UI.Image>()?.sprite != null)
                return _missionTemplate = quest.IconPrefab;
        }
        var candidates = Resources.FindObjectsOfTypeAll<RectTransform>();
        foreach (var transform in candidates)
            if (transform.name == "QuestIcon" && transform.Find("Background") != null)
                if (transform.Find("Fill")?.GetComponent<UnityEngine.UI.Image>()?.sprite != null)
                    return _missionTemplate = transform;
        return null;
    }

    /// <summary>
    /// Each step runs through Cleanup, so an exception is reported and later steps still run. The
    /// order is: clear POIs, cancel, remove from the QuestManager list, destroy the native object.
    /// </summary>
    internal void Release()
    {
        foreach (var entry in QuestEntries) Cleanup(entry.ClearPOI);
        Cleanup(Cancel);
        Cleanup(() =>
        {
            Registry?.Remove(this);
        });
        Cleanup(() =>
        {
            var native = Native;
            if (native != null) UnityEngine.Object.Destroy(native.gameObject);
        });
    }

    static void Cleanup(System.Action action)
    {
        try { action(); }
        catch (System.Exception ex) { SonProgressionHooks.Report("quest cleanup", ex); }
    }
}

public sealed class SonTutorialIntroQuest : SonTutorialQuest
{
    protected override string TutorialKey => "intro";
    protected override string Title => "Strain-O-Nator";
    protected override string Description =>
        ModText.T("Create a new strain and join Manny's private network.");
    protected override string[] EntryTitles =>
        new[] { ModText.T("Create a mix with at least 3 ingredients"),
                ModText.T("Reach Bagman I and unlock the warehouse"),
                ModText.T("Wait for Manny's message"), ModText.T("Talk to Manny"),
                ModText.T("Register in the Strain-O-Nator App") };
    bool _poiAssigned;

    internal override void Sync(int mask)
    {
        base.Sync(mask);
        if (QuestEntries.Count == 0) return;
        // The POI points at Manny only while bits 0–2 are all set and bit 3 is clear. For example,
        // mask 7 assigns it, while mask 5 or 15 clears any earlier assignment.
        if ((mask & 7) != 7 || (mask & 8) != 0)
        {
            if (_poiAssigned) { QuestEntries[0].ClearPOI(); _poiAssigned = false; }
            return;
        }
        // Assignment is retried on each sync until SetPOIToNPC returns true, and only while entry
        // 0 is active.
        if (_poiAssigned) return;
        var manny = S1API.Entities.NPC.Get<S1API.Entities.NPCs.MannyOakfield>();
        if (manny != null && QuestEntries[0].State == S1API.Quests.Constants.QuestState.Active)
            _poiAssigned = QuestEntries[0].SetPOIToNPC(manny);
    }
}

public sealed class SonTutorialWeedQuest : SonTutorialQuest
{
    protected override string TutorialKey => "son.tutorial.weed";
}

public sealed class SonTutorialCocaQuest : SonTutorialQuest
{
    protected override string TutorialKey => "son.tutorial.coca";
}

public sealed class SonTutorialMethQuest : SonTutorialQuest
{
    protected override string TutorialKey => "son.tutorial.meth";
    protected override string Description => ModText.T("Refine liquid meth with Cellurator and collect the upgraded meth base.");
}

public sealed class SonTutorialSporeQuest : SonTutorialQuest
{
    protected override string TutorialKey => "son.tutorial.spores";
}

public sealed class SonTutorialMethMixerQuest : SonTutorialQuest
{
    protected override string TutorialKey => "son.tutorial.methmixer";
    protected override string Description =>
        ModText.T("Queue mixers in order and choose Finished, then register the prototype with SON. Cook the registered pseudo pills at a Chemistry Station. To improve the quality of your product, run the liquid through Heisenberg-O-Nator before baking.");
}
