/*
 * Records a deduction of station inputs as a receipt of serialized item snapshots from before and
 * after it, and can later refund that deduction. Capture builds the receipt from live slots, and
 * VerifyAfter checks that the slots now match the After snapshots. Restore reloads the Before
 * items and checks them against the receipt. Inside the caller's exchange it writes back each
 * current stack plus its deducted quantity and then calls commit. If that fails once writing has
 * begun, it rewrites the stacks captured just before and calls rollback.
 */
using System;
using System.Linq;
using Il2CppScheduleOne.ItemFramework;

namespace BrateVo;

internal static class StationInputReservation
{
    /// <summary>
    /// A null item gives a snapshot whose Json and Type are both null, so two empty slots compare
    /// equal.
    /// </summary>
    internal static ReGeneSlotSave Snapshot(ItemInstance? item)
    {
        var data = item?.GetItemData();
        return new ReGeneSlotSave { Json = data?.GetJson(false), Type = data?.DataType };
    }

    /// <summary>
    /// Every index is deducted by the same quantity. For example, taking 2 from a stack of 5 gives
    /// an After snapshot of a 3-item copy, while a stack of exactly 2 gives an empty snapshot. An
    /// empty slot or a short stack throws before the receipt is built.
    /// </summary>
    internal static StationInputReceipt Capture(ItemSlot[] slots, int[] indices, int quantity, int[]? order = null)
    {
        var items = indices.Select(i =>
            slots[i].ItemInstance?.GetCopy() ??
            throw new InvalidOperationException("A reserved input is missing.")).ToArray();
        if (items.Any(i => i.Quantity < quantity))
            throw new InvalidOperationException("Not enough station inputs.");

        return new StationInputReceipt
        {
            Indices = indices.ToArray(),
            Quantities = indices.Select(_ => quantity).ToArray(),
            Order = order?.ToArray() ?? Array.Empty<int>(),
            Before = items.Select(Snapshot).ToArray(),
            After = items.Select(i => Snapshot(i.Quantity == quantity ? null : i.GetCopy(i.Quantity - quantity))).ToArray(),
        };
    }

    /// <summary>
    /// Items count as equal only when their serialized JSON and data type match, so any metadata
    /// difference makes them unequal.
    /// </summary>
    private static bool Same(ReGeneSlotSave a, ReGeneSlotSave b) => a.Json == b.Json && a.Type == b.Type;

    internal static void VerifyAfter(StationInputReceipt receipt, ItemSlot[] slots)
    {
        for (var n = 0; n < receipt.Indices.Length; n++)
        {
            if (!Same(Snapshot(slots[receipt.Indices[n]].ItemInstance), receipt.After[n]))
                throw new InvalidOperationException("Station input reservation did not preserve exact item data.");
        }
    }

    private static ItemInstance? Load(ReGeneSlotSave saved)
    {
        // A null Json stands for an empty slot and loads as null.
        if (saved.Json is null) return null;
        var item = Il2CppScheduleOne.Persistence.LoadManager.Instance.GetItemLoader(saved.Type)?.LoadItem(saved.Json) ??
            throw new System.IO.InvalidDataException("Could not load an original reserved input.");
        // The loaded item is serialized again to confirm that the round trip reproduces the saved
        // data exactly.
        if (!Same(Snapshot(item), saved))
            throw new System.IO.InvalidDataException("Reserved input metadata could not be restored exactly.");
        return item;
    }

    internal static void Restore(StationInputReceipt receipt, ItemSlot[] slots, Func<int, ItemInstance, bool> accepts,
        Action<Action, Action> exchange, Action commit, Action rollback, Func<int, bool>? ownsAddLock = null)
    {
        receipt.Validate(slots.Length);
        var before = receipt.Before.Select(Load).ToArray();
        var current = new ItemInstance[receipt.Indices.Length];
        var restored = new ItemInstance[receipt.Indices.Length];
        // Set once Put starts, so the rollback callback rewrites slots only if a write was
        // attempted.
        var writing = false;
        void Put(ItemInstance?[] items)
        {
            writing = true;
            for (var n = 0; n < receipt.Indices.Length; n++)
            {
                var slot = slots[receipt.Indices[n]];
                // The write gets the slot's current lock flags and a callback to set them. An
                // empty entry clears the slot, and otherwise a copy is stored so the arrays keep
                // their own instances.
                SonSampleRules.WriteReserved(slot.IsAddLocked, slot.IsRemovalLocked, (a, r) => { slot.SetIsAddLocked(a); slot.SetIsRemovalLocked(r); }, () =>
                {
                    if (items[n] is null) slot.ClearStoredInstance(true);
                    else slot.SetStoredItem(items[n]!.GetCopy(), true);
                });
                ReGeneRuntime.Verify(slot, items[n]);
            }
            // The second pass checks every slot again after all writes, so a slot changed by a
            // later write is still caught.
            for (var n = 0; n < receipt.Indices.Length; n++)
                ReGeneRuntime.Verify(slots[receipt.Indices[n]], items[n]);
        }
        // These checks run before any slot is touched. Each original must cover its deduction, fit
        // its stack limit and be accepted for its slot. Deducted again, it must match After; for
        // example, an original of 5 with a deduction of 2 must reproduce the snapshot of a 3-item
        // copy.
        for (var n = 0; n < receipt.Indices.Length; n++)
        {
            var original = before[n]!;
            var remaining = original.Quantity - receipt.Quantities[n];
            if (remaining < 0 || original.Quantity > original.Definition.StackLimit ||
                !accepts(receipt.Indices[n], original) ||
                !Same(Snapshot(remaining == 0 ? null : original.GetCopy(remaining)), receipt.After[n]))
                throw new System.IO.InvalidDataException("Reserved input receipt does not match its deduction.");
        }
        exchange(() =>
        {
            for (var n = 0; n < receipt.Indices.Length; n++)
            {
                var index = receipt.Indices[n];
                var slot = slots[index];
                var original = before[n]!;
                // Any lock on the slot aborts the refund, except an add lock that the caller
                // reports as its own.
                if (slot.IsLocked || slot.IsRemovalLocked || (slot.IsAddLocked && ownsAddLock?.Invoke(index) != true))
                    throw new InvalidOperationException("A reserved input has an external lock; batch retained without refund.");
                var stored = slot.ItemInstance;
                var remaining = original.Quantity - receipt.Quantities[n];
                // A slot may now hold at most the remaining stack, with identical data. With 5
                // reserved, 2 deducted and 3 remaining, a slot holding 4 throws, while a slot
                // holding 1 is restored to 3.
                if (stored is not null && (stored.Quantity < 1 || stored.Quantity > remaining ||
                        !Same(Snapshot(stored), Snapshot(original.GetCopy(stored.Quantity)))))
                    throw new InvalidOperationException("Reserved input metadata or quantity changed; batch retained without refund.");
                current[n] = stored?.GetCopy()!;
                if (!Same(Snapshot(current[n]), Snapshot(stored)))
                    throw new InvalidOperationException("Current input metadata could not be preserved exactly.");
                restored[n] = original.GetCopy((stored?.Quantity ?? 0) + receipt.Quantities[n]);
            }
            // Commit runs only after every slot has been written and verified.
            Put(restored);
            commit();
        }, () => { if (writing) { Put(current); rollback(); } });
    }
}
