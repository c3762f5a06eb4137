/*
 * Checks the Strain-O-Nator unlock path end to end in the running game, and checks its rule
 * functions directly. The in-world fact completes every default quest and tops XP up to Bagman I.
 * It then mixes three products in a row at a placed mixing station, each output feeding the next
 * mix. After that it follows Manny's message, the dialogue choice, the phone on his desk and
 * registration in the app, reading the active quest entry at each step. The other facts call the
 * unlock, mission-complete and developer rules with plain values and expect the same progress
 * instance back where nothing changes.
 */
using System.IO;
using System.Linq;
using BrateVo;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;
using Xunit;

namespace StrainONator.Tests;

// Job 15: unlock requirements, Manny's invitation and phone handoff, registration and the developer shortcuts.
[Collection(InWorldCollection.Name)]
public class ProgressionTests
{
    [Fact]
    public void MannyInvitesTakesThePhoneOnHisDeskAndTheAppRegistersTheAccount()
    {
        using var game = new InWorld();
        foreach (Quest mission in QuestManager.Instance.DefaultQuests)
        {
            mission.Begin();
            mission.Complete();
        }
        LevelManager levels = LevelManager.Instance;
        // Adds exactly the gap between current XP and the total for Bagman I, so the rank lands on
        // that threshold.
        levels.AddXP(levels.GetTotalXPForRank(new FullRank(ERank.Bagman, 1)) - levels.TotalXP);
        var station = PlacingTests.Place("mixingstation", 20).Cast<MixingStation>();
        foreach (string item in new[] { "ogkush", "banana", "cuke", "paracetamol" }) game.Command("give " + item);
        string product = "OG Kush";
        // Each pass mixes the previous output with the next ingredient, so each new product
        // descends from OG Kush through all the earlier mixes; product carries the name forward.
        foreach (var (mixer, name) in new[] { ("Banana", "Kush One"), ("Cuke", "Kush Two"), ("Paracetamol", "Kush Three") })
        {
            station.Use();
            StationUse.Drag(product, MixingStationInterface.Instance.ProductSlotUI);
            StationUse.Drag(mixer, MixingStationInterface.Instance.IngredientSlotUI);
            MixingStationInterface.Instance.BeginButton.onClick.Invoke();
            StationUse.Name(name);
            game.World.RunFrames(60 * 16); // 15 game minutes of mixing
            product = station.OutputSlot.ItemInstance.Definition.Name;
            ItemUIManager.Instance.SlotClicked(MixingStationInterface.Instance.OutputSlotUI);
            // Moves the output to the first empty hotbar slot, so the next pass can drag it back
            // in by name; First throws if no slot is empty.
            ItemUIManager.Instance.SlotClicked(HUD.Instance.slotUIs.First(ui => ui.assignedSlot.ItemInstance == null));
            MixingStationInterface.Instance.Close();
        }
        game.World.RunFrames(120);
        NPC manny = NPCManager.NPCRegistry.ToArray().Single(n => n.ID == "manny_oakfield");
        manny.MSGConversation.SetOpen(true);
        // Only Manny's most recent message is checked, after the frames above have let the
        // invitation arrive.
        Assert.EndsWith("Bring your phone.", manny.MSGConversation._messageHistory.ToArray().Last().text);
        Quest son = Quest.Quests.ToArray().Single(q => q.title == "Strain-O-Nator");
        // Exactly one quest entry must be active. Single throws if none or several are active,
        // which catches a skipped or overlapping step.
        string Step() => son.Entries.ToArray().Single(e => e.State == EQuestState.Active).Title;
        Assert.Equal("Talk to Manny", Step());

        var talk = manny.GetComponent<DialogueController>();
        manny.DialogueHandler.StartDialogue(talk._genericConversation);
        game.World.RunFrames(1);
        // The choice must exist with this text and be enabled; Single fails if it is missing or
        // disabled.
        talk.Choices.ToArray().Single(c => c.ChoiceText == "I brought my phone" && c.Enabled).onChoosen.Invoke();
        game.World.RunFrames(60);
        Assert.Equal("Place your phone on Manny's Desk", TaskManager.Instance.CurrentTask._CurrentInstruction_k__BackingField);
        Input.mousePosition = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f); // the desk's port, where the view is turned
        Input.Press(KeyCode.Mouse0);
        game.World.RunFrames(90);
        Input.Release(KeyCode.Mouse0);
        game.World.RunFrames(60 * 6);
        Assert.StartsWith("The Network's a private group", DialogueCanvas.Instance.CurrentText);
        manny.DialogueHandler.ChoiceSelected(0); // "Got it."
        game.World.RunFrames(60);
        Assert.Equal("Register in the Strain-O-Nator App", Step());

        var app = SonApp.Open(game);
        // An empty username is tried first, to check that the app refuses it with a prompt and
        // does not register.
        app.Type(0, "");
        app.Click("Register & continue");
        Assert.True(app.Shows("Enter a username to continue."));
        app.Type(0, "Westville Chem");
        app.Click("Register & continue");
        Assert.True(app.Shows("WELCOME BACK"));
        // Registering in the app completes the whole quest, not just the current step.
        Assert.Equal(EQuestState.Completed, son.State);
    }

    private static readonly SonSettings Rules = new(); // Bagman I, 2 employees, Heavenly made by hand, 60 min delay
    /// <summary>
    /// Progress holding a personally produced quality of 4, reused by the facts below as a
    /// qualifying production record.
    /// </summary>
    private static readonly SonUnlockProgress MadeHeavenly = SonUnlockRules.RecordProduction(new SonUnlockProgress(), 4, true);

    [Fact]
    public void OnlyPersonallyProducedQualityCountsAndTheBestIsKept()
    {
        // Unverified production leaves the highest quality at -1. A later, lower quality does not
        // replace the recorded 4, and 5 is out of range.
        Assert.Equal(-1, SonUnlockRules.RecordProduction(new SonUnlockProgress(), 4, false).HighestVerifiedProducedQuality);
        Assert.Equal(4, SonUnlockRules.RecordProduction(MadeHeavenly, 2, true).HighestVerifiedProducedQuality);
        Assert.Throws<ArgumentOutOfRangeException>(() => SonUnlockRules.RecordProduction(MadeHeavenly, 5, true));
    }

    [Theory]
    [InlineData(3, 5, 2, 4, false)]  // Hustler V is below Bagman I
    [InlineData(4, 1, 2, 4, true)]
    [InlineData(5, 1, 1, 4, false)]  // one employee too few
    [InlineData(4, 1, 2, 3, false)]  // only Premium made
    public void QualifyingNeedsRankEmployeesAndProduction(int rank, int tier, int employees, int made, bool qualifies)
    {
        // Each case records one personal production of the given quality, then observes at minute
        // 100. A qualifying case stamps 100, and a failing one leaves null.
        var progress = SonUnlockRules.RecordProduction(new SonUnlockProgress(), made, true);
        Assert.Equal(qualifies ? 100 : null, SonUnlockRules.Observe(progress, Rules, 100, rank, tier, employees).QualifiedAtMinute);
    }

    [Fact]
    public void ProductionIsNotNeededWhenTheSettingIsOffAndTheFirstQualifyingMinuteIsKept()
    {
        var relaxed = new SonSettings { RequirePersonalProduction = false };
        SonUnlockProgress qualified = SonUnlockRules.Observe(new SonUnlockProgress(), relaxed, 100, 4, 1, 2);
        Assert.Equal(100, qualified.QualifiedAtMinute);
        // Once qualified, a later observation returns the same instance, even with far higher rank
        // and staff, so the first qualifying minute of 100 is kept.
        Assert.Same(qualified, SonUnlockRules.Observe(qualified, relaxed, 500, 10, 5, 50));
    }

    [Fact]
    public void MannyInvitesOnlyAfterTheDelayAndNoStepIsSkipped()
    {
        // Qualified at minute 100 with a 60-minute delay, the invitation is not due at 159, and
        // marking it then changes nothing; 160 is the first minute that takes.
        SonUnlockProgress qualified = SonUnlockRules.Observe(MadeHeavenly, Rules, 100, 4, 1, 2);
        Assert.False(SonUnlockRules.InvitationDue(qualified, Rules, 159));
        Assert.Same(qualified, SonUnlockRules.MarkInvited(qualified, Rules, 159));
        // Handoff before invitation throws, and so does registering before the handoff, so no step
        // can be skipped.
        Assert.Throws<InvalidOperationException>(() => SonUnlockRules.CompletePhoneHandoff(qualified));

        SonUnlockProgress invited = SonUnlockRules.MarkInvited(qualified, Rules, 160);
        Assert.True(invited.Invited);
        // Once invited, the invitation is never due again, however late the minute.
        Assert.False(SonUnlockRules.InvitationDue(invited, Rules, 500));
        Assert.Throws<InvalidOperationException>(() => SonUnlockRules.Register(invited));
        // Progress marked invited, with every other field left at its default, fails validation.
        Assert.Throws<InvalidDataException>(() => SonUnlockRules.Validate(new SonUnlockProgress(Invited: true)));
    }

    [Fact]
    public void MissionCompleteFinishesEveryStepAndKeepsEarlierProgress()
    {
        var save = new SonSave { Unlock = new SonUnlockProgress(2, 50), Tutorials = { ["son.intro"] = 3 } };
        // The returned save has every unlock flag set and keeps the saved 2 and 50 and the
        // existing tutorial count, and it adds a completion count of 1. The input save is left
        // without that key.
        var done = SonMissionCompleteRules.Plan(save, 900);

        Assert.Equal(new SonUnlockProgress(2, 50, true, true, true), done.Unlock);
        Assert.Equal(3, done.Tutorials["son.intro"]);
        Assert.Equal(1, done.Tutorials["son.missions.completed"]);
        Assert.False(save.Tutorials.ContainsKey("son.missions.completed"));
        Assert.True(SonMissionCompleteRules.Matches(new[] { "MissionComplete" }));
        // A lowercase command with an extra word is refused.
        Assert.False(SonMissionCompleteRules.Matches(new[] { "missioncomplete", "now" }));
    }

    [Fact]
    public void StartSonNeedsTheDeveloperConsoleAndKeepsARegistration()
    {
        // Starting without the developer console throws, and progress that is already registered
        // comes back as the same instance.
        Assert.Throws<InvalidOperationException>(() => SonDeveloperRules.Start(new SonUnlockProgress(), false, 10));
        var registered = new SonUnlockProgress(4, 5, true, true, true);
        Assert.Same(registered, SonDeveloperRules.Start(registered, true, 10));
        // RequiredXP gives the shortfall to the target (1000 - 750 = 250), and 0 once XP is
        // already past it.
        Assert.Equal(250, SonDeveloperRules.RequiredXP(750, 1000));
        Assert.Equal(0, SonDeveloperRules.RequiredXP(1200, 1000));
    }
}
