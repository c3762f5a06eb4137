/*
 * Stateless checks for the shop cart and the sample-submission queue. Each edit returns a fresh
 * array instead of changing its input. Every rule violation throws InvalidOperationException with
 * a message meant for the player, except an out-of-range requiredQuantity, which throws
 * ArgumentOutOfRangeException. Samples are matched by inventory slot, item id and the recipe key's
 * expected item. Queue entries are compared with ordinal string equality.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrateVo;

internal static class SonPhoneRules
{
    internal static bool IconVisible(bool ready, bool installed, bool disposed)
    {
        return ready && installed && !disposed;
    }

    internal readonly record struct CartLine(string ItemId, int Quantity, long UnitPriceCents);

    internal readonly record struct Sample(long Slot, string ItemId, string RecipeKey);

    internal readonly record struct InventoryItem(
        long Slot, string ItemId, int Quantity, bool Locked);

    internal static CartLine[] SetQuantity(
        IEnumerable<CartLine> cart, string id, int quantity,
        long price, int maximumQuantity, long maximumPrice)
    {
        if (string.IsNullOrWhiteSpace(id) || quantity < 0
            || quantity > maximumQuantity)
            throw new System.InvalidOperationException(
                "Invalid cart quantity.");
        // The input is copied, so the caller's sequence is never modified.
        var lines = cart.ToList();
        var index = lines.FindIndex(l => l.ItemId == id);
        switch (quantity)
        {
            case 0:
                // Setting a missing item to zero is a silent no-op.
                if (index >= 0) lines.RemoveAt(index);
                break;
            default:
                // Price is validated only when a line is added or replaced, not on removal.
                if (price < 0 || price > maximumPrice)
                    throw new System.InvalidOperationException(
                        "Invalid product price.");
                var line = new CartLine(id, quantity, price);
                // An existing line for the id is replaced wholesale, taking the new quantity and
                // price rather than adding to them.
                if (index < 0) lines.Add(line);
                else lines[index] = line;
                break;
        }
        // The cap is checked after the edit, so replacing a line in a full cart passes, while
        // adding a 513th line throws.
        if (lines.Count > 512)
            throw new System.InvalidOperationException("The cart is full.");
        return lines.ToArray();
    }

    internal static CartLine[] Reprice(
        IEnumerable<CartLine> cart,
        IReadOnlyDictionary<string, long> prices)
    {
        var result = new List<CartLine>();
        foreach (var line in cart)
        {
            if (!prices.TryGetValue(line.ItemId, out var latest))
                throw new System.InvalidOperationException(
                    "A cart product is unavailable. Refresh the SON catalog.");
            // Only the price changes; the quantity is kept. Any item missing from the catalog
            // fails the whole reprice.
            result.Add(line with { UnitPriceCents = latest });
        }
        return result.ToArray();
    }

    internal static void ValidateSample(
        Sample sample,
        IEnumerable<InventoryItem> inventory,
        IReadOnlyDictionary<string, string> prototypes,
        int requiredQuantity = 1)
    {
        if (requiredQuantity is < 1 or > 2)
            throw new System.ArgumentOutOfRangeException(
                nameof(requiredQuantity));
        // A missing slot yields the default struct, whose Slot is 0. That is why slot 0 is
        // rejected next.
        var current = inventory.FirstOrDefault(i => i.Slot == sample.Slot);
        if (sample.Slot == 0 || current.Slot != sample.Slot)
            throw new System.InvalidOperationException(
                "Sample is no longer in your inventory.");
        if (current.Quantity < 1 || current.Locked
            || current.ItemId != sample.ItemId)
            throw new System.InvalidOperationException(
                "Sample changed. Select a sample again.");
        // The recipe key must map to exactly the sample's item id.
        if (!prototypes.TryGetValue(sample.RecipeKey, out var expected)
            || expected != sample.ItemId)
            throw new System.InvalidOperationException(
                "This sample is not eligible for registration.");
        // The stack must hold at least requiredQuantity items, and that can be at most 2.
        if (current.Quantity < requiredQuantity)
            throw new System.InvalidOperationException(
                "Spore registration requires two matching prototype syringes "
                + "in one stack.");
    }

    internal static void RequireNewSubmission(
        IEnumerable<string> queued, string key, int maximum)
    {
        // The sequence is materialized once, because it is searched and counted.
        var codes = queued.ToArray();
        if (string.IsNullOrWhiteSpace(key))
            throw new System.InvalidOperationException("Select a sample.");
        // The duplicate check runs before the capacity check, so a duplicate reports as a
        // duplicate even when the queue is full.
        if (codes.Contains(key, System.StringComparer.Ordinal))
            throw new System.InvalidOperationException(
                "This strain is already in the submission queue.");
        if (codes.Length >= maximum)
            throw new System.InvalidOperationException(
                "The submission queue is full.");
    }

    internal static void ValidateQueue(
        IEnumerable<string> queued, IEnumerable<string> available)
    {
        var codes = queued.ToArray();
        if (codes.Length == 0)
            throw new System.InvalidOperationException("Add at least one submission.");
        // Fewer distinct codes than entries means at least one repeat.
        if (codes.Distinct(System.StringComparer.Ordinal).Count() != codes.Length)
            throw new System.InvalidOperationException("Book each strain only once.");
        var inventory = available.ToHashSet(System.StringComparer.Ordinal);
        foreach (var code in codes)
            if (!inventory.Contains(code))
                throw new System.InvalidOperationException(
                    "A queued sample is no longer available.");
    }
}
