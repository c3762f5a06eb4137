/*
 * Runs strain registration through a supplier's drop box. Request records a supplier ID to strain
 * key pair in the persisted SupplierSubmissions. Tick polls each pending supplier through Check,
 * which waits for a closed box holding a matching prototype and enough cash. It then removes one
 * prototype and the fee from the slots, verifies every write, and marks the strain registered. A
 * failed exchange is rolled back and suspends that supplier until Request or Cancel, and a failed
 * rollback sets Faulted. Busy, Faulted and pending requests also make the Harmony prefix skip
 * Supplier.TryRecoverDebt, so the reserved cash stays in the box.
 */
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;

namespace BrateVo;

internal static class SupplierDropBox
{
    /// <summary>
    /// Held only in memory: supplier IDs whose exchange threw in Check. Tick skips them, Request
    /// and Cancel remove them, and Clear empties the set.
    /// </summary>
    private static readonly HashSet<string> Suspended = [];
    /// <summary>
    /// True only while Check is rewriting slots, so Tick returns early and the debt prefix blocks
    /// recovery during the exchange.
    /// </summary>
    internal static bool Busy { get; private set; }
    /// <summary>
    /// Set only when the rollback itself failed, and reset only by Clear. While it is set, Tick
    /// does nothing and the debt prefix blocks every supplier.
    /// </summary>
    internal static bool Faulted { get; private set; }

    /// <summary>
    /// Any missing link in the stash chain yields an empty array, so callers see an absent box as
    /// an empty one.
    /// </summary>
    internal static ItemSlot[] Slots(Supplier? supplier) =>
        supplier?.Stash?.Storage?.ItemSlots?.ToArray() is Il2CppArrayBase<ItemSlot> slots
            ? [.. slots]
            : [];

    // The strain family a supplier registers: Salvador coca, Phil spores, otherwise the one family of bases he sells.
    internal static StrainKind? Family(Supplier? supplier)
    {
        if (supplier == null) return null;
        // Base item IDs come from both the shop and the delivery listings, with null IDs dropped,
        // so a base sold in either counts.
        var sold = (supplier.Shop?.Listings?.ToArray().Select(l => l.Item?.ID) ?? [])
            .Concat(supplier.SupplierData?.DeliveryShopListings?.ToArray().Select(l => l.Item?.ID) ?? [])
            .Where(id => id != null).ToHashSet();
        var kinds = GeneticsItems.Basics.Where(b => sold.Contains(b.BaseId)).Select(b => b.Kind);
        // The Salvador and Phil type checks are passed as flags that SupplierDropRules.Family
        // tests before the catalog kinds.
        return SupplierDropRules.Family(supplier.TryCast<Salvador>() != null, supplier.TryCast<Phil>() != null, kinds);
    }

    /// <summary>
    /// Keyed by supplier.ID, so each supplier holds at most one request, and none counts until
    /// persistence is ready.
    /// </summary>
    internal static bool Pending(Supplier? supplier) => supplier != null && StrainPersistence.Ready &&
        StrainPersistence.Data.SupplierSubmissions.ContainsKey(supplier.ID);

    /// <summary>
    /// A slot counts only when it is unlocked, not removal-locked, non-empty, and its item parses
    /// as a submission prototype with the same strain key.
    /// </summary>
    internal static bool HasPrototype(Supplier supplier, string key) => Slots(supplier).Any(s => !s.IsLocked &&
        !s.IsRemovalLocked && s.Quantity > 0 && TryPrototype(s.ItemInstance?.Definition.ID ?? "", out var r) && r.Key == key);

    /// <summary>
    /// Both tests must pass: the ID resolves as a genetics input, and the spore rule accepts it as
    /// a submission.
    /// </summary>
    internal static bool TryPrototype(string id, out StrainRecord record) =>
        GeneticsItems.TryInput(id, out record) && SporePrototypeRules.IsSubmission(id, record);

    internal static void Request(Supplier supplier, StrainRecord strain)
    {
        InventoryExchange.RequireReady();
        if (StrainPersistence.Data.Son.MigrationComplete)
            throw new InvalidOperationException(ModText.T("Request prototype pickup through SON."));
        if (!GeneticsActions.CanRegister(supplier, strain)) throw new InvalidOperationException(ModText.T("This supplier cannot register that prototype."));
        if (supplier.Stash?.Storage == null) throw new InvalidOperationException(ModText.T("This supplier's drop box is unavailable."));
        // Only the prototype must be in the box at request time. The cash is checked later by
        // Check.
        if (!HasPrototype(supplier, strain.Key)) throw new InvalidOperationException(ModText.T("Put the prototype in this supplier's drop box first. Carried items cannot be submitted."));
        // Repeating a request for the same key passes and rewrites the same entry. A different key
        // is refused until the current one is cancelled or finished.
        if (StrainPersistence.Data.SupplierSubmissions.TryGetValue(supplier.ID, out var existing) && existing != strain.Key)
            throw new InvalidOperationException(ModText.T("Finish or cancel your current drop-box request first."));
        StrainPersistence.Data.SupplierSubmissions[supplier.ID] = strain.Key;
        // Clearing the suspension lets Tick poll this supplier again after an earlier failed
        // exchange.
        Suspended.Remove(supplier.ID);
    }

    internal static void Cancel(Supplier supplier)
    {
        InventoryExchange.RequireReady();
        // Only the request and the suspension are dropped. Items already in the box stay there.
        StrainPersistence.Data.SupplierSubmissions.Remove(supplier.ID);
        Suspended.Remove(supplier.ID);
    }

    internal static string Instructions(Supplier supplier, StrainRecord strain) =>
        ModText.F($"{supplier.FirstName} here. Registration is drop-box only: leave one {strain.Name} {SupplierDropRules.Product(strain.Kind)} prototype and $500 cash in my box ({supplier.Stash!.locationDescription}). Close it when both are inside. I never take a prototype from your pockets or money from your wallet. Cash in this box stays reserved until you finish or cancel.") +
        (strain.Kind == StrainKind.Spores ? ModText.F($" I'll synthesize {strain.Name} Spore Syringe for ordering; it grows {strain.Name}. Existing prototypes cannot grow, even after registration.") : "");

    internal static string Check(Supplier supplier)
    {
        // Ordinary waiting states come back as reply text. Exceptions come only from a failed copy
        // check or a failed exchange.
        InventoryExchange.RequireReady();
        if (StrainPersistence.Data.Son.MigrationComplete)
            return ModText.T("Retrieve your reserved cash and prototype, then request pickup through SON.");
        if (!StrainPersistence.Data.SupplierSubmissions.TryGetValue(supplier.ID, out var key))
            return ModText.T("No registration is waiting in my drop box.");
        if (Suspended.Contains(supplier.ID)) return ModText.T("Registration paused after a box error. Your items were restored. Cancel the request and start again.");
        // Single throws unless exactly one stored strain has the pending key.
        var strain = StrainPersistence.Data.Strains.Single(s => s.Key == key);
        if (!GeneticsActions.CanRegister(supplier, strain)) return ModText.T("That prototype is no longer eligible with this supplier.");
        var stash = supplier.Stash;
        if (stash?.Storage == null) return ModText.T("My drop box is unavailable.");
        // Collection waits while the box is open, so the player is not changing slots during the
        // exchange.
        if (stash.Storage.IsOpened) return ModText.T("Close my drop box before I collect the prototype and cash.");
        var slots = Slots(supplier);
        var prototype = slots.FirstOrDefault(s => !s.IsLocked && !s.IsRemovalLocked && s.Quantity > 0 &&
            TryPrototype(s.ItemInstance?.Definition.ID ?? "", out var parsed) && parsed.Key == key);
        if (prototype == null) return ModText.F($"Put one {strain.Name} prototype in my drop box. Nothing has been taken.");
        if (strain.Kind == StrainKind.Spores) GeneticsItems.Ensure(strain);
        // Cash balances are kept in slot order, so DeductCash takes from earlier stacks first.
        var cashSlots = slots.Where(s => !s.IsLocked && !s.IsRemovalLocked && s.ItemInstance?.TryCast<CashInstance>() != null).ToArray();
        var balances = cashSlots.Select(s => s.ItemInstance.Cast<CashInstance>().Balance).ToArray();
        float[] reserved;
        // Too little or invalid cash is returned as a reply, and nothing is touched.
        try { reserved = SupplierDropRules.DeductCash(balances); }
        catch (InvalidOperationException exception) { return exception.Message; }
        var replacements = new List<(ItemSlot Slot, ItemInstance Expected, ItemInstance? Value)>();
        var prototypeCopy = Copy(prototype.ItemInstance);
        // Each entry holds the slot, a copy of what it holds now, and what it should hold after
        // the exchange. For the prototype, a stack of 3 becomes a copy of 2, and a single item
        // becomes null, which empties the slot.
        replacements.Add((prototype, prototypeCopy, prototypeCopy.Quantity > 1 ? prototypeCopy.GetCopy(prototypeCopy.Quantity - 1) : null));
        for (var i = 0; i < cashSlots.Length; i++)
        {
            // Untouched stacks are skipped. A fully spent stack gets a null remainder and is
            // cleared, and a partly spent one gets a copy set to its reserved balance.
            if (reserved[i] == balances[i]) continue;
            var copy = Copy(cashSlots[i].ItemInstance);
            // This throw comes before Busy is set or any slot changes, and the supplier is not
            // suspended. Tick sends no message and checks again on a later tick.
            if (copy.TryCast<CashInstance>()?.Balance != balances[i]) throw new InvalidOperationException(ModText.T("Could not safely copy the deposited cash."));
            var remainder = reserved[i] > 0 ? Copy(copy).Cast<CashInstance>() : null;
            remainder?.SetBalance(reserved[i], true);
            replacements.Add((cashSlots[i], copy, remainder));
        }
        // Snapshot used to restore the request table exactly if the exchange fails.
        var submissionsBefore = StrainPersistence.Data.SupplierSubmissions.ToArray();
        Busy = true;
        try
        {
            foreach (var (slot, expected, value) in replacements)
            {
                // Each slot must still match the copy taken before the exchange, so changes made
                // since the scan abort before that slot is written.
                if (!Same(slot.ItemInstance, expected)) throw new InvalidOperationException(ModText.T("Drop-box contents changed."));
                Put(slot, value);
            }
            stash.RecalculateCash();
            // RecalculateCash can run other code, so every slot is checked again against its
            // intended value.
            if (replacements.Any(replacement => !Same(replacement.Slot.ItemInstance, replacement.Value)))
                throw new InvalidOperationException(ModText.T("Drop-box callbacks changed the reserved items."));
            StrainPersistence.Data.Registered.Add(key);
            // Every supplier's request for this key is dropped, not just this one, since the
            // strain is now registered.
            foreach (var pending in StrainPersistence.Data.SupplierSubmissions.Where(p => p.Value == key).ToArray())
                StrainPersistence.Data.SupplierSubmissions.Remove(pending.Key);
        }
        catch (Exception exception)
        {
            // Rollback: suspend the supplier, unregister the key, and rebuild the request table
            // from the snapshot.
            Suspended.Add(supplier.ID);
            StrainPersistence.Data.Registered.Remove(key);
            StrainPersistence.Data.SupplierSubmissions.Clear();
            foreach (var pair in submissionsBefore) StrainPersistence.Data.SupplierSubmissions.Add(pair.Key, pair.Value);
            // Every listed slot is written back to its original copy, including slots the loop
            // never reached. If that fails, Faulted is set.
            try { foreach (var replacement in replacements) Put(replacement.Slot, replacement.Expected); stash.RecalculateCash(); }
            catch (Exception recovery) { Faulted = true; BrateVoMod.Log.Error("Drop-box rollback failed. Quit without saving and restore a matching backup. " + recovery); }
            BrateVoMod.Log.Error("Drop-box registration stopped: " + exception);
            throw new InvalidOperationException(Faulted ? ModText.T("Drop-box recovery failed. Quit without saving.") : ModText.T("Drop-box exchange failed. Items restored; cancel and retry."));
        }
        finally { Busy = false; }
        // A refresh failure after a successful exchange is only logged. The registration stands.
        try { GeneticsActions.RefreshShops(); }
        catch (Exception exception) { BrateVoMod.Log.Warning("Registered; catalog refresh will retry: " + exception.Message); }
        return ModText.F($"{supplier.FirstName}: {strain.Name} is registered. I received one prototype and $500 from my drop box. ") +
            (strain.Kind == StrainKind.Spores ? ModText.F($"Order {strain.Name} Spore Syringe for ${SupplierDropRules.Price(strain):0} each to grow {strain.Name}. Your other prototypes remain mixing inputs and cannot grow.") : ModText.F($"You can order it for ${SupplierDropRules.Price(strain):0} each."));
    }

    /// <summary>
    /// A copy is stored, so the Expected and Value objects in the list are never placed in a slot
    /// and stay usable for comparisons and rollback.
    /// </summary>
    private static void Put(ItemSlot slot, ItemInstance? item)
    {
        if (item == null) slot.ClearStoredInstance(false);
        else slot.SetStoredItem(Copy(item), false);
        if (!Same(slot.ItemInstance, item)) throw new InvalidOperationException(ModText.T("Drop box rejected an item change."));
    }

    private static ItemInstance Copy(ItemInstance source)
    {
        // Non-cash items use GetCopy(-1). Cash is rebuilt and its balance set, and the copy is
        // rejected if the balance or quantity did not carry over.
        if (source.TryCast<CashInstance>() is not CashInstance cash) return source.GetCopy(-1);
        var copy = new CashInstance(source.Definition, source.Quantity);
        copy.SetBalance(cash.Balance, true);
        if (copy.Balance != cash.Balance || copy.Quantity != source.Quantity) throw new InvalidOperationException(ModText.T("Could not preserve the deposited cash balance."));
        return copy;
    }

    /// <summary>
    /// Two nulls match. Otherwise the items must share ID and quantity, be able to stack, and have
    /// equal cash balances. For non-cash items the balance test compares null with null.
    /// </summary>
    private static bool Same(ItemInstance? a, ItemInstance? b) => a == null ? b == null : b != null && a.Definition.ID == b.Definition.ID &&
        a.Quantity == b.Quantity && a.CanStackWith(b, false) && a.TryCast<CashInstance>()?.Balance == b.TryCast<CashInstance>()?.Balance;

    internal static void Tick()
    {
        if (Busy || Faulted || !StrainPersistence.Ready || StrainPersistence.Failed || StrainPersistence.Data.SupplierSubmissions.Count == 0) return;
        // In the migration branch, each supplier gets the notice once, tracked in the persisted
        // LegacyDepositNotices. A request is dropped only when the box exists and every slot is
        // empty.
        if (StrainPersistence.Data.Son.MigrationComplete)
        {
        foreach (var npc in NPCManager.NPCRegistry.ToArray())
        {
            if (npc?.TryCast<Supplier>() is not Supplier supplier) continue;
            if (Pending(supplier) && supplier.MSGConversation != null && !StrainPersistence.Data.Son.LegacyDepositNotices.Contains(supplier.ID))
            {
                SupplierMessages.Notify(supplier, ModText.T("Custom strain registration has moved to SON. Your prototype and reserved cash are still in my drop box. Empty the box to recover them before requesting Son's Shipping pickup. Nothing has been charged."));
                StrainPersistence.Data.Son.LegacyDepositNotices.Add(supplier.ID);
            }
            if (Pending(supplier) && supplier.Stash?.Storage != null && Slots(supplier).All(s => s.Quantity == 0))
                StrainPersistence.Data.SupplierSubmissions.Remove(supplier.ID);
        }
        return;
        }
        foreach (var npc in NPCManager.NPCRegistry.ToArray())
        {
            if (npc?.TryCast<Supplier>() is not Supplier supplier || !Pending(supplier) || Suspended.Contains(supplier.ID)) continue;
            // A reply is sent only when Check removed the request, meaning success. Waiting
            // replies leave the request pending and stay silent.
            try { var text = Check(supplier); if (!Pending(supplier)) SupplierMessages.Notify(supplier, text); }
            catch (Exception exception) { if (Suspended.Contains(supplier.ID)) SupplierMessages.Notify(supplier, exception.Message); }
        }
    }

    /// <summary>
    /// Resets only the in-memory state. Persisted requests are kept.
    /// </summary>
    internal static void Clear() { Busy = false; Faulted = false; Suspended.Clear(); }
}

[HarmonyPatch(typeof(Supplier), nameof(Supplier.TryRecoverDebt))]
internal static class ReserveRegistrationCashPatch
{
    /// <summary>
    /// Returning false skips TryRecoverDebt for this supplier while an exchange is running, after a
    /// rollback failure, or while a request is pending.
    /// </summary>
    [HarmonyPrefix] private static bool Prefix(Supplier __instance) => !SupplierDropBox.Faulted && !SupplierDropBox.Busy && !SupplierDropBox.Pending(__instance);
}
