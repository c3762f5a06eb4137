/*
 * Swaps items in the player's hotbar and can deduct a cash fee, all as one all-or-nothing
 * exchange. Run first calls RequireReady and snapshots copies of every hotbar item. It then gets
 * the per-slot layout from ExchangePlanner and writes only the slots that differ, checking each
 * write. Any exception, including one from the commit callback, puts the changed slots and the
 * balance back from the snapshot, calls rollback and rethrows. The _busy flag makes RequireReady
 * refuse a second exchange until finally clears it.
 */
using Il2CppFishNet;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;

namespace BrateVo;

internal static class InventoryExchange
{
    private static bool _busy;
    internal static PlayerInventory Inventory =>
        PlayerSingleton<PlayerInventory>.Instance ?? throw new InvalidOperationException(ModText.T("Player inventory is unavailable."));
    internal static ItemSlot[] Slots() => Inventory.hotbarSlots.ToArray().Select(s => s.Cast<ItemSlot>()).ToArray();
    /// <summary>
    /// Returns the first hotbar slot holding that definition ID that is neither locked nor
    /// removal-locked, or null when none qualifies.
    /// </summary>
    internal static ItemSlot Find(string id) => Slots().FirstOrDefault(s => s.ItemInstance?.Definition.ID == id && !s.IsLocked && !s.IsRemovalLocked);
    internal static bool IsBusy => _busy;
    internal static void RequireReady()
    {
        // The checks run in order, so the first failing condition decides the message.
        if (_busy || SupplierDropBox.Busy) throw new InvalidOperationException(ModText.T("An exchange is already in progress."));
        if (SupplierDropBox.Faulted) throw new InvalidOperationException(ModText.T("Drop-box recovery failed. Quit without saving and restore a backup."));
        if (!StrainPersistence.Ready || StrainPersistence.Failed || !InstanceFinder.IsServer) throw new InvalidOperationException(ModText.T("Genetics is only available to the host with a loaded strain save."));
        if (SonTransactions.Saving || Singleton<SaveManager>.Instance.IsSaving) throw new InvalidOperationException(ModText.T("Wait for the current save to finish."));
        if (InstanceFinder.ServerManager.Clients.Count > 1) throw new InvalidOperationException(ModText.T("Genetics is single-player only in this build."));
    }
    internal sealed record Cost(ItemSlot Slot, int Quantity);
    internal static void Run(IEnumerable<Cost> costs, IEnumerable<ItemInstance> outputs,
        float cash = 0, Action commit = null, Action rollback = null)
    {
        RequireReady();
        if (!float.IsFinite(cash) || cash < 0) throw new InvalidOperationException(ModText.T("Invalid fee."));
        var slots = Slots();
        // These copies serve both as input to the planner and as the rollback target.
        var original = slots.Select(s => s.ItemInstance?.GetCopy()).ToArray();
        // Locked or removal-locked slots cannot give items, and locked or add-locked slots cannot
        // take them. Each cost is matched to its slot by native pointer.
        var produced = ExchangePlanner.Plan(original, slots.Select(s => s.IsLocked || s.IsRemovalLocked).ToArray(), slots.Select(s => s.IsLocked || s.IsAddLocked).ToArray(),
            costs.Select(c => (Array.FindIndex(slots, s => s.Pointer == c.Slot.Pointer), c.Quantity)), outputs,
            i => i.Quantity, i => i.Definition.StackLimit, (i, n) => i.GetCopy(n), (a, b) => a.CanStackWith(b, false),
            (index, item) => slots[index].DoesItemMatchHardFilters(item) && slots[index].DoesItemMatchPlayerFilters(item));
        var wallet = Inventory.cashInstance;
        float beforeCash = wallet.Balance, afterCash = beforeCash - cash;
        if (cash > beforeCash) throw new InvalidOperationException(ModText.F($"Requires ${cash:0} cash."));
        // For example, a fee of 12.5 against 100 leaves 87.5. The fee goes ahead only if it
        // converts to a nonzero cent amount equal to the cent difference of the two balances.
        if (cash > 0 && (SonTransactions.Cents(cash, "fee") == 0 ||
            SonTransactions.Cents(beforeCash, "cash") - SonTransactions.Cents(afterCash, "cash") !=
            SonTransactions.Cents(cash, "fee")))
            throw new InvalidOperationException(ModText.T("This fee cannot be deducted exactly from the native cash balance."));
        _busy = true;
        try
        {
            for (int i = 0; i < slots.Length; i++) if (!Same(original[i], produced[i]))
            {
                if (produced[i] is null) slots[i].ClearStoredInstance(false);
                else slots[i].SetStoredItem(produced[i], false);
                // Inventory is the authority; legal failures leave a mismatch and abort.
                if (!Same(slots[i].ItemInstance, produced[i]))
                    throw new InvalidOperationException(ModText.T("Inventory rejected the exchange."));
            }
            if (cash > 0)
            {
                wallet.SetBalance(afterCash);
                Inventory.cashSlot.ItemDataChanged();
                if (wallet.Balance != afterCash)
                    throw new InvalidOperationException(ModText.T("Cash payment was rejected."));
            }
            // Runs after slots and cash are set, so a throw here is still undone by the catch.
            commit?.Invoke();
            // Checks again in case the commit code changed the wallet.
            if (cash > 0 && wallet.Balance != afterCash)
                throw new InvalidOperationException(ModText.T("Cash changed during exchange completion."));
        }
        catch
        {
            // Only slots that no longer match the snapshot are rewritten.
            for (int i = 0; i < slots.Length; i++) if (!Same(slots[i].ItemInstance, original[i]))
            {
                if (original[i] is null) slots[i].ClearStoredInstance(false);
                else slots[i].SetStoredItem(original[i], false);
            }
            if (cash > 0) { wallet.SetBalance(beforeCash); Inventory.cashSlot.ItemDataChanged(); }
            rollback?.Invoke();
            throw;
        }
        finally { _busy = false; }
    }
    /// <summary>
    /// Two items match when both are null, or when they share definition ID and quantity and can
    /// stack with each other.
    /// </summary>
    private static bool Same(ItemInstance a, ItemInstance b) => a is null
        ? b is null : b is not null && a.Definition.ID == b.Definition.ID &&
            a.Quantity == b.Quantity && a.CanStackWith(b, false);
}
