/*
 * Prices carts in whole cents, schedules deliveries into a daily visit window, and plans how much
 * of a delivered order can be taken out. CheckoutDebit charges the quoted total up front only for
 * BankAtPurchase, while PlanWithdrawal charges per unit at collection for CashOnCollection. Times
 * are absolute game minutes at 1440 per day: NextVisit finds the window, NextBooking pushes
 * arrival later by the delivery delay, and CanCollect and WarningDue test a minute against a
 * visit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrateVo;

public sealed record SonCartLine(string ItemId, int Quantity, long UnitPriceCents);
public sealed record SonVisit(long ArrivalMinute, long WarningMinute, long DepartureMinute);
public sealed record SonWithdrawalPlan(int Quantity, long CashDebitCents);

public static class SonShippingRules
{
    public const int MaximumLineQuantity = 10_000;
    public const long MaximumUnitPriceCents = 100_000_000L;

    // Capped at 10,000 units and limited by the vehicle's storage.
    public static int MaximumOrderQuantity(int vanSlots, int stackLimit)
    {
        if (vanSlots < 1 || stackLimit < 1)
            throw new InvalidOperationException(ModText.T("Shipping storage capacity is unavailable."));
        // The product is formed in long so that large slot and stack counts cannot overflow int;
        // 20 slots of 1,000 give 20,000, which is capped to 10,000.
        return (int)Math.Min(MaximumLineQuantity, (long)vanSlots * stackLimit);
    }

    public static long Cents(decimal price)
    {
        // Prices with more than two decimal places are rejected, so 12.34 becomes 1234 cents while
        // 12.345 throws.
        if (price < 0m || price > 1_000_000m || decimal.Round(price, 2) != price)
            throw new ArgumentOutOfRangeException(nameof(price));
        return decimal.ToInt64(price * 100m);
    }

    public static string Money(long cents)
    {
        decimal value = cents / 100m;
        // Whole-dollar amounts drop the cents, so 150000 prints as $1,500 and 1234 as $12.34.
        return value.ToString(cents % 100L == 0 ? "$#,0" : "$#,0.00", CultureInfo.InvariantCulture);
    }

    public static long Quote(IEnumerable<SonCartLine> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        int count = 0;
        long total = 0;
        foreach (SonCartLine line in lines)
        {
            // The count is checked during enumeration, so an oversized or endless sequence stops
            // at the 513th line instead of being read in full.
            if (++count > 512) throw new ArgumentException(ModText.T("Cart has too many lines."), nameof(lines));
            if (line is null || string.IsNullOrWhiteSpace(line.ItemId) || line.ItemId.Length > 256 ||
                line.Quantity is < 1 or > MaximumLineQuantity || line.UnitPriceCents is < 0 or > MaximumUnitPriceCents)
                throw new ArgumentException(ModText.T("Invalid cart line."), nameof(lines));
            checked { total += line.Quantity * line.UnitPriceCents; }
        }
        if (count == 0) throw new ArgumentException(ModText.T("Cart is empty."), nameof(lines));
        return total;
    }

    // Inside the delivery window the visit starts now and ends at the next
    // DepartureHour. Otherwise it starts at the next DeliveryHour.
    public static SonVisit NextVisit(long gameMinute, SonSettings settings)
    {
        settings.Validate();
        if (gameMinute < 0) throw new ArgumentOutOfRangeException(nameof(gameMinute));
        long day = checked((gameMinute / 1440) * 1440);
        long time = gameMinute % 1440;
        int delivery = checked(settings.DeliveryHour * 60), departure = checked(settings.DepartureHour * 60);
        // When DeliveryHour is later than DepartureHour, the window spans midnight and is open
        // either late in the day or early in the next.
        bool active = delivery < departure ? time >= delivery && time < departure : time >= delivery || time < departure;
        long arrival = active ? gameMinute : checked(day + delivery);
        // In a same-day window after departure, today's delivery time has already passed, so with
        // hours 8 and 20 at minute 1300 the arrival moves from 480 to 1920.
        if (!active && arrival < gameMinute) arrival = checked(arrival + 1440);
        long leave = active ? checked(day + departure) : checked(
            arrival + ((departure - delivery + 1440) % 1440));
        // For a midnight-spanning window entered late in the day, the day plus departure falls
        // before now, so hours 22 and 6 at minute 1400 leave at 360 + 1440 = 1800.
        if (leave <= arrival) leave = checked(leave + 1440);
        return new SonVisit(arrival, Math.Max(arrival, checked(leave - settings.DepartureWarningMinutes)), leave);
    }

    // The delivery delay is spent across visits; the parcel arrives that far
    // into the first visit long enough to hold the remaining delay.
    public static SonVisit NextBooking(long gameMinute, SonSettings settings)
    {
        SonVisit at = NextVisit(gameMinute, settings);
        long delay = settings.DeliveryDelayGameMinutes, stay = checked(at.DepartureMinute - at.ArrivalMinute);
        // Each visit too short for the remaining delay uses up its full stay. With a 900-minute
        // delay and 720-minute visits, the parcel skips the first visit and arrives 180 minutes
        // into the next. Asking for the visit at a departure minute gives the following window.
        while (delay >= stay)
        {
            delay -= stay;
            at = NextVisit(at.DepartureMinute, settings);
            stay = checked(at.DepartureMinute - at.ArrivalMinute);
        }
        long arrival = checked(at.ArrivalMinute + delay);
        return at with { ArrivalMinute = arrival, WarningMinute = Math.Max(arrival, at.WarningMinute) };
    }

    public static bool CanCollect(SonVisit visit, long now) =>
        now >= visit.ArrivalMinute && now < visit.DepartureMinute;

    public static SonVisit InstantVisit(long gameMinute, SonSettings settings)
    {
        settings.Validate();
        if (gameMinute < 0) throw new ArgumentOutOfRangeException(nameof(gameMinute));
        // The stay is the whole hours from delivery to departure, wrapping past midnight, so hours
        // 8 and 20 give 720 minutes; equal hours give a zero-length visit.
        int stayMinutes = (settings.DepartureHour - settings.DeliveryHour + 24) % 24 * 60;
        long leave = checked(gameMinute + stayMinutes);
        return new SonVisit(gameMinute, Math.Max(gameMinute, leave - settings.DepartureWarningMinutes), leave);
    }

    /// <summary>
    /// The warning fires once, only while items remain, and only between WarningMinute and
    /// departure.
    /// </summary>
    public static bool WarningDue(SonVisit visit, long now, int remaining, bool sent) =>
        !sent && remaining > 0 && now >= visit.WarningMinute && now < visit.DepartureMinute;

    // Withdraw no more than was requested, remains and fits the destination;
    // CashOnCollection is further limited by the available cash.
    public static SonWithdrawalPlan PlanWithdrawal(
            SonPaymentMode payment, int requested, int remaining, int destinationCapacity,
            long unitPriceCents, long cashCents)
    {
        bool invalid = !Enum.IsDefined(typeof(SonPaymentMode), payment) || requested < 0 || remaining < 0
                     || destinationCapacity < 0 || unitPriceCents is < 0 or > MaximumUnitPriceCents;
        if (invalid || cashCents < 0) throw new ArgumentOutOfRangeException(nameof(requested));
        // For example, requested 50, remaining 30 and capacity 40 give 30; with 1000 cents of cash
        // at 150 per unit, that drops to 6 units and a 900-cent debit.
        int quantity = Math.Min(requested, Math.Min(remaining, destinationCapacity));
        // Free items skip the cash limit, which also avoids dividing by zero.
        if (payment == SonPaymentMode.CashOnCollection && unitPriceCents > 0)
            quantity = (int)Math.Min(quantity, cashCents / unitPriceCents);
        return new(quantity, payment == SonPaymentMode.CashOnCollection ? checked(quantity * unitPriceCents) : 0);
    }

    // Only BankAtPurchase orders carry a debit of the quoted total.
    public static long CheckoutDebit(SonPaymentMode payment, IEnumerable<SonCartLine> lines)
    {
        if (!Enum.IsDefined(typeof(SonPaymentMode), payment))
            throw new ArgumentOutOfRangeException(nameof(payment));
        // The cart is quoted for every payment mode, so an invalid or empty cart throws even when
        // nothing is debited.
        long quote = Quote(lines);
        return payment == SonPaymentMode.BankAtPurchase ? quote : 0;
    }
}
