/*
 * Finds and retires samples held in a property's van. Retained takes pickups for the property
 * whose ArrivalMinute has been reached and keeps collected, not-yet-departed samples whose receipt
 * entry passes SonShippingRules.CanCollect and has an After snapshot owned by "van:" plus the
 * property with non-null Json. HasRetainedReceipt applies the same snapshot test to one pickup.
 * Depart and DepartExpired use it as a gate, then mark collected samples departed and bump
 * Revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateVo;

public sealed record SonRetainedSample(Guid PickupId, Guid ReceiptId, string ItemId,
    int Quantity, SonSlotSnapshot Snapshot);

public static class SonSubmittedSampleRules
{
    public static SonRetainedSample[] Retained(SonSave save, string property, long now) =>
        save.Pickups.Where(p => p.PropertyId == property && now >= p.Visit.ArrivalMinute)
            .SelectMany(p => p.Samples.Where(s => s.Collected && !s.Departed).Select(s => (p, s)))
            .Select(pair =>
            {
                // Single throws if the receipt has no journal entry, or more than one, with that
                // Id.
                var journal = save.Journal.Single(j => j.Id == pair.s.ReceiptId);
                if (!SonShippingRules.CanCollect(pair.p.Visit, journal.GameMinute))
                    return null;
                // If two snapshots match, SingleOrDefault throws; if none match, the sample is
                // dropped.
                var snapshot = journal.After.SingleOrDefault(s =>
                    s.Owner == "van:" + property && s.Json is not null);
                return snapshot is null ? null : new SonRetainedSample(pair.p.Id,
                    journal.Id, pair.s.ItemId, journal.Quantity, snapshot);
            }).Where(s => s is not null).ToArray();

    /// <summary>
    /// This check skips the arrival and CanCollect tests, and a missing journal entry gives false
    /// instead of throwing.
    /// </summary>
    public static bool HasRetainedReceipt(SonSave save, SonPickup pickup) =>
        pickup.Samples.Any(s => s.Collected && !s.Departed && save.Journal.Any(j =>
            j.Id == s.ReceiptId && j.After.Any(a =>
                a.Owner == "van:" + pickup.PropertyId && a.Json is not null)));

    public static void Depart(SonSave save, string property)
    {
        for (var i = 0; i < save.Pickups.Count; i++)
        {
            var p = save.Pickups[i];
            if (p.PropertyId != property || !HasRetainedReceipt(save, p)) continue;
            // Every collected sample is flagged, including ones already departed. checked makes a
            // Revision overflow throw instead of wrapping.
            save.Pickups[i] = p with
            {
                Samples = p.Samples.Select(s => s.Collected ? s with { Departed = true } : s)
                    .ToArray(),
                Revision = checked(p.Revision + 1)
            };
        }
    }

    public static void DepartExpired(SonSave save, long now,
        IEnumerable<string> occupiedProperties)
    {
        // Ordinal matching makes the property lookup case-sensitive.
        var occupied = occupiedProperties.ToHashSet(StringComparer.Ordinal);
        for (var i = 0; i < save.Pickups.Count; i++)
        {
            var p = save.Pickups[i];
            // With DepartureMinute 600, a pickup is skipped at now 599 and handled at 600 unless
            // its property is occupied.
            if (now < p.Visit.DepartureMinute || occupied.Contains(p.PropertyId))
                continue;
            if (!HasRetainedReceipt(save, p)) continue;
            save.Pickups[i] = p with
            {
                Samples = p.Samples.Select(s => s.Collected ? s with { Departed = true } : s)
                    .ToArray(),
                Revision = checked(p.Revision + 1)
            };
        }
    }
}
