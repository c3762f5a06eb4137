/*
 * Runs the SON shipping flow inside a live game and then checks the rules behind it directly.
 * ShippingTests places two orders, books a visit through the shipping contact's conversation,
 * moves the clock into the window, takes a cash-on-collection item from the van, lets the van
 * leave at 04:00, empties the leftover box, and then retries and cancels the missed order.
 * ShippingRuleTests calls the shipping, state, arrival-delay and time rules with absolute game
 * minutes, where Day + 120 is 02:00 on the next day. SupplierRegistrationTests also uses Contact
 * and Messages.
 */
using BrateVo;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Phone.Messages;
using UnityEngine.UI;
using Xunit;

namespace StrainONator.Tests;

// Job 14: orders from the SON app brought by the van to the barn's loading dock in the shipping hours (22:00-04:00).
[Collection(InWorldCollection.Name)]
public class ShippingTests
{
    /// <summary>
    /// Finds the shipping NPC by its ID on every call; Single throws if the registry holds none or
    /// more than one.
    /// </summary>
    internal static MSGConversation Contact => NPCManager.NPCRegistry.ToArray().Single(n => n.ID == "strainonator.sons.shipping").MSGConversation;

    /// <summary>
    /// The text of every message in the contact's conversation history, used by the asserts that
    /// look for replies.
    /// </summary>
    internal static string[] Messages() => Contact._messageHistory.ToArray().Select(m => m.text).ToArray();

    private static void Order(SonApp app, string payment, params string[] products)
    {
        app.Click("Shop");
        app.Click("All Products");
        foreach (string product in products) app.Add(product);
        app.Click("View Cart");
        app.Click("Proceed to Checkout");
        app.Choose(payment);
        app.Click("Place Order");
        app.Click("Continue Shopping");
    }

    /// <summary>
    /// Chooses the first offered response whose text starts with the given words, then runs 60
    /// frames so the reply arrives.
    /// </summary>
    private static void Reply(InWorld game, string start)
    {
        Contact.ResponseChosen(Contact.currentResponses.ToArray().First(r => r.text.StartsWith(start)), true);
        game.World.RunFrames(60);
    }

    [Fact]
    public void TheVanBringsOrdersInTheShippingHoursChargesCashPerItemTakenAndLeavesABoxOrAMissedOrder()
    {
        using var game = new InWorld();
        game.Command("son missioncomplete");
        var app = SonApp.Open(game);
        // One order is paid from the bank and one is paid in cash at collection, so the van
        // carries both kinds of cargo.
        Order(app, "Bank balance", "Empty Beaker");
        Order(app, "Cash on collection", "Glucos", "Empty Beaker");
        Contact.SetOpen(true); // the conversation opened in the Messages app; the player taps the text to send
        // Clicks the sender bubble's Button directly, as a tap on the message would.
        Contact.senderInterface.GetComponentsInChildren<MessageBubble>().Single(b => b.text == "Manage my deliveries and pickups").GetComponent<Button>().onClick.Invoke();
        game.World.RunFrames(60);
        Assert.Contains("Manage my deliveries and pickups", Messages());
        Assert.Contains(Messages(), m => m.Contains(" to Barn. Van ETA: ") && m.EndsWith("Choose a delivery or pickup below."));
        var dock = PropertyManager.Instance.GetProperty("barn").LoadingDocks[0];
        game.Command("settime 2258"); // booked at 07:00 for 23:00: the hour's delay counts from 22:00
        // At 22:58 the van has not taken the dock yet.
        Assert.Null(dock.StaticOccupant);

        // 180 frames move the clock past 23:00, and the van takes the first loading dock at the
        // barn.
        game.World.RunFrames(180);
        var van = dock.StaticOccupant;
        Assert.Contains("Son's Shipping is at Barn. Your van is ready at the loading dock.", Messages());
        var cash = PlayerSingleton<PlayerInventory>.Instance.cashInstance;
        float before = cash.Balance;
        van.Storage.Open();
        var items = Singleton<ItemUIManager>.Instance;
        // Clicking the Glucos slot in the van's storage and then the first hotbar slot moves the
        // item, as a mouse drag would.
        items.SlotClicked(Singleton<StorageMenu>.Instance.SlotsUIs.First(s => s.assignedSlot?.ItemInstance?.Name == "Glucos"));
        items.SlotClicked(Singleton<HUD>.Instance.slotUIs[0]);
        game.World.RunFrames(60);
        Assert.Equal("Glucos", Singleton<HUD>.Instance.slotUIs[0].assignedSlot.ItemInstance.Name);
        // Taking the cash-on-collection Glucos lowers the player's cash by exactly 500.
        Assert.Equal(before - 500f, cash.Balance);
        van.Storage.Close();

        game.Command("settime 2359"); // past midnight by the clock, then to the 04:00 departure
        game.World.RunFrames(120);
        // From 23:59 the clock moves to 03:59, just before the 04:00 departure, and the frames
        // that follow let the van leave.
        game.Command("settime 0359");
        game.World.RunFrames(120);
        Assert.Null(dock.StaticOccupant);
        game.World.RunFrames(360); // the box is set down beside the dock
        // The leftover box is found by its note text under a root object whose name starts with
        // "SON_LeftoverCargo_"; Single also checks that there is exactly one box.
        var box = UnityEngine.Object.FindObjectsOfType<Il2CppTMPro.TextMeshPro>().Single(t => t.name == "NoteText" && t.transform.root.name.StartsWith("SON_LeftoverCargo_"));
        Assert.StartsWith("Sorry, had to run!", box.text);
        box.transform.root.GetComponent<InteractableObject>().StartInteract(); // the note is read first, then the box opens
        Assert.StartsWith("Sorry, had to run!", DocumentViewer.Instance.OpenPage.GetComponentInChildren<Il2CppTMPro.TextMeshProUGUI>().text);
        DocumentViewer.Instance.Close();
        game.World.RunFrames(60);
        // Slot 0 already holds the Glucos, so the beaker goes into the first empty hotbar slot.
        var free = Singleton<HUD>.Instance.slotUIs.First(s => s.assignedSlot.ItemInstance == null);
        items.SlotClicked(Singleton<StorageMenu>.Instance.SlotsUIs.Single(s => s.assignedSlot?.ItemInstance?.Name == "Empty Beaker"));
        items.SlotClicked(free);
        game.World.RunFrames(60);
        Assert.Equal("Empty Beaker", free.assignedSlot.ItemInstance.Name);
        // Two messages are expected: one saying the prepaid leftovers are in the box, and one
        // offering to retry or decline the order that left with uncollected cargo.
        Assert.Contains(Messages(), m => m.EndsWith(": your prepaid leftovers are in a cardboard box beside the delivery area at Barn."));
        Assert.Contains(Messages(), m => m.EndsWith(" left with uncollected cargo. Reply to retry at the next shipping window or decline without a charge."));

        // Retrying rebooks the same order for 23:00 today and keeps the payments already made.
        Reply(game, "Retry delivery");
        Assert.Contains(Messages(), m => m.Contains(" rebooked for Barn. Previous payments remain credited.\nVan ETA: 23:00 today"));
        Reply(game, "Cancel delivery");
        // Cancelling refunds $0, and the cash stays 500 below where it started, so declining costs
        // nothing extra.
        Assert.Contains(Messages(), m => m.EndsWith(" cancelled. Uncollected prepaid value refunded to your bank: $0."));
        Assert.Equal(before - 500f, cash.Balance);
        app = SonApp.Open(game); // the cancelled order is no longer counted or listed as coming
        app.Click("Home");
        var home = app.Texts();
        // The counter shown just before the "Orders" label must read "00" after the cancellation.
        Assert.Equal("00", home[System.Array.IndexOf(home, "Orders") - 1]);
        app.Click("View Orders & Pickups");
        Assert.True(app.Shows("Cancelled"));
        // No order may still be listed as scheduled or waiting for dispatch.
        Assert.DoesNotContain(app.Texts(), t => t.StartsWith("Scheduled") || t == "Dispatch pending");
    }
}

// Job 14's rules that the van's run above does not reach: other hours, blocked docks, arrival delays, cash and space limits.
[Collection("ModConfig")]
public class ShippingRuleTests
{
    private static readonly SonSettings Night = new(); // 22:00-04:00, warning 120 min, delay 60 min
    /// <summary>
    /// Two cart lines: 3 Glucos with an amount of 500_00 and 2 beakers with an amount of 10_00.
    /// </summary>
    private static readonly SonCartLine[] Cart = { new("strainonator.glucos", 3, 500_00), new("strainonator.emptybeaker", 2, 10_00) };
    /// <summary>
    /// Minutes in one day; adding it moves a time of day to the next day.
    /// </summary>
    private const long Day = 1440;

    /// <summary>
    /// Creates a barn order with a new ID, booked at minute 600 (10:00) unless a test passes
    /// another time.
    /// </summary>
    private static SonDelivery Order(SonPaymentMode payment, long bookedAt = 600) =>
        SonDeliveryRules.Create(Guid.NewGuid(), "barn", payment, Cart, bookedAt, Night);

    /// <summary>
    /// Each row gives now, then the expected arrival, warning and departure minutes. At 1380
    /// (23:00) the window is open, so arrival is now, departure is 1440 + 240 = 1680 (04:00), and
    /// the warning is 120 minutes earlier at 1560. At Day + 240 the window has just closed, so
    /// arrival moves to 22:00 that day, Day + 1320.
    /// </summary>
    [Theory]
    [InlineData(1380, 1380, 1560, 1680)]           // 23:00: open now, until 04:00 tomorrow
    [InlineData(Day + 120, Day + 120, Day + 120, Day + 240)] // 02:00: open now, warning already due
    [InlineData(Day + 240, Day + 1320, Day + 1560, Day + 1680)] // 04:00 closes: open again at 22:00
    public void VisitsSpanMidnightAndOpenAtTheNextDeliveryHour(long now, long arrival, long warning, long departure)
    {
        Assert.Equal(new SonVisit(arrival, warning, departure), SonShippingRules.NextVisit(now, Night));
    }

    [Fact]
    public void ADaytimeWindowMissedTodayOpensTomorrow()
    {
        // With an 08:00-20:00 window, at 1260 (21:00) today's window has passed, so the visit is
        // tomorrow: arrival Day + 480, warning Day + 1080 (18:00), departure Day + 1200.
        var day = new SonSettings { DeliveryHour = 8, DepartureHour = 20 };
        Assert.Equal(new SonVisit(Day + 480, Day + 1080, Day + 1200), SonShippingRules.NextVisit(1260, day));
    }

    [Fact]
    public void TheDeliveryDelayCountsOnlyOpenShippingTime()
    {
        // 03:30 leaves 30 open minutes; the other 30 are spent after 22:00 the same day.
        Assert.Equal(new SonVisit(1350, 1560, 1680), SonShippingRules.NextBooking(210, Night));
        // An instant visit opens at the booking minute and lasts 360 minutes, the length of the
        // night window: 600 + 360 = 960, with the warning 120 minutes earlier at 840.
        Assert.Equal(new SonVisit(600, 840, 960), SonShippingRules.InstantVisit(600, Night));
    }

    [Fact]
    public void CashCollectionIsLimitedByCashRemainingCargoAndSpace()
    {
        // With 1000 cash at 300 an item, only 3 items can be paid for (900), which is fewer than
        // the other limits allow. A bank-paid order with no cash takes 4 items and charges
        // nothing.
        Assert.Equal(new SonWithdrawalPlan(3, 900), SonShippingRules.PlanWithdrawal(SonPaymentMode.CashOnCollection, 5, 4, 10, 300, 1000));
        Assert.Equal(new SonWithdrawalPlan(4, 0), SonShippingRules.PlanWithdrawal(SonPaymentMode.BankAtPurchase, 5, 4, 10, 300, 0));
        // Quote throws for an empty cart and for a line with a quantity of zero.
        Assert.Throws<ArgumentException>(() => SonShippingRules.Quote(new SonCartLine[0]));
        Assert.Throws<ArgumentException>(() => SonShippingRules.Quote(new[] { new SonCartLine("x", 0, 1) }));
    }

    [Fact]
    public void ABlockedScheduledVanIsRebookedForTheNextWindowOnlyAfterItsWindowEnds()
    {
        SonDelivery order = Order(SonPaymentMode.CashOnCollection);
        // One minute before departure the order cannot be moved; a blocked van is rebooked only
        // after its window has ended.
        Assert.Throws<InvalidOperationException>(() => SonShippingStateRules.RescheduleUnavailable(order, order.Visit.DepartureMinute - 1, Night));

        // At the departure minute the order moves to the next visit counted from that minute, and
        // WarningSent is cleared so the new window sends its own warning.
        SonDelivery moved = SonShippingStateRules.RescheduleUnavailable(order with { WarningSent = true }, order.Visit.DepartureMinute, Night);
        Assert.Equal(SonShippingRules.NextVisit(order.Visit.DepartureMinute, Night), moved.Visit);
        Assert.False(moved.WarningSent);
    }

    [Fact]
    public void ArrivalDelaysCountDownOnlyForScheduledVansWhoseWindowHasOpened()
    {
        // The same order appears twice, once scheduled and once marked Missed, each with 10
        // seconds of delay left.
        SonDelivery waiting = Order(SonPaymentMode.CashOnCollection) with { ArrivalDelaySecondsRemaining = 10 };
        var save = new SonSave { Deliveries = { waiting, waiting with { Status = SonDeliveryStatus.Missed } } };

        // Before the arrival minute nothing counts down and Advance returns false.
        Assert.False(SonArrivalDelayRules.Advance(save, waiting.Visit.ArrivalMinute - 1, 4));
        Assert.True(SonArrivalDelayRules.Advance(save, waiting.Visit.ArrivalMinute, 4));
        // Only the scheduled copy loses the 4 seconds, 10 to 6; the missed copy stays at 10.
        Assert.Equal(6, save.Deliveries[0].ArrivalDelaySecondsRemaining);
        Assert.Equal(10, save.Deliveries[1].ArrivalDelaySecondsRemaining);
        Assert.True(SonArrivalDelayRules.Advance(save, waiting.Visit.ArrivalMinute, 40));
        // A 40-second step stops at zero rather than going below it: 6 - 40 gives 0.
        Assert.Equal(0, save.Deliveries[0].ArrivalDelaySecondsRemaining);
    }

    [Fact]
    public void TheEtaTextNamesTheDayTheWaitAndAnEndedWindow()
    {
        SonVisit tonight = new(1380, 1560, 1680), tomorrow = new(Day + 1380, Day + 1560, Day + 1680);
        // Booked at minute 600 for tomorrow's 23:00 with 120 seconds of delay, the text names the
        // day and gives 2 minutes.
        Assert.StartsWith("Van ETA: about 2 real minutes after 23:00 tomorrow.", SonShippingTimeRules.Arrival(tomorrow, 600, 120, Night));
        // At minute 1400, inside tonight's window, 61 seconds reads "1 minute 1 second", using
        // singular units.
        Assert.StartsWith("Van ETA: about 1 real minute 1 second of open shipping time remaining.", SonShippingTimeRules.Arrival(tonight, 1400, 61, Night));
        // At the departure minute the text says the window has ended instead of giving an ETA.
        Assert.StartsWith("This shipping window has ended.", SonShippingTimeRules.Arrival(tonight, 1680, 0, Night));
    }
}
