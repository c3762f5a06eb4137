/*
 * Defines pickup records and stateless rules for a shipping service: picking a parking candidate
 * at a property, ranking why an arrival is blocked, throttling repeated error text, and tracking
 * blocked-arrival notices. Callers own the dictionary and lists, and these methods change them in
 * place. A notice enters the pending list through Queue, moves to the sent list through
 * Acknowledge, and Arrived clears a property's entries. Message turns a block reason into
 * customer-facing text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace BrateVo;

public sealed record SonPickup(Guid Id, string PropertyId, SonVisit Visit,
    SonPickupStatus Status, SonPickupLine[] Samples, long Revision = 0,
    bool WarningSent = false, double ArrivalDelaySecondsRemaining = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OrderNumber = null);

public sealed record SonPickupLine(string RecipeKey, string ItemId, string Name,
    long FeeCents, bool Collected = false, Guid ReceiptId = default, bool Departed = false);

public sealed record SonNativeDeliveryClaim(string PropertyId, int DockIndex,
    bool Completed, bool HasVehicle);
public sealed record SonBlockedNotice(string PropertyId, SonArrivalBlockReason Reason, long Window);

public static class SonShippingParkingRules
{
    public static bool Available(SonParkingCandidate candidate) =>
        candidate.Known && candidate.DockIndex >= 0 && candidate.SpotIndex >= 0 &&
        !candidate.DockOccupied && !candidate.SpotOccupied &&
        !candidate.DeliveryReserved && !candidate.VehicleReserved && !candidate.PhysicallyBlocked;

    /// <summary>
    /// Takes the first available candidate in enumeration order, or null when none qualifies.
    /// </summary>
    public static SonParkingCandidate? Choose(IEnumerable<SonParkingCandidate> candidates) =>
        candidates.FirstOrDefault(Available);

    public static SonArrivalBlockReason BlockReason(IEnumerable<SonParkingCandidate> candidates)
    {
        // The input is materialized once because it may be enumerated up to four times below.
        var all = candidates as SonParkingCandidate[] ?? candidates.ToArray();
        if (all.Any(Available)) return SonArrivalBlockReason.None;
        // The checks run in priority order. A candidate that is both delivery-reserved and
        // occupied reports IncomingDelivery, and an empty list falls through to NoLoadingDock.
        if (all.Any(c => c.DeliveryReserved)) return SonArrivalBlockReason.IncomingDelivery;
        if (all.Any(c => c.VehicleReserved)) return SonArrivalBlockReason.ReservedSpot;
        if (all.Any(c => c.DockOccupied || c.SpotOccupied || c.PhysicallyBlocked))
            return SonArrivalBlockReason.ParkedVehicle;
        return SonArrivalBlockReason.NoLoadingDock;
    }

    /// <summary>
    /// A claim with a negative DockIndex reserves every dock at the property. A completed delivery
    /// keeps its reservation while it still has a vehicle.
    /// </summary>
    public static bool ReservesDock(IEnumerable<SonNativeDeliveryClaim> deliveries, string propertyId, int dockIndex) =>
        deliveries.Any(d => d.PropertyId == propertyId &&
            (d.DockIndex == dockIndex || d.DockIndex < 0) && (!d.Completed || d.HasVehicle));
}

public static class SonShippingNoticeRules
{
    public static bool MarkError(Dictionary<string, double> recent, string text, double now)
    {
        if (string.IsNullOrWhiteSpace(text) || !double.IsFinite(now) || now < 0) return false;
        // Reports a change when the text is new, the clock went backwards, or at least 30 have
        // passed. With last = 100 and now = 120 it returns false, yet the stored time still moves
        // to 120.
        bool changed = !recent.TryGetValue(text, out var last) || now < last || now - last >= 30;
        // The map holds at most 64 texts. Only a new key evicts, and it removes the entry with the
        // oldest timestamp.
        if (!recent.ContainsKey(text) && recent.Count >= 64)
            recent.Remove(recent.MinBy(p => p.Value).Key);
        recent[text] = now;
        return changed;
    }

    public static bool Queue(List<SonBlockedNotice> sent, List<SonBlockedNotice> pending,
        string property, SonArrivalBlockReason reason, long window)
    {
        // A pending notice takes precedence over a sent one, so an identical reason and window
        // that is already queued or delivered is not queued again.
        var current = pending.LastOrDefault(n => n.PropertyId == property) ??
            sent.LastOrDefault(n => n.PropertyId == property);
        if (current is not null && current.Reason == reason && current.Window == window) return false;
        return MarkBlocked(pending, property, reason, window);
    }

    public static bool Acknowledge(List<SonBlockedNotice> sent, List<SonBlockedNotice> pending,
        SonBlockedNotice notice)
    {
        // Record equality means the notice must match a pending entry field for field.
        if (!pending.Remove(notice)) return false;
        MarkBlocked(sent, notice.PropertyId, notice.Reason, notice.Window);
        return true;
    }

    public static bool MarkBlocked(List<SonBlockedNotice> notices, string property,
        SonArrivalBlockReason reason, long window)
    {
        // Throws for None, undefined enum values, a blank property or a negative window.
        if (reason == SonArrivalBlockReason.None || !Enum.IsDefined(reason) ||
            string.IsNullOrWhiteSpace(property) || window < 0)
            throw new ArgumentException("Invalid blocked-arrival notice.");
        if (notices.Any(n => n.PropertyId == property && n.Reason == reason && n.Window == window))
            return false;
        // Each list keeps at most one notice per property, so a newer reason or window replaces
        // the old one.
        notices.RemoveAll(n => n.PropertyId == property);
        notices.Add(new SonBlockedNotice(property, reason, window));
        return true;
    }

    public static bool Arrived(List<SonBlockedNotice> notices, string property) =>
        notices.RemoveAll(n => n.PropertyId == property) > 0;

    public static string Message(string propertyName, SonArrivalBlockReason reason)
    {
        // Any reason without its own case, including None, gets the generic preparation text.
        var detail = reason switch
        {
            SonArrivalBlockReason.PropertyNotOwned => "you no longer own this property.",
            SonArrivalBlockReason.NoLoadingDock => "no usable loading dock or parking spot is available.",
            SonArrivalBlockReason.ParkedVehicle => "another vehicle is occupying the dock or blocking the parking space.",
            SonArrivalBlockReason.IncomingDelivery => "another delivery is already there or has reserved the dock for its arrival.",
            SonArrivalBlockReason.ReservedSpot => "another vehicle has reserved the parking space.",
            SonArrivalBlockReason.RouteBlocked => "the access route is obstructed or the van cannot safely reach the dock.",
            _ => "the delivery van could not be safely prepared.",
        };
        return $"Son's Shipping is blocked at {propertyName}: {detail} We're waiting and will retry during this arrival window. If it stays blocked, we'll return at the next scheduled arrival. Your cargo and paid fees are kept. There is no additional charge.";
    }
}
