/*
 * Tests the strainonator.methmixer mixing station, known as the Crank-O-Nator, in two in-world
 * sessions and through the rules in MethMixerItemRules. The station flow adds Base Pseudo, a
 * banana and then Glucos, names the result and collects a Blue Crank prototype flask. The
 * packaging flow drops Base Pseudo bought from SON into an Empty Custom Vial. The rule tests pin
 * which flask IDs the mixer takes back as input, which flasks may cook and which IDs count as
 * prototypes.
 */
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

// Job 9: the Crank-O-Nator's mixed pseudo flasks: prototypes before SON registration, cookable flasks after.
[Collection(InWorldCollection.Name)]
public class CrankONatorTests
{
    /// <summary>
    /// BasePseudo has no ingredients, and Mixed is the same record with a banana added and a new
    /// name; the rule tests use this pair to tell a mixed strain from its bare base.
    /// </summary>
    private static readonly StrainRecord BasePseudo = new() { Kind = StrainKind.Meth, BaseId = "pseudo", Name = "Pseudo" };
    private static readonly StrainRecord Mixed = BasePseudo with { Ingredients = new[] { "banana" }, Name = "Blue" };

    [Fact]
    public void BasePseudoGlucosAndABananaMakeANamedPrototypeFlask()
    {
        using var game = new InWorld();
        using var unlocked = StationUse.Unlocked(game);
        game.Command("give BasePseudoVial 1");
        game.Command("give strainonator.glucos 1");
        game.Command("give banana 1");
        var crank = PlacingTests.Place("strainonator.methmixer", 0).Cast<MixingStation>();
        game.World.RunFrames(10);
        // Interacting opens MixingStationInterface, and the test then finds its buttons and slots
        // by object name rather than through typed fields.
        crank.IntObj.StartInteract();
        var panel = MixingStationInterface.Instance;
        var processor = StationUse.Find<Button>(panel, "MethMixer_ProcessorView");
        var finish = StationUse.Find<Button>(panel, "MethMixer_Finish");
        StationUse.Drag("Base Pseudo", StationUse.Find<ItemSlotUI>(panel, "MethMixerSlot_0"));
        // The processor view button is pressed again after each ingredient drag.
        processor.onClick.Invoke();
        StationUse.Drag("Banana", StationUse.Find<ItemSlotUI>(panel, "MethMixerSlot_3"));
        processor.onClick.Invoke();
        game.World.RunFrames(60);
        // With no Glucos loaded, the finish button must stay disabled and the instruction label
        // must name the missing slot.
        Assert.False(finish.interactable);
        Assert.Equal("Add Glucos to its unlocked slot.", panel.InstructionLabel.text);
        Assert.Equal("Finished", finish.GetComponentInChildren<Il2CppTMPro.TMP_Text>().text);
        Assert.Equal("Processor (1/16)", processor.GetComponentInChildren<Il2CppTMPro.TMP_Text>().text);

        StationUse.Drag("Glucos", StationUse.Find<ItemSlotUI>(panel, "MethMixerSlot_1"));
        // Finish is checked only after Glucos is in slot 1 and another 240 frames have run.
        game.World.RunFrames(60 * 4);
        Assert.True(finish.interactable);
        finish.onClick.Invoke();
        // The name given here becomes the flask's item name, which the hotbar lookup below finds
        // as Blue Crank; the 3600 frames that follow let the mix run before the output slot is
        // checked.
        StationUse.Name("Blue Crank");
        game.World.RunFrames(60 * 60);

        Assert.Equal("Collect the prototype flask.", panel.InstructionLabel.text);
        var output = StationUse.Find<ItemSlotUI>(panel, "MethMixerSlot_19");
        Assert.True(output.gameObject.activeInHierarchy);
        // Clicking the output slot and then an empty hotbar slot moves the flask, which must leave
        // the crank's output at 0.
        ItemUIManager.Instance.SlotClicked(output);
        ItemUIManager.Instance.SlotClicked(HUD.Instance.slotUIs.First(u => u.assignedSlot.ItemInstance == null));
        Assert.Equal(1, CustomStrainTests.Carried("Blue Crank").assignedSlot.Quantity);
        Assert.Equal(0, crank.OutputSlot.Quantity);
        Assert.DoesNotContain("no visible native geometry", game.Log);
    }

    [Fact]
    public void BasePseudoPillsBoughtFromSonAreDroppedIntoACustomVialAtThePackagingStation()
    {
        using var game = new InWorld();
        // Completing the mission and turning on instant deliveries let the van purchase arrive
        // without waiting for a delivery.
        game.Command("son missioncomplete");
        game.Command("set sondeliveriesinstant true");
        SonApp.Open(game).BuyFromVan("Base Pseudo");
        game.Command("give strainonator.emptyseedvial 1");
        var packer = PlacingTests.Place("packagingstation", 6).Cast<PackagingStation>();
        game.World.RunFrames(10);
        packer.Use();
        var panel = PackagingStationCanvas.Instance;
        StationUse.Drag("Base Pseudo", panel.ProductSlotUI);
        game.World.RunFrames(10);
        // Only the product is loaded at this point, so Begin must stay off until the vial goes in.
        Assert.False(panel.BeginButton.interactable);
        Assert.Equal("Add an Empty Custom Vial to the packaging slot.", panel.InstructionLabel.text);

        StationUse.Drag("Empty Custom Vial", panel.PackagingSlotUI);
        game.World.RunFrames(10);
        panel.BeginButton.onClick.Invoke();
        game.World.RunFrames(60);
        var mouth = packer.GetComponentsInChildren<Transform>().First(t => t.name == "Packaging_OpenMouth").position;
        // Each draggable under the station is dragged from 0.05 above the Packaging_OpenMouth
        // transform to 0.05 below it, so it passes through the opening.
        foreach (var pill in packer.GetComponentsInChildren<Draggable>().ToArray())
            StationUse.DragTo(game, pill, mouth + Vector3.up * 0.05f, mouth + Vector3.down * 0.05f);
        game.World.RunFrames(120);

        // The null-conditional keeps an empty output from throwing, so a missing item fails the
        // EndsWith check instead; the product and packaging slots must both end up empty.
        Assert.EndsWith(".basevial", packer.OutputSlot.ItemInstance?.Definition.ID);
        Assert.Equal(1, packer.OutputSlot.Quantity);
        Assert.Equal(0, packer.ProductSlot.Quantity + packer.PackagingSlot.Quantity);
    }

    [Fact]
    public void BothFlasksOfAMixedStrainGoBackIntoTheMixer()
    {
        // The third record copies Mixed as a weed strain with a weed base, so it shares the name
        // and ingredients yet must not be accepted by the meth mixer.
        var strains = new[] { BasePseudo, Mixed, Mixed with { Kind = StrainKind.Weed, BaseId = "ogkushseed" } };
        // Both flask IDs of Mixed are accepted, and the prototype lookup hands back the same
        // record instance; the bare base and the weed copy are refused.
        Assert.True(MethMixerItemRules.TryInput(strains, MethMixerItemRules.PrototypeId(Mixed), out var fromPrototype));
        Assert.Same(Mixed, fromPrototype);
        Assert.True(MethMixerItemRules.TryInput(strains, MethMixerItemRules.RegisteredId(Mixed), out _));
        Assert.False(MethMixerItemRules.TryInput(strains, MethMixerItemRules.PrototypeId(BasePseudo), out _));
        Assert.False(MethMixerItemRules.TryInput(strains, MethMixerItemRules.PrototypeId(strains[2]), out _));
    }

    [Fact]
    public void OnlyTheRegisteredFlaskOfARegisteredStrainCooks()
    {
        // Cooking needs the registered ID, a strain flagged as registered and a strain that is not
        // the bare base; dropping any one of these gives false.
        Assert.True(MethMixerItemRules.CanCook(MethMixerItemRules.RegisteredId(Mixed), Mixed, registered: true));
        Assert.False(MethMixerItemRules.CanCook(MethMixerItemRules.RegisteredId(Mixed), Mixed, registered: false));
        Assert.False(MethMixerItemRules.CanCook(MethMixerItemRules.PrototypeId(Mixed), Mixed, registered: true));
        Assert.False(MethMixerItemRules.CanCook(MethMixerItemRules.RegisteredId(BasePseudo), BasePseudo, registered: true));
    }

    [Fact]
    public void PrototypesAreRecognisedWithOrWithoutTheirStrain()
    {
        // The one-argument form recognises a prototype ID on its own, while passing BasePseudo
        // makes Mixed's prototype ID no longer count.
        Assert.True(MethMixerItemRules.IsPrototype(MethMixerItemRules.PrototypeId(Mixed)));
        Assert.False(MethMixerItemRules.IsPrototype(MethMixerItemRules.RegisteredId(Mixed)));
        Assert.False(MethMixerItemRules.IsPrototype(MethMixerItemRules.PrototypeId(Mixed), BasePseudo));
    }
}
