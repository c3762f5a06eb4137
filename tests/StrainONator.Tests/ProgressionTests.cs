using System.IO;
using BrateVo;
using Xunit;

namespace StrainONator.Tests;

// Job 15: unlock requirements, Manny's invitation and phone handoff, registration and the developer shortcuts.
public class ProgressionTests
{
    private static readonly SonSettings Rules = new(); // Bagman I, 2 employees, Heavenly made by hand, 60 min delay
    private static readonly SonUnlockProgress MadeHeavenly = SonUnlockRules.RecordProduction(new SonUnlockProgress(), 4, true);

    [Fact]
    public void OnlyPersonallyProducedQualityCountsAndTheBestIsKept()
    {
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
        var progress = SonUnlockRules.RecordProduction(new SonUnlockProgress(), made, true);
        Assert.Equal(qualifies ? 100 : null, SonUnlockRules.Observe(progress, Rules, 100, rank, tier, employees).QualifiedAtMinute);
    }

    [Fact]
    public void ProductionIsNotNeededWhenTheSettingIsOffAndTheFirstQualifyingMinuteIsKept()
    {
        var relaxed = new SonSettings { RequirePersonalProduction = false };
        SonUnlockProgress qualified = SonUnlockRules.Observe(new SonUnlockProgress(), relaxed, 100, 4, 1, 2);
        Assert.Equal(100, qualified.QualifiedAtMinute);
        Assert.Same(qualified, SonUnlockRules.Observe(qualified, relaxed, 500, 10, 5, 50));
    }

    [Fact]
    public void MannyInvitesOnlyAfterTheDelayThenPhoneThenRegistration()
    {
        SonUnlockProgress qualified = SonUnlockRules.Observe(MadeHeavenly, Rules, 100, 4, 1, 2);
        Assert.False(SonUnlockRules.InvitationDue(qualified, Rules, 159));
        Assert.Same(qualified, SonUnlockRules.MarkInvited(qualified, Rules, 159));
        Assert.Throws<InvalidOperationException>(() => SonUnlockRules.CompletePhoneHandoff(qualified));

        SonUnlockProgress invited = SonUnlockRules.MarkInvited(qualified, Rules, 160);
        Assert.True(invited.Invited);
        Assert.False(SonUnlockRules.InvitationDue(invited, Rules, 500));
        Assert.Throws<InvalidOperationException>(() => SonUnlockRules.Register(invited));

        SonUnlockProgress registered = SonUnlockRules.Register(SonUnlockRules.CompletePhoneHandoff(invited));
        Assert.Equal(new SonUnlockProgress(4, 100, true, true, true), registered);
        Assert.Throws<InvalidDataException>(() => SonUnlockRules.Validate(new SonUnlockProgress(Invited: true)));
    }

    [Fact]
    public void MissionCompleteFinishesEveryStepAndKeepsEarlierProgress()
    {
        var save = new SonSave { Unlock = new SonUnlockProgress(2, 50), Tutorials = { ["son.intro"] = 3 } };
        var done = SonMissionCompleteRules.Plan(save, 900);

        Assert.Equal(new SonUnlockProgress(2, 50, true, true, true), done.Unlock);
        Assert.Equal(3, done.Tutorials["son.intro"]);
        Assert.Equal(1, done.Tutorials["son.missions.completed"]);
        Assert.False(save.Tutorials.ContainsKey("son.missions.completed"));
        Assert.True(SonMissionCompleteRules.Matches(new[] { "MissionComplete" }));
        Assert.False(SonMissionCompleteRules.Matches(new[] { "missioncomplete", "now" }));
    }

    [Fact]
    public void StartSonNeedsTheDeveloperConsoleAndOnlyInvites()
    {
        Assert.Throws<InvalidOperationException>(() => SonDeveloperRules.Start(new SonUnlockProgress(), false, 10));
        Assert.Equal(new SonUnlockProgress(-1, 10, true), SonDeveloperRules.Start(new SonUnlockProgress(), true, 10));
        var registered = new SonUnlockProgress(4, 5, true, true, true);
        Assert.Same(registered, SonDeveloperRules.Start(registered, true, 10));
        Assert.Equal(250, SonDeveloperRules.RequiredXP(750, 1000));
        Assert.Equal(0, SonDeveloperRules.RequiredXP(1200, 1000));
    }
}
