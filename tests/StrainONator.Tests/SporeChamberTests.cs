/*
 * Runs the chamber in a live game. With one syringe the panel keeps Begin disabled and asks for
 * the right slot; with the second syringe and the bananas it starts, takes a name, and after the
 * blend leaves two named prototypes and no inputs. The remaining tests call SporeChamberRules
 * directly: Next refuses a strain that is not spores, Tick moves the blend timer forward, and
 * Validate rejects saved chambers that do not hold together.
 */
using System.IO;
using BrateVo;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Stations;
using Xunit;

namespace StrainONator.Tests;

// Job 7: the Spore-O-Nator takes a matching syringe per side and two mixers and yields two prototypes.
[Collection(InWorldCollection.Name)]
public class SporeChamberTests
{
    /// <summary>
    /// The spore strain used as the parent in the rule tests; "with" copies change its kind or ID.
    /// </summary>
    private static readonly StrainRecord Spores = new() { Kind = StrainKind.Spores, BaseId = "sporesyringe", Name = "Shroom" };

    [Fact]
    public void ASyringePerSideAndTwoBananasBlendIntoTwoPrototypesOfTheNamedStrain()
    {
        using var game = new InWorld();
        using var unlocked = StationUse.Unlocked(game);
        game.Command("give sporesyringe 2");
        game.Command("give banana 2");
        var chamber = PlacingTests.Place("strainonator.sporechamber", 0).Cast<MixingStation>();
        game.World.RunFrames(10);
        chamber.IntObj.StartInteract();
        var panel = MixingStationInterface.Instance;
        // An amount of 1 moves a single syringe, so the second one stays on the hotbar for the
        // other side.
        StationUse.Drag("Spore Syringe", panel.ProductSlotUI, 1);
        StationUse.Drag("Banana", StationUse.Find<ItemSlotUI>(panel, "SporeChamberIngredientSlot"));
        game.World.RunFrames(60);
        Assert.False(panel.BeginButton.interactable);
        // With only the left side filled, Begin stays disabled and the label asks for a matching
        // syringe on the right.
        Assert.Equal("Add a matching full syringe to the right slot.", panel.InstructionLabel.text);

        StationUse.Drag("Spore Syringe", panel.IngredientSlotUI);
        game.World.RunFrames(120);
        Assert.True(panel.BeginButton.interactable);
        panel.BeginButton.onClick.Invoke();
        // The name typed here becomes the start of the output item's name.
        StationUse.Name("Blue Shroom");
        // Runs 60 * 21 frames so the blend can finish.
        game.World.RunFrames(60 * 21);

        Assert.Equal(2, chamber.OutputSlot.Quantity);
        Assert.Equal("Blue Shroom Spore Prototype", chamber.OutputSlot.ItemInstance.Definition.Name);
        Assert.NotNull(chamber.OutputSlot.ItemInstance.Definition.Icon);
        // Both the syringe slot and the mixer slot end up empty.
        Assert.Equal(0, chamber.ProductSlot.Quantity + chamber.MixerSlot.Quantity);
    }

    [Fact]
    public void OnlySporeSyringesMix()
    {
        Assert.Throws<InvalidOperationException>(() => SporeChamberRules.Next(Spores with { Kind = StrainKind.Weed, BaseId = "ogkushseed" }, "banana"));
    }

    [Fact]
    public void TheBlendTimerPausesWhileSavingAndStopsAtItsDuration()
    {
        // While paused the elapsed time stays at 5.
        Assert.Equal(5, SporeChamberRules.Tick(5, 1, paused: true));
        // From 19.5 a step of 1 stops at 20, the blend's duration.
        Assert.Equal(20, SporeChamberRules.Tick(19.5f, 1, paused: false));
        // A NaN step leaves the elapsed time unchanged.
        Assert.Equal(5, SporeChamberRules.Tick(5, float.NaN, paused: false));
    }

    [Fact]
    public void SavedChambersMustReferToAKnownSporeStrainAndHoldOneThingAtATime()
    {
        StrainRecord mixed = SporeChamberRules.Next(Spores, "banana");
        var strains = new[] { Spores, mixed };
        var batch = new SporeChamberBatch { RecipeKey = mixed.Key, Elapsed = 3 };
        // A batch in progress with a known strain and no output passes validation.
        SporeChamberRules.Validate(new SporeChamberSave { Batch = batch }, strains);

        // Rejected saves: a batch together with output, an unknown recipe key, an elapsed time of
        // 21 (past the 20-second duration), and an ingredient whose JSON DataType does not match
        // its declared type.
        Assert.Throws<InvalidDataException>(() => SporeChamberRules.Validate(new SporeChamberSave { Batch = batch, HasOutput = true }, strains));
        Assert.Throws<InvalidDataException>(() => SporeChamberRules.Validate(new SporeChamberSave { Batch = new SporeChamberBatch { RecipeKey = "strainonator.unknown" } }, strains));
        Assert.Throws<InvalidDataException>(() => SporeChamberRules.Validate(new SporeChamberSave { Batch = new SporeChamberBatch { RecipeKey = mixed.Key, Elapsed = 21 } }, strains));
        Assert.Throws<InvalidDataException>(() => SporeChamberRules.Validate(new SporeChamberSave
        {
            IngredientType = "ItemData", IngredientJson = "{\"DataType\":\"OtherData\",\"ID\":\"banana\",\"Quantity\":2}",
        }, strains));
    }
}
