/*
 * Drives one in-world session through the coca chain for a custom strain. A Male Coca Seed mixed
 * with a banana becomes Male Snow Seed. Five Snow Coca Leaf then go onto a drying rack, while two
 * drags of them plus gasoline go into a cauldron, which must yield ten Snow Base whose item ID is
 * tied to the mixed seed's. Native coca leaves cooked next in the same cauldron must still give
 * cocainebase, the rack must hand back premium leaves, and the log must hold no warning.
 */
using System.Linq;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Stations;
using Xunit;
using static StrainONator.Tests.CustomStrainTests;

namespace StrainONator.Tests;

// Job 11: a custom coca strain's leaves dry on the rack and cook in the cauldron into the strain's own base.
[Collection(InWorldCollection.Name)]
public class CocaProcessingTests
{
    [Fact]
    public void CustomLeavesDryAndCookIntoTheStrainsBaseFromTwentyLeavesWhileNativeLeavesStayNative()
    {
        using var game = new InWorld();
        game.Command("give Male Coca Seed 1");
        game.Command("give banana 1");
        var mixer = PlacingTests.Place("mixingstation", 0).Cast<MixingStation>();
        mixer.Use();
        Mix(game, MixingStationInterface.Instance, Carried("Male Coca Seed"), "banana", "Snow");
        Assert.Equal("Male Snow Seed", mixer.OutputSlot.ItemInstance.Definition.Name);
        MixingStationInterface.Instance.Close();

        game.Command("give Snow Coca Leaf 25");
        game.Command("give gasoline 2");
        game.Command("give cocaleaf 20");
        var rack = PlacingTests.Place("dryingrack", 4).Cast<DryingRack>();
        rack.Use();
        // Picks the hotbar slot that holds exactly five items, so the rack gets five leaves; the
        // final assertion expects five premium Snow Coca Leaf back from its output.
        Drag(HUD.Instance.slotUIs.First(u => u.assignedSlot.Quantity == 5), DryingRackCanvas.Instance.InputSlotUI);
        DryingRackCanvas.Instance.BeginButton.onClick.Invoke();
        DryingRackCanvas.Instance.Close();

        var cauldron = PlacingTests.Place("cauldron", 8).Cast<Cauldron>();
        var canvas = CauldronCanvas.Instance;
        cauldron.Use();
        Drag(Carried("Snow Coca Leaf"), canvas.IngredientSlotUIs[0]);
        Drag(Carried("Gasoline"), canvas.LiquidSlotUI);
        canvas.BeginButton.onClick.Invoke();
        // A single filled ingredient slot must not start the cook; only after the second slot is
        // filled does the same button start it.
        Assert.False(cauldron.isCooking);
        Drag(Carried("Snow Coca Leaf"), canvas.IngredientSlotUIs[1]);
        canvas.BeginButton.onClick.Invoke();
        Assert.True(cauldron.isCooking);
        // Moving the game clock forward by command lets the cook finish before its output is read;
        // the second cook further down relies on a later settime in the same way.
        game.Command("settime 1400");
        Assert.Equal("Snow Base", cauldron.OutputSlot.ItemInstance.Definition.Name);
        // The base's ID is the mixed seed's ID with .input swapped for .base, so a seed ID ending
        // in .input must pair with a base ID ending in .base.
        Assert.Equal(mixer.OutputSlot.ItemInstance.Definition.ID.Replace(".input", ".base"), cauldron.OutputSlot.ItemInstance.Definition.ID);
        Assert.Equal(10, cauldron.OutputSlot.Quantity);

        // Moves the finished base into the first empty hotbar slot, clearing the cauldron output
        // before the native leaves go in.
        Drag(canvas.OutputSlotUI, HUD.Instance.slotUIs.First(u => u.assignedSlot.ItemInstance == null));
        Drag(Carried("Coca Leaf"), canvas.IngredientSlotUIs[0]);
        Drag(Carried("Coca Leaf"), canvas.IngredientSlotUIs[1]);
        canvas.BeginButton.onClick.Invoke();
        game.Command("settime 2030");
        Assert.Equal("cocainebase", cauldron.OutputSlot.ItemInstance.Definition.ID);
        var dried = rack.OutputSlot.ItemInstance.Cast<QualityItemInstance>();
        Assert.Equal(("Snow Coca Leaf", EQuality.Premium, 5), (dried.Definition.Name, dried.Quality, dried.Quantity));
        Assert.DoesNotContain("[WARNING]", game.Log);
    }
}
