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

// Job 8: the MarryJane-O-Nator turns a prepared seed vial, an empty vial, Mary Jane and ingredients into a liquid prototype vial.
[Collection(InWorldCollection.Name)]
public class ReGeneTests
{
    /// <summary>
    /// Settings for the rule tests below only. The in-world tests use the cfg that InWorld wrote.
    /// </summary>
    private static readonly SonSettings Settings = new() { ReGeneProcessingSeconds = 90 };

    // The seed dropped into a custom vial at the packaging station makes the prepared seed vial; the MarryJane-O-Nator
    // refuses to finish without an empty vial, then with it is named, poured, drawn, injected and gives one liquid prototype.
    [Fact]
    public void APreparedSeedVialEmptyVialMaryJaneAndAnIngredientGiveOneLiquidPrototypeButNotWithoutTheVial()
    {
        using var game = new InWorld();
        // The stations need the SON unlocked. This is disposed when the test ends.
        using var unlocked = StationUse.Unlocked(game);
        var (regene, panel) = Load(game, 0);
        // Finish stays disabled until the empty vial is loaded.
        Assert.False(StationUse.Find<Button>(panel, "ReGene_Finish").interactable);
        Assert.Equal("Complete the unlocked seed, vial, Mary Jane, and ingredient inputs.", panel.InstructionLabel.text);

        Finish(game, regene, panel, "Banana Kush");
        // The output is named after the strain name typed at Finish, and exactly one is made.
        Assert.Equal("Banana Kush Liquid Prototype", regene.OutputSlot.ItemInstance?.Definition.Name);
        Assert.Equal(1, regene.OutputSlot.Quantity);
    }

    // Prepares an OG Kush seed vial at a packaging station, places the MarryJane-O-Nator at x on the barn's grid and loads it
    // with the vial, Mary Jane and a banana, all but the empty vial.
    internal static (MixingStation, MixingStationInterface) Load(InWorld game, int x)
    {
        game.Command("give ogkushseed 1");
        // Two empty vials are given: one goes into the seed at the packaging station, the other
        // into the MarryJane-O-Nator's vial slot in Finish.
        game.Command("give strainonator.emptyseedvial 2");
        game.Command("give strainonator.maryjane 1");
        game.Command("give banana 1");
        // The packaging station goes on a different cell from x, where the MarryJane-O-Nator is
        // placed below.
        var packer = PlacingTests.Place("packagingstation", x + 6).Cast<PackagingStation>();
        game.World.RunFrames(10);
        packer.Use();
        var packing = PackagingStationCanvas.Instance;
        StationUse.Drag("OG Kush Seed", packing.ProductSlotUI);
        // Only one vial is dragged, keeping the second for Finish.
        StationUse.Drag("Empty Custom Vial", packing.PackagingSlotUI, 1);
        game.World.RunFrames(10);
        packing.BeginButton.onClick.Invoke();
        game.World.RunFrames(60);
        var mouth = packer.GetComponentsInChildren<Transform>().First(t => t.name == "Packaging_OpenMouth").position;
        var seed = packer.GetComponentsInChildren<Draggable>().First();
        // The seed is dragged from just above the vial's mouth to just below it, dropping it in.
        StationUse.DragTo(game, seed, mouth + Vector3.up * 0.05f, mouth + Vector3.down * 0.05f);
        Assert.Equal("OG Kush Prepared Seed", packer.OutputSlot.ItemInstance?.Definition.Name);
        ItemUIManager.Instance.SlotClicked(packing.OutputSlotUI);
        // The prepared seed is moved to hotbar slot 5, where the later drag by name finds it.
        ItemUIManager.Instance.SlotClicked(HUD.Instance.slotUIs[5]);
        packing.Close();

        var regene = PlacingTests.Place("strainonator.regeneonator", x).Cast<MixingStation>();
        game.World.RunFrames(10);
        regene.IntObj.StartInteract();
        var panel = MixingStationInterface.Instance;
        var processor = StationUse.Find<Button>(panel, "ReGene_ProcessorView");
        // Slot 1 is left empty here. The empty vial goes there only in Finish, which is what the
        // refusal test relies on.
        StationUse.Drag("OG Kush Prepared Seed", StationUse.Find<ItemSlotUI>(panel, "ReGeneSlot_0"));
        StationUse.Drag("Mary Jane", StationUse.Find<ItemSlotUI>(panel, "ReGeneSlot_2"));
        // The ingredient slot is filled between the two presses of the processor view button.
        processor.onClick.Invoke();
        StationUse.Drag("Banana", StationUse.Find<ItemSlotUI>(panel, "ReGeneSlot_3"));
        processor.onClick.Invoke();
        game.World.RunFrames(60 * 4);
        return (regene, panel);
    }

    // Adds the empty vial, presses Finished and names the strain; takes the cap off, pours Mary Jane into the funnel, pulls
    // the plunger up, docks the syringe in the middle bay and waits out the injection and the processing.
    internal static void Finish(InWorld game, MixingStation regene, MixingStationInterface panel, string name)
    {
        StationUse.Drag("Empty Custom Vial", StationUse.Find<ItemSlotUI>(panel, "ReGeneSlot_1"));
        game.World.RunFrames(60 * 4);
        StationUse.Find<Button>(panel, "ReGene_Finish").onClick.Invoke();
        game.World.RunFrames(10);
        StationUse.Name(name);
        game.World.RunFrames(60 * 3);
        // The cap comes off before the pour.
        var cap = regene.GetComponentsInChildren<Draggable>().First(d => d.name == "Mary Jane cap");
        StationUse.DragTo(game, cap, cap.transform.position + Vector3.up * 0.1f);
        StationUse.Pour(game, regene, "ReGene_FunnelReceiver");
        game.World.RunFrames(60 * 5);
        var plunger = regene.GetComponentsInChildren<Draggable>().First(d => d.name == "Transfer_Plunger");
        StationUse.DragTo(game, plunger, plunger.transform.position + Vector3.up * 0.15f);
        var syringe = regene.GetComponentsInChildren<Draggable>().First(d => d.name == "Transfer_Syringe");
        var bay = regene.GetComponentsInChildren<Transform>().First(t => t.name == "Syringe_Machine_Dock").position;
        // The syringe is lifted, carried above the dock and lowered into it.
        StationUse.DragTo(game, syringe, syringe.transform.position + Vector3.up * 0.15f, bay + Vector3.up * 0.15f, bay);
        // These 165 seconds wait out the injection and the processing.
        game.World.RunFrames(60 * 165);
    }

    [Fact]
    public void APreparedCocaSeedVialMakesACocaStrain()
    {
        // The input kind decides the strain kind, so a prepared coca seed vial gives Coca.
        Assert.Equal(StrainKind.Coca, ReGeneRules.Finish(ReGeneInputKind.PreparedCocaSeedVial, "cocaseed", new[] { "banana" }, 1, 1, 1, Settings).Kind);
    }

    [Fact]
    public void PrototypesMissingInputsAndBadRecipesCannotStartACycle()
    {
        // A liquid prototype cannot be the seed input.
        Assert.Throws<InvalidOperationException>(() => ReGeneRules.Finish(ReGeneInputKind.LiquidPrototype, "ogkushseed", new[] { "banana" }, 1, 1, 1, Settings));
        // A zero in either of the last two counts refuses the cycle.
        Assert.Throws<InvalidOperationException>(() => ReGeneRules.Finish(ReGeneInputKind.PreparedWeedSeedVial, "ogkushseed", new[] { "banana" }, 1, 0, 1, Settings));
        Assert.Throws<InvalidOperationException>(() => ReGeneRules.Finish(ReGeneInputKind.PreparedWeedSeedVial, "ogkushseed", new[] { "banana" }, 1, 1, 0, Settings));
        Assert.Throws<ArgumentException>(() => ReGeneRules.Finish(ReGeneInputKind.PreparedWeedSeedVial, "ogkushseed", new string[0], 1, 1, 1, Settings));
        // Seventeen ingredients are refused, as are none.
        Assert.Throws<ArgumentException>(() => ReGeneRules.Finish(ReGeneInputKind.PreparedWeedSeedVial, "ogkushseed", Enumerable.Repeat("banana", 17), 1, 1, 1, Settings));
        // A blank seed id is refused.
        Assert.Throws<ArgumentException>(() => ReGeneRules.Finish(ReGeneInputKind.PreparedWeedSeedVial, " ", new[] { "banana" }, 1, 1, 1, Settings));
    }
}
