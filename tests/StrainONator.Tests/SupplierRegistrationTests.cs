/*
 * Makes a Crank-O-Nator prototype in a live game, registers it in the app's Register tab, and
 * hands it to the van, then checks that the 1,200 fee leaves the bank, the confirmation message
 * arrives, and the new product sells for 45. Prototype and Register are internal so other tests
 * can reuse them. The remaining tests call SupplierDropRules, which picks the strain family a
 * supplier takes and takes the fee from the box's cash stacks, and SonSubmittedSampleRules, which
 * decides when collected samples leave with the van.
 */
using BrateVo;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine.UI;
using Xunit;

namespace StrainONator.Tests;

// Job 16: a Crank-O-Nator prototype registered through the SON app's Register tab and handed to the van, then bought.
[Collection(InWorldCollection.Name)]
public class SupplierRegistrationTests
{
    [Fact]
    public void APrototypeNamedInTheAppAndHandedToTheVanIsRegisteredForTheFeeAndThenSoldFor45()
    {
        using var game = new InWorld();
        game.Command("son missioncomplete");
        Prototype(game, "Blue Crank");

        // The bank balance before registering, so each charge can be checked as a difference from
        // it.
        float bank = MoneyManager.Instance.sync___get_value_onlineBalance();
        var app = SonApp.Open(game);
        Register(game, app, "Blue Crank", "Blue Heaven");
        Assert.True(app.Shows("Registration fee   $1,200"));
        Assert.Equal(bank - 1200f, MoneyManager.Instance.sync___get_value_onlineBalance());
        Assert.Contains("Received 1 Blue Heaven prototype. Your strain is registered and available in SON. Any remaining samples stay with you.",
            ShippingTests.Messages());

        app.Click("Continue Shopping");
        app.Click("All Products");
        app.Add("Blue Heaven Pseudo");
        app.Click("View Cart");
        app.Click("Proceed to Checkout");
        Assert.True(app.Shows("Total   $45"));
        app.Click("Place Order");
        Assert.True(app.Shows("Order Placed"));
        // Both charges together: 1200 + 45 = 1245 taken from the starting balance.
        Assert.Equal(bank - 1245f, MoneyManager.Instance.sync___get_value_onlineBalance());
    }

    // A prototype flask made at the Crank-O-Nator from Base Pseudo, Glucos and an ingredient, named and carried.
    internal static void Prototype(InWorld game, string name, string ingredient = "banana")
    {
        game.Command("give BasePseudoVial 1");
        game.Command("give strainonator.glucos 1");
        game.Command("give " + ingredient + " 1");
        // Places the Crank-O-Nator at placement 0.
        var crank = PlacingTests.Place("strainonator.methmixer", 0).Cast<MixingStation>();
        game.World.RunFrames(10);
        crank.IntObj.StartInteract();
        var panel = MixingStationInterface.Instance;
        // Base Pseudo goes into slot 0 and Glucos into slot 1; the ProcessorView button is pressed
        // before and after the ingredient goes into slot 3.
        StationUse.Drag("Base Pseudo", StationUse.Find<ItemSlotUI>(panel, "MethMixerSlot_0"));
        StationUse.Drag("Glucos", StationUse.Find<ItemSlotUI>(panel, "MethMixerSlot_1"));
        StationUse.Find<Button>(panel, "MethMixer_ProcessorView").onClick.Invoke();
        // Drag matches items by display name, so the ingredient's name is taken from the registry
        // rather than from its ID.
        StationUse.Drag(Il2CppScheduleOne.Registry.GetItem(ingredient).Name, StationUse.Find<ItemSlotUI>(panel, "MethMixerSlot_3"));
        StationUse.Find<Button>(panel, "MethMixer_ProcessorView").onClick.Invoke();
        game.World.RunFrames(60 * 4);
        StationUse.Find<Button>(panel, "MethMixer_Finish").onClick.Invoke();
        StationUse.Name(name);
        // Runs 60 * 60 frames after naming, then moves the flask from slot 19 to the first empty
        // hotbar slot.
        game.World.RunFrames(60 * 60);
        ItemUIManager.Instance.SlotClicked(StationUse.Find<ItemSlotUI>(panel, "MethMixerSlot_19"));
        ItemUIManager.Instance.SlotClicked(HUD.Instance.slotUIs.First(u => u.assignedSlot.ItemInstance == null));
    }

    // In the app's Register tab: the carried prototype picked, named and booked; then at the van that comes at 23:00
    // the prototype dragged from the hotbar into its opened storage.
    internal static void Register(InWorld game, SonApp app, string prototype, string name)
    {
        app.Click("Register");
        app.Click(prototype);
        // Types the name into the app's first text field (index 0).
        app.Type(0, name);
        app.Click("Add Submission");
        app.Click("Request Pickup");
        Assert.True(app.Shows("Pickup Requested"));
        // 22:58, two minutes before the van's 23:00 arrival, as in the shipping test.
        game.Command("settime 2258");
        game.World.RunFrames(180);
        var van = PropertyManager.Instance.GetProperty("barn").LoadingDocks[0].StaticOccupant;
        van.Storage.Open();
        // The carried flask is matched by the start of its name, since its full name only begins
        // with the prototype's name.
        ItemUIManager.Instance.SlotClicked(HUD.Instance.slotUIs.First(u => u.assignedSlot.ItemInstance?.Definition.Name.StartsWith(prototype) == true));
        // The last active slot of the van's storage receives the flask.
        ItemUIManager.Instance.SlotClicked(StorageMenu.Instance.SlotsUIs.Last(u => u.gameObject.activeSelf));
        game.World.RunFrames(60);
        van.Storage.Close();
    }

    [Fact]
    public void SalvadorTakesCocaPhilTakesSporesOthersTheirOnlyFamily()
    {
        var weed = new[] { StrainKind.Weed, StrainKind.Weed };
        // When the first flag is set the family is Coca, and when the second is set it is Spores;
        // otherwise it is the one family all the strains share.
        Assert.Equal(StrainKind.Coca, SupplierDropRules.Family(true, false, weed));
        Assert.Equal(StrainKind.Spores, SupplierDropRules.Family(false, true, weed));
        Assert.Equal(StrainKind.Weed, SupplierDropRules.Family(false, false, weed));
        // Strains from more than one family give null.
        Assert.Null(SupplierDropRules.Family(false, false, new[] { StrainKind.Weed, StrainKind.Meth }));
    }

    [Fact]
    public void TheFeeIsTakenFromTheBoxStacksInOrderAndNeedsFullCash()
    {
        // Taking 500: 300 comes from the first stack, 200 from the second (leaving 50), and the
        // third stack is untouched.
        Assert.Equal(new[] { 0f, 50f, 20f }, SupplierDropRules.DeductCash(new[] { 300f, 250f, 20f }));
        Assert.Equal(new[] { 99.5f }, SupplierDropRules.DeductCash(new[] { 599.5f }));
        // Stacks totaling 499.99, a negative stack and an infinite stack all throw.
        Assert.Throws<InvalidOperationException>(() => SupplierDropRules.DeductCash(new[] { 300f, 199.99f }));
        Assert.Throws<InvalidOperationException>(() => SupplierDropRules.DeductCash(new[] { 900f, -1f }));
        Assert.Throws<InvalidOperationException>(() => SupplierDropRules.DeductCash(new[] { float.PositiveInfinity }));
    }

    [Fact]
    public void CollectedSamplesDepartWithTheVanOnlyAfterItsWindowAndWhenItIsGone()
    {
        // A sample receipt at minute 1400 showing the item in the barn van's slot 0.
        var receipt = new SonJournalEntry
        {
            Id = Guid.NewGuid(), Kind = SonJournalKind.Sample, GameMinute = 1400, Quantity = 1, ItemId = "kush.prototypevial",
            After = new[] { new SonSlotSnapshot("van:barn", 0, "ItemData", "{}") },
        };
        // A completed pickup whose window runs 1320-1680, with one sample line that has not
        // departed and points back to the receipt.
        var pickup = new SonPickup(Guid.NewGuid(), "barn", new SonVisit(1320, 1560, 1680), SonPickupStatus.Complete,
            new[] { new SonPickupLine("kush", "kush.prototypevial", "Kush", 0, true, receipt.Id) });
        var save = new SonSave { Pickups = { pickup }, Journal = { receipt with { WorkId = pickup.Id } } };

        // At minute 1500 the sample is still held, linked to that receipt.
        Assert.Equal(receipt.Id, Assert.Single(SonSubmittedSampleRules.Retained(save, "barn", 1500)).ReceiptId);
        // At 1679 the window is still open, and at 1680 with "barn" in the list the pickup is left
        // as the same object.
        SonSubmittedSampleRules.DepartExpired(save, 1679, new string[0]);
        SonSubmittedSampleRules.DepartExpired(save, 1680, new[] { "barn" });
        Assert.Same(pickup, save.Pickups[0]);

        // With only "farm" in the list at 1680, the barn sample departs.
        SonSubmittedSampleRules.DepartExpired(save, 1680, new[] { "farm" });
        Assert.True(save.Pickups[0].Samples[0].Departed);
        // The departure bumps the pickup's Revision to 1, and nothing is held for the barn after
        // that.
        Assert.Equal(1, save.Pickups[0].Revision);
        Assert.Empty(SonSubmittedSampleRules.Retained(save, "barn", 1700));
    }
}
