using System.IO;
using BrateVo;
using Xunit;

namespace StrainONator.Tests;

// Job 14: van visits across midnight, delays, payment, arrival, departure, declines and reschedules.
[Collection("ModConfig")]
public class ShippingTests
{
    private static readonly SonSettings Night = new(); // 22:00-04:00, warning 120 min, delay 60 min
    private static readonly SonCartLine[] Cart = { new("strainonator.glucos", 3, 500_00), new("strainonator.emptybeaker", 2, 10_00) };
    private const long Day = 1440;

    private static SonDelivery Order(SonPaymentMode payment, long bookedAt = 600) =>
        SonDeliveryRules.Create(Guid.NewGuid(), "barn", payment, Cart, bookedAt, Night);

    [Theory]
    [InlineData(600, 1320, 1560, 1680)]            // 10:00: tonight 22:00 until 04:00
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
        var day = new SonSettings { DeliveryHour = 8, DepartureHour = 20 };
        Assert.Equal(new SonVisit(Day + 480, Day + 1080, Day + 1200), SonShippingRules.NextVisit(1260, day));
    }

    [Fact]
    public void TheDeliveryDelayCountsOnlyOpenShippingTime()
    {
        Assert.Equal(new SonVisit(1380, 1560, 1680), SonShippingRules.NextBooking(600, Night));
        // 03:30 leaves 30 open minutes; the other 30 are spent after 22:00 the same day.
        Assert.Equal(new SonVisit(1350, 1560, 1680), SonShippingRules.NextBooking(210, Night));
        Assert.Equal(new SonVisit(600, 840, 960), SonShippingRules.InstantVisit(600, Night));
    }

    [Fact]
    public void CollectionAndTheDepartureWarningFollowTheVisit()
    {
        var visit = new SonVisit(1320, 1560, 1680);
        Assert.True(SonShippingRules.CanCollect(visit, 1320));
        Assert.False(SonShippingRules.CanCollect(visit, 1680));
        Assert.True(SonShippingRules.WarningDue(visit, 1560, 1, sent: false));
        Assert.False(SonShippingRules.WarningDue(visit, 1559, 1, sent: false));
        Assert.False(SonShippingRules.WarningDue(visit, 1600, 1, sent: true));
    }

    // Bank orders are paid at checkout (and refunded on decline); cash orders pay per collected item.
    [Fact]
    public void BankOrdersPayAtCheckoutAndCashOrdersOnlyOnCollection()
    {
        Assert.Equal(1520_00, SonShippingRules.Quote(Cart));
        Assert.Equal(1520_00, SonShippingRules.CheckoutDebit(SonPaymentMode.BankAtPurchase, Cart));
        Assert.Equal(0, SonShippingRules.CheckoutDebit(SonPaymentMode.CashOnCollection, Cart));
    }

    [Fact]
    public void CashCollectionIsLimitedByCashRemainingCargoAndSpace()
    {
        Assert.Equal(new SonWithdrawalPlan(3, 900), SonShippingRules.PlanWithdrawal(SonPaymentMode.CashOnCollection, 5, 4, 10, 300, 1000));
        Assert.Equal(new SonWithdrawalPlan(4, 0), SonShippingRules.PlanWithdrawal(SonPaymentMode.BankAtPurchase, 5, 4, 10, 300, 0));
        Assert.Throws<ArgumentException>(() => SonShippingRules.Quote(new SonCartLine[0]));
        Assert.Throws<ArgumentException>(() => SonShippingRules.Quote(new[] { new SonCartLine("x", 0, 1) }));
    }

    [Fact]
    public void AVanArrivesInItsWindowLeavesAtDepartureAndMissedCargoCanBeRetried()
    {
        SonDelivery order = Order(SonPaymentMode.CashOnCollection);
        Assert.Throws<InvalidOperationException>(() => SonDeliveryRules.ConfirmArrival(order, order.Visit.ArrivalMinute - 1));
        Assert.Throws<InvalidOperationException>(() => SonDeliveryRules.ConfirmArrival(order with { ArrivalDelaySecondsRemaining = 5 }, order.Visit.ArrivalMinute));

        SonDelivery arrived = SonDeliveryRules.ConfirmArrival(order, order.Visit.ArrivalMinute);
        Assert.Equal(SonDeliveryStatus.Arrived, arrived.Status);
        Assert.False(SonShippingStateRules.CanDecline(arrived));
        Assert.Throws<InvalidOperationException>(() => SonDeliveryRules.Depart(arrived, arrived.Visit.DepartureMinute - 1));

        SonDelivery missed = SonDeliveryRules.Depart(arrived, arrived.Visit.DepartureMinute);
        Assert.Equal(SonDeliveryStatus.Missed, missed.Status);
        Assert.True(SonShippingStateRules.CanDecline(missed));
        Assert.Equal(1520_00, SonShippingStateRules.RemainingValue(missed));

        SonDelivery retried = SonDeliveryRules.Retry(missed, missed.Visit.DepartureMinute, Night);
        Assert.Equal(SonDeliveryStatus.Scheduled, retried.Status);
        Assert.Equal(SonShippingRules.NextBooking(missed.Visit.DepartureMinute, Night), retried.Visit);
        Assert.True(retried.Revision > missed.Revision);
    }

    [Fact]
    public void ABlockedScheduledVanIsRebookedForTheNextWindowOnlyAfterItsWindowEnds()
    {
        SonDelivery order = Order(SonPaymentMode.CashOnCollection);
        Assert.Throws<InvalidOperationException>(() => SonShippingStateRules.RescheduleUnavailable(order, order.Visit.DepartureMinute - 1, Night));

        SonDelivery moved = SonShippingStateRules.RescheduleUnavailable(order with { WarningSent = true }, order.Visit.DepartureMinute, Night);
        Assert.Equal(SonShippingRules.NextVisit(order.Visit.DepartureMinute, Night), moved.Visit);
        Assert.False(moved.WarningSent);
    }

    [Fact]
    public void CollectingCargoChargesCashPerItemAndCompletesTheOrder()
    {
        SonDelivery arrived = SonDeliveryRules.ConfirmArrival(Order(SonPaymentMode.CashOnCollection), 1380);
        SonTransfer first = SonDeliveryRules.PlanCollection(arrived, Guid.NewGuid(), 0, 3, 10, 1000_00, 1400);
        Assert.Equal(2, first.Quantity);
        Assert.Equal(1000_00, first.CashDebitCents);

        SonDelivery partly = SonDeliveryRules.ConfirmCollection(arrived, first);
        Assert.Same(partly, SonDeliveryRules.ConfirmCollection(partly, first));
        Assert.Throws<InvalidOperationException>(() => SonDeliveryRules.ConfirmCollection(partly, first with { Id = Guid.NewGuid() }));
        Assert.Throws<InvalidOperationException>(() => SonDeliveryRules.PlanCollection(partly, Guid.NewGuid(), 0, 1, 10, 0, 1400));

        SonDelivery rest = SonDeliveryRules.ConfirmCollection(partly, SonDeliveryRules.PlanCollection(partly, Guid.NewGuid(), 0, 9, 10, 9999_00, 1400));
        rest = SonDeliveryRules.ConfirmCollection(rest, SonDeliveryRules.PlanCollection(rest, Guid.NewGuid(), 1, 9, 10, 9999_00, 1400));
        Assert.Equal(SonDeliveryStatus.Complete, rest.Status);
    }

    [Fact]
    public void ArrivalDelaysCountDownOnlyForScheduledVansWhoseWindowHasOpened()
    {
        SonDelivery waiting = Order(SonPaymentMode.CashOnCollection) with { ArrivalDelaySecondsRemaining = 10 };
        var save = new SonSave { Deliveries = { waiting, waiting with { Status = SonDeliveryStatus.Missed } } };

        Assert.False(SonArrivalDelayRules.Advance(save, waiting.Visit.ArrivalMinute - 1, 4));
        Assert.True(SonArrivalDelayRules.Advance(save, waiting.Visit.ArrivalMinute, 4));
        Assert.Equal(6, save.Deliveries[0].ArrivalDelaySecondsRemaining);
        Assert.Equal(10, save.Deliveries[1].ArrivalDelaySecondsRemaining);
        Assert.True(SonArrivalDelayRules.Advance(save, waiting.Visit.ArrivalMinute, 40));
        Assert.Equal(0, save.Deliveries[0].ArrivalDelaySecondsRemaining);
    }

    [Fact]
    public void TheEtaTextNamesTheDayTheWaitAndAnEndedWindow()
    {
        SonVisit tonight = new(1380, 1560, 1680), tomorrow = new(Day + 1380, Day + 1560, Day + 1680);
        Assert.StartsWith("Van ETA: 23:00 today (in-game dispatch time). Shipping hours 22:00-04:00;", SonShippingTimeRules.Arrival(tonight, 600, 0, Night));
        Assert.StartsWith("Van ETA: about 2 real minutes after 23:00 tomorrow.", SonShippingTimeRules.Arrival(tomorrow, 600, 120, Night));
        Assert.StartsWith("Van ETA: about 1 real minute 1 second of open shipping time remaining.", SonShippingTimeRules.Arrival(tonight, 1400, 61, Night));
        Assert.StartsWith("This shipping window has ended.", SonShippingTimeRules.Arrival(tonight, 1680, 0, Night));
    }
}
