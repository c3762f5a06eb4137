/*
 * Drives the Heisenberg-O-Nator refinery in the game and checks its rule classes directly. Load is
 * shared setup: it gives liquid meth, Cellurators and an empty beaker, places the refinery at cell
 * 0, opens its panel and fills the product and ingredient slots, leaving the beaker to the caller.
 * The in-world fact shows that Begin stays disabled until a beaker is loaded, then pours twice and
 * reads a Premium output. The remaining facts build RefinerySave and RefineryBatch values by hand
 * through Poured. They test quality limits, batch size, the start condition, the beaker count,
 * countdown scaling and save validation.
 */
using System.IO;
using System.Linq;
using BrateVo;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Stations;
using Xunit;

namespace StrainONator.Tests;

// Job 6: the Heisenberg-O-Nator refines liquid meth one quality level up with one Cellurator per unit (and job 19: its
// sounds are the embedded WAVs).
[Collection(InWorldCollection.Name)]
public class RefineryTests
{
    /// <summary>
    /// A batch of 4 units at quality 3 with 150 of 150 seconds left and both fractions at 1. Facts
    /// pass .5 for a half-poured input, which is not enough to start processing.
    /// </summary>
    private static RefineryBatch Poured(float meth = 1, float reagent = 1) => new()
    {
        InputId = "liquidmeth", OutputId = "liquidmeth", Quality = 3, Quantity = 4,
        MethFraction = meth, ReagentFraction = reagent, RemainingSeconds = 150, DurationSeconds = 150,
    };

    // Liquid meth, Cellurators and an empty beaker given, a Heisenberg-O-Nator placed and opened, the meth and a Cellurator
    // dragged in.
    internal static (MixingStation, MixingStationInterface) Load(InWorld game, int cellurators = 1)
    {
        game.Command("give liquidmeth 1");
        game.Command("give strainonator.refiningagent " + cellurators);
        game.Command("give strainonator.emptybeaker 1");
        var refinery = PlacingTests.Place("strainonator.filter", 0).Cast<MixingStation>();
        game.World.RunFrames(10);
        refinery.IntObj.StartInteract();
        var panel = MixingStationInterface.Instance;
        StationUse.Drag("Liquid Meth", panel.ProductSlotUI);
        StationUse.Drag("Cellurator", panel.IngredientSlotUI);
        return (refinery, panel);
    }

    [Fact]
    public void PouringLiquidMethAndCelluratorIntoTheRefineryRaisesItOneQuality()
    {
        using var game = new InWorld();
        using var unlocked = StationUse.Unlocked(game);
        var (refinery, panel) = Load(game);
        game.World.RunFrames(10);
        // With no beaker loaded, Begin is disabled and the panel asks for one.
        Assert.False(panel.BeginButton.interactable);
        Assert.Equal("Load an empty beaker into the dispenser.", panel.InstructionLabel.text);

        StationUse.Drag("Empty Beaker", StationUse.Find<ItemSlotUI>(panel, "RefineryBeakerSlot"));
        game.World.RunFrames(10);
        panel.BeginButton.onClick.Invoke();
        // Two pours go into the same funnel receiver before the wait; 25 seconds of frames cover
        // the 20-second countdown read in the placing test.
        StationUse.Pour(game, refinery, "Refinery_FunnelReceiver");
        StationUse.Pour(game, refinery, "Refinery_FunnelReceiver");
        game.World.RunFrames(60 * 25);

        var refined = refinery.OutputSlot.ItemInstance.Cast<QualityItemInstance>();
        Assert.Equal("Liquid Meth", refined.Definition.Name);
        Assert.Equal(EQuality.Premium, refined.Quality);
        Assert.Equal(2, TrashManager.Instance._trashItems.Count);
        // The burner clip must have samples as well as the right name, so a clip that loaded empty
        // fails.
        Assert.Contains(refinery.GetComponentsInChildren<UnityEngine.AudioSource>(true), a => a.clip?.name == "SON_burner" && a.clip.samples > 0);
    }

    [Fact]
    public void EachPassRaisesQualityByOneButNeverPastHeavenly()
    {
        // Quality 4 is the top: it cannot improve, and Improve throws rather than clamping.
        Assert.False(MethFiltrationRules.CanImprove(4));
        Assert.Throws<ArgumentOutOfRangeException>(() => MethFiltrationRules.Improve(4));

        // BelowTarget holds for quality 3 against target 4 but not for an equal quality; quality 2
        // against target 5 is false as well.
        Assert.True(RefineryRules.BelowTarget(3, 4));
        Assert.False(RefineryRules.BelowTarget(4, 4));
        Assert.False(RefineryRules.BelowTarget(2, 5));
    }

    [Fact]
    public void ABatchIsLimitedByMethCelluratorAndStationMaximum()
    {
        // The batch is the smallest of the meth, the Cellurators and the station maximum: min(5,
        // 3, 10) = 3, min(20, 20, 10) = 10, and no Cellurators gives 0.
        Assert.Equal(3, MethFiltrationRules.BatchQuantity(5, 3, 10));
        Assert.Equal(10, MethFiltrationRules.BatchQuantity(20, 20, 10));
        Assert.Equal(0, MethFiltrationRules.BatchQuantity(5, 0, 10));
    }

    [Fact]
    public void ProcessingStartsOnlyAfterBothPoursAndPausesWhileBlocked()
    {
        // With half-poured meth, BeginProcessing throws while TryBeginProcessing just returns
        // false.
        var state = new RefinerySave { Beaker = true, Batch = Poured(meth: .5f) };
        Assert.Throws<InvalidOperationException>(() => RefineryRules.BeginProcessing(state));
        Assert.False(RefineryRules.TryBeginProcessing(state, blocked: false));

        state.Batch = Poured();
        // A fully poured batch that is blocked also refuses to start, and a paused Tick keeps all
        // 150 seconds.
        Assert.False(RefineryRules.TryBeginProcessing(state, blocked: true));
        Assert.Equal(150, RefineryRules.Tick(150, 1, paused: true));
    }

    [Fact]
    public void TheEmptyBeakerStackCountsTheReceiverUntilItHoldsOutput()
    {
        var state = new RefinerySave();
        // With 3 beakers the slot shows 3 and there is room for 7 more, so the stack tops out at
        // 10 and 11 throws.
        RefineryRules.SetBeakerQuantity(state, 3);
        Assert.Equal(3, RefineryRules.BeakerSlotQuantity(state));
        Assert.Equal(7, RefineryRules.BeakerCapacity(state, 3, true, false));
        Assert.Throws<InvalidOperationException>(() => RefineryRules.SetBeakerQuantity(state, 11));

        // Once the receiver holds output, the slot counts one beaker fewer, nothing more fits, and
        // the count cannot drop to 1.
        state.HasOutput = true;
        Assert.Equal(2, RefineryRules.BeakerSlotQuantity(state));
        Assert.Equal(0, RefineryRules.BeakerCapacity(state, 2, true, false));
        Assert.Throws<InvalidOperationException>(() => RefineryRules.SetBeakerQuantity(state, 1));

        // Removing the beaker clears the output and leaves the slot count at 2.
        RefineryRules.RemoveBeaker(state);
        Assert.False(state.HasOutput);
        Assert.Equal(2, RefineryRules.BeakerSlotQuantity(state));
    }

    [Fact]
    public void OldTwentySecondCountdownsScaleToTheNewDuration()
    {
        RefineryBatch running = Poured();
        // A running countdown with 10 of 20 seconds left is half done, and half of the new
        // duration is 75.
        running.Processing = true; running.RemainingSeconds = 10; running.DurationSeconds = 20;
        RefineryRules.UpgradeLegacyTiming(running);
        Assert.Equal(75, running.RemainingSeconds);
        Assert.Equal(RefineryRules.Duration, running.DurationSeconds);

        RefineryBatch waiting = Poured(.5f);
        waiting.RemainingSeconds = 10;
        // A batch that is not yet processing but has a shortened countdown is refused as bad data
        // rather than scaled.
        Assert.Throws<InvalidDataException>(() => RefineryRules.UpgradeLegacyTiming(waiting));
    }

    [Fact]
    public void InconsistentSavedRefineriesAreRefused()
    {
        // Validate refuses a batch with no beaker, a beaker already holding output alongside a
        // batch, and a half-poured batch marked as processing.
        Assert.Throws<InvalidDataException>(() => RefineryRules.Validate(new RefinerySave { Batch = Poured() }));
        Assert.Throws<InvalidDataException>(() => RefineryRules.Validate(new RefinerySave { Beaker = true, HasOutput = true, Batch = Poured() }));
        RefineryBatch half = Poured(.5f);
        half.Processing = true;
        Assert.Throws<InvalidDataException>(() => RefineryRules.Validate(new RefinerySave { Beaker = true, Batch = half }));
    }
}
