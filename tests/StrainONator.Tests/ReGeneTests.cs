using System.Linq;
using BrateVo;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace StrainONator.Tests;

// Job 8: the MarryJane-O-Nator turns a prepared seed vial, an empty vial and Mary Jane into a prototype seed vial.
[Collection(InWorldCollection.Name)]
public class ReGeneTests
{
    private static readonly SonSettings Settings = new() { ReGeneProcessingSeconds = 90 };

    // The seed is dropped into a custom vial at the packaging station; the MarryJane-O-Nator then refuses to finish
    // without an empty vial. (Its task stops at the Mary Jane pour: the bottle is carried to the funnel by rigidbody
    // velocities, which the physics stand-in does not integrate.)
    [Fact]
    public void APreparedSeedVialIsMadeAtThePackagingStationAndTheMachineRefusesWithoutAnEmptyVial()
    {
        using var game = new InWorld();
        using var unlocked = StationUse.Unlocked(game);
        game.Command("give ogkushseed 1");
        game.Command("give strainonator.emptyseedvial 1");
        game.Command("give strainonator.maryjane 1");
        game.Command("give banana 1");
        var packer = PlacingTests.Place("packagingstation", 6).Cast<PackagingStation>();
        game.World.RunFrames(10);
        packer.Use();
        var packing = PackagingStationCanvas.Instance;
        StationUse.Drag("OG Kush Seed", packing.ProductSlotUI);
        StationUse.Drag("Empty Custom Vial", packing.PackagingSlotUI);
        game.World.RunFrames(10);
        packing.BeginButton.onClick.Invoke();
        game.World.RunFrames(60);
        var mouth = packer.GetComponentsInChildren<Transform>().First(t => t.name == "Packaging_OpenMouth").position;
        var seed = packer.GetComponentsInChildren<Draggable>().First();
        StationUse.DragTo(game, seed, mouth + Vector3.up * 0.05f, mouth + Vector3.down * 0.05f);
        Assert.Equal("OG Kush Prepared Seed", packer.OutputSlot.ItemInstance?.Definition.Name);
        ItemUIManager.Instance.SlotClicked(packing.OutputSlotUI);
        ItemUIManager.Instance.SlotClicked(HUD.Instance.slotUIs[5]);
        packing.Close();

        var regene = PlacingTests.Place("strainonator.regeneonator", 0).Cast<MixingStation>();
        game.World.RunFrames(10);
        regene.IntObj.StartInteract();
        var panel = MixingStationInterface.Instance;
        var processor = StationUse.Find<Button>(panel, "ReGene_ProcessorView");
        StationUse.Drag("OG Kush Prepared Seed", StationUse.Find<ItemSlotUI>(panel, "ReGeneSlot_0"));
        StationUse.Drag("Mary Jane", StationUse.Find<ItemSlotUI>(panel, "ReGeneSlot_2"));
        processor.onClick.Invoke();
        StationUse.Drag("Banana", StationUse.Find<ItemSlotUI>(panel, "ReGeneSlot_3"));
        processor.onClick.Invoke();
        game.World.RunFrames(60 * 4);

        Assert.False(StationUse.Find<Button>(panel, "ReGene_Finish").interactable);
        Assert.Equal("Complete the unlocked seed, vial, Mary Jane, and ingredient inputs.", panel.InstructionLabel.text);
    }

    [Fact]
    public void APreparedSeedVialGivesOnePrototypeOfItsCropUsingOneOfEachInput()
    {
        ReGeneRecipePlan weed = ReGeneRules.Finish(ReGeneInputKind.PreparedWeedSeedVial, "ogkushseed", new[] { "banana", "cuke" }, 3, 2, 5, Settings);
        Assert.Equal(new ReGeneRecipePlan(StrainKind.Weed, "ogkushseed", weed.OrderedIngredients, 1, 1, 1, 1, 90), weed);
        Assert.Equal(new[] { "banana", "cuke" }, weed.OrderedIngredients);
        Assert.Equal(StrainKind.Coca, ReGeneRules.Finish(ReGeneInputKind.PreparedCocaSeedVial, "cocaseed", new[] { "banana" }, 1, 1, 1, Settings).Kind);
    }

    [Fact]
    public void PrototypesMissingInputsAndBadRecipesCannotStartACycle()
    {
        Assert.Throws<InvalidOperationException>(() => ReGeneRules.Finish(ReGeneInputKind.LiquidPrototype, "ogkushseed", new[] { "banana" }, 1, 1, 1, Settings));
        Assert.Throws<InvalidOperationException>(() => ReGeneRules.Finish(ReGeneInputKind.PreparedWeedSeedVial, "ogkushseed", new[] { "banana" }, 1, 0, 1, Settings));
        Assert.Throws<InvalidOperationException>(() => ReGeneRules.Finish(ReGeneInputKind.PreparedWeedSeedVial, "ogkushseed", new[] { "banana" }, 1, 1, 0, Settings));
        Assert.Throws<ArgumentException>(() => ReGeneRules.Finish(ReGeneInputKind.PreparedWeedSeedVial, "ogkushseed", new string[0], 1, 1, 1, Settings));
        Assert.Throws<ArgumentException>(() => ReGeneRules.Finish(ReGeneInputKind.PreparedWeedSeedVial, "ogkushseed", Enumerable.Repeat("banana", 17), 1, 1, 1, Settings));
        Assert.Throws<ArgumentException>(() => ReGeneRules.Finish(ReGeneInputKind.PreparedWeedSeedVial, " ", new[] { "banana" }, 1, 1, 1, Settings));
    }
}
