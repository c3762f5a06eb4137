/*
 * Turns local game tasks, lab oven output and supplier deaddrops into SON progression
 * notifications. Task hooks call Capture before a task resolves and Success afterwards; Success
 * may stage an oven capture, and AwaitSupplierOrder stages an order. Update then polls both staged
 * lists, commits a result only when the live output slot or deaddrop list matches the capture, and
 * drops entries on expiry or on any exception. Shatter stores an oven capture under the task's
 * native pointer so a later Capture reuses it instead of reading the oven again. Clear resets all
 * of this static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;

namespace BrateVo;

/// <summary>
/// SON's local evidence. Every read is owner-local and fallible; a failed
/// capture must preserve the game operation it observes.
/// </summary>
internal static class SonProgressionHooks
{
    internal sealed class HarvestScope
    {
        internal Task? Task;
        internal int Count;
        internal readonly List<Product> Products = new();
    }

    internal static HarvestScope? Harvest;
    private static readonly List<OvenEvidence> Ovens = new();
    /// <summary>
    /// Oven captures taken by Shatter, keyed by the native task pointer; Success, ShatterFailed and
    /// expiry in Update remove them.
    /// </summary>
    private static readonly Dictionary<IntPtr, OvenEvidence> Shattering = new();
    private static readonly List<SupplierOrder> SupplierOrders = new();
    /// <summary>
    /// Contexts already logged, so Report warns only once per context string until Clear.
    /// </summary>
    private static readonly HashSet<string> Reported = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> CanonicalIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Strain count the CanonicalIds cache was built against; -1 forces the next Canonical call to
    /// clear the cache.
    /// </summary>
    private static int _canonicalStrainCount = -1;

    internal static void Report(string context, Exception exception)
    {
        if (Reported.Add(context)) BrateVoMod.Log.Warning($"SON {context}: {exception.Message}");
    }

    /// <summary>
    /// Yields null when SON is inactive or the read throws; every failure here shares one context,
    /// so only the first is logged.
    /// </summary>
    internal static T? Try<T>(Func<T?> read) where T : class
    {
        if (!SonProgression.Active) return null;
        try
        { return read(); }
        catch (Exception e)
        {
            Report("event snapshot", e);
            return null;
        }
    }

    internal static void Safe(Action action)
    {
        if (!SonProgression.Active) return;
        try
        { action(); }
        catch (Exception e) { Report("event observation", e); }
    }

    /// <summary>
    /// Compares native pointers, so any task that is not this TaskManager's current one is ignored.
    /// </summary>
    internal static bool IsLocalTask(Task task) => SonProgression.Active
                                                   && task.TaskActive
                                                   && TaskManager.Instance?.CurrentTask?.Pointer == task.Pointer;

    internal sealed record Product(string Id, int Quality, StrainKind? Kind, bool FinishedDrug = true);

    /// <summary>
    /// Returns null for non-quality items and empty stacks. FinishedDrug is true only for a
    /// ProductItemInstance whose id is its strain's ProductId, or which has no strain. Otherwise
    /// only a coca leaf survives: for a Coca strain with Key "x", the id "x.leaf" gives a Product
    /// with FinishedDrug false.
    /// </summary>
    internal static Product? Describe(ItemInstance item)
    {
        var q = item?.TryCast<QualityItemInstance>();
        if (q == null || q.Quantity <= 0) return null;
        var id = Canonical(q.Definition.ID);
        var record = Strain(id);
        var physical = item?.TryCast<ProductItemInstance>() != null && (record == null || id == record.ProductId);
        if (!physical && (record?.Kind != StrainKind.Coca || id != record.Key + ".leaf")) return null;
        return new Product(id, (int)q.Quality, record?.Kind, physical);
    }

    /// <summary>
    /// Preserves a meth pair's reversed stable inputs as one product identity.
    /// A stale planted member may differ from its current drag/prototype pair;
    /// the complete closed membership is the persisted authority.
    /// </summary>
    private static string Canonical(string id)
    {
        // Ids with a negative meth quality pass through and are never cached.
        if (HeavenlyMethRules.QualityForId(id) < 0) return id;
        var strains = StrainPersistence.Data.Strains;
        // Any change in the strain count clears the cache before the lookup.
        if (_canonicalStrainCount != strains.Count) { CanonicalIds.Clear(); _canonicalStrainCount = strains.Count; }
        if (CanonicalIds.TryGetValue(id, out var cached)) return cached;
        var meth = strains.Where(s => s.Kind == StrainKind.Meth);
        // The first meth strain whose rule changes the id decides the result; if none does, the id
        // is cached as its own canonical form.
        foreach (var member in meth)
        {
            var canonical = SonTutorialItemIdentity.CanonicalMeth(id, member.Key);
            if (canonical != id) { CanonicalIds[id] = canonical; return canonical; }
        }
        return CanonicalIds[id] = id;
    }

    /// <summary>
    /// Canonicalizes first, then returns the first strain whose input, seed, product or suffixed
    /// derivative id matches. Meth and spore derivatives only match strains of that kind. A null id
    /// or no match gives null.
    /// </summary>
    internal static StrainRecord? Strain(string? id)
    {
        if (id == null) return null;
        id = Canonical(id);
        return StrainPersistence.Data.Strains.FirstOrDefault(s =>
            id == s.InputId || id == s.SeedId || id == s.ProductId || id == s.Key + ".spawn"
            || id == s.Key + ".base" || id == s.Key + ".leaf" || id == s.Key + ".liquid"
            || (s.Kind == StrainKind.Meth && (id == s.Key + ".methprototype" || id == s.Key + ".methflask"))
            || (s.Kind == StrainKind.Spores && id == SporePrototypeRules.GrowableId(s)));
    }

    /// <summary>
    /// Finished drugs record production; a non-finished coca leaf only advances the harvested step;
    /// any other non-finished product is ignored.
    /// </summary>
    internal static void Committed(Product product)
    {
        if (product.FinishedDrug)
            SonProgression.RecordProduction(product.Quality, product.Kind, product.Id);
        else if (product.Kind == StrainKind.Coca) SonProgression.NotifyStep("strain.harvested", product.Kind);
    }

    /// <summary>
    /// 0 when the task is neither harvest type.
    /// </summary>
    internal static int HarvestCount(Task task) => task.TryCast<HarvestPlant>()?.HarvestCount
                                                   ?? task.TryCast<HarvestMushroomBedTask>()?._harvestCount ?? 0;

    /// <summary>
    /// Captures the task's input ID and, for a completed oven operation, the
    /// expected output; a pending shatter keeps its earlier oven capture.
    /// </summary>
    internal static TaskEvidence Capture(Task task)
    {
        // The first task type that casts supplies the input id; for any other task it stays null.
        string? id = task.TryCast<SowSeedTask>()?.definition?.ID
                     ?? task.TryCast<InocculateGrainBagTask>()?._syringeInstance?.Definition.ID
                     ?? task.TryCast<ApplyShroomSpawnTask>()?._spawnDefinition?.ID
                     ?? task.TryCast<StartLabOvenTask>()?.ingredient?.Definition.ID
                     ?? task.TryCast<LabOvenSolidTask>()?.ingredient?.Definition.ID;
        if (Shattering.TryGetValue(task.Pointer, out var shatter)) return new TaskEvidence(id, shatter);
        var oven = task.TryCast<FinalizeLabOven>()?.Oven;
        var operation = oven?.CurrentOperation;
        // Only a completed operation yields an expected product; a running one leaves the capture
        // without oven evidence.
        var product = operation != null && operation.IsComplete() ? Describe(operation.GetProductItem(1)) : null;
        // Before records the current output quantity so Update can detect a rise; the capture
        // expires 15 seconds of game time later.
        return new TaskEvidence(id, oven != null && product != null
            ? new OvenEvidence(oven, product, oven.OutputSlot.Quantity, Time.time + 15f)
            : null);
    }

    internal static void Success(Task task, TaskEvidence evidence)
    {
        // Only successful outcomes count; success also ends any pending shatter for this task.
        if (task.Outcome != Task.EOutcome.Success) return;
        Shattering.Remove(task.Pointer);
        var strain = Strain(evidence.InputId);
        // Steps fire only for registered strains: oven tasks report cooking, inoculation reports
        // inoculated, anything else reports planted.
        if (strain != null && StrainPersistence.Data.Registered.Contains(strain.Key))
            SonProgression.NotifyStep(task.TryCast<StartLabOvenTask>() != null || task.TryCast<LabOvenSolidTask>() != null
                ? "strain.cooking"
                : task.TryCast<InocculateGrainBagTask>() != null ? "strain.inoculated" : "strain.planted",
                strain.Kind);
        if (evidence.Oven != null)
        {
            // Keeps one pending capture per oven, then polls at once in case the output already
            // landed.
            Ovens.RemoveAll(e => e.Oven == evidence.Oven.Oven);
            Ovens.Add(evidence.Oven);
            Update();
        }
    }

    internal static void Update()
    {
        // Iterates a copy because matched, expired or failing entries are removed inside the loop.
        foreach (var pending in Ovens.ToArray())
        {
            try
            {
                if (pending.Oven == null || Time.time > pending.Expires) { Ovens.Remove(pending); continue; }
                var slot = pending.Oven.OutputSlot;
                var product = Describe(slot.ItemInstance);
                // Commits once when the slot grows past Before with the same id and quality; for
                // example, Before 2 and a slot of 3 with matching product commits and drops the
                // entry.
                if (product != null && slot.Quantity > pending.Before && product.Id == pending.Product.Id
                    && product.Quality == pending.Product.Quality) { Ovens.Remove(pending); Committed(product); }
            }
            catch (Exception e) { Ovens.Remove(pending); Report("oven completion", e); }
        }
        foreach (var stale in Shattering.Where(p => p.Value.Expires < Time.time).ToArray()) Shattering.Remove(stale.Key);
        foreach (var order in SupplierOrders.ToArray())
        {
            try
            {
                if (order.Supplier == null || Time.time > order.Expires) { SupplierOrders.Remove(order); continue; }
                var actual = order.Supplier._deaddropItems;
                // Waits, without dropping the order, until the supplier is preparing a deaddrop.
                if (!order.Supplier._deadDropPreparing || actual == null) continue;
                // Sums quantities per item id because the native list may repeat an item; entries
                // (a,2) and (a,3) give a:5.
                var sums = actual.ToArray().GroupBy(p => p.String)
                    .ToDictionary(g => g.Key, g => g.Sum(p => p.Int));
                // Matches only when the distinct ids and every total equal the order exactly; any
                // difference keeps waiting until expiry.
                if (sums.Count != order.Items.Count || order.Items.Any(p => !sums.TryGetValue(p.Key, out var amount) || amount != p.Value)) continue;
                SupplierOrders.Remove(order);
                // One purchase notification per distinct item id, whatever the quantity.
                foreach (var id in order.Items.Keys) SonProgression.NotifyPurchase(id);
            }
            catch (Exception e) { SupplierOrders.Remove(order); Report("supplier order completion", e); }
        }
        // Every Update call also drives these other per-frame observers.
        SonTutorialChemistryOutput.Update();
        PseudoQualityVisuals.Update();
        SonTutorialInputs.ObserveActive(Singleton<MixingStationInterface>.Instance);
    }

    /// <summary>
    /// Stage a confirmed local supplier request while its exact deaddrop list is
    /// present. Counts are derived from that native collection and compared until
    /// the order expires, so cancellation, other suppliers, and rollback leave
    /// every selected item uncounted.
    /// </summary>
    internal static void AwaitSupplierOrder(SupplierOrder order)
    {
        // A new order replaces any staged order from the same supplier.
        SupplierOrders.RemoveAll(p => p.Supplier == order.Supplier);
        SupplierOrders.Add(order);
        Update();
    }

    internal sealed record OvenEvidence(LabOven Oven, Product Product, int Before, float Expires);
    internal sealed record TaskEvidence(string? InputId, OvenEvidence? Oven);
    internal sealed record SupplierOrder(Supplier Supplier, Dictionary<string, int> Items, float Expires);

    internal static void Shatter(FinalizeLabOven task)
    {
        // Stores a capture only for the local task and only when its oven operation is complete.
        if (IsLocalTask(task)) { var oven = Capture(task).Oven; if (oven != null) Shattering[task.Pointer] = oven; }
    }

    internal static void ShatterFailed(FinalizeLabOven task) => Shattering.Remove(task.Pointer);

    internal static void Clear()
    {
        Harvest = null;
        Ovens.Clear();
        Shattering.Clear();
        SupplierOrders.Clear();
        SonTutorialChemistryOutput.Clear();
        Reported.Clear();
        CanonicalIds.Clear();
        _canonicalStrainCount = -1;
    }
}
