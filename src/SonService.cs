/*
 * Connects the SON phone screens to the mod's save data and settings. The Ready, PhoneInstalled
 * and Unlocked gates build on one another from StrainPersistence's state and the bypass setting.
 * The listing methods (properties, catalog, prototypes) return empty arrays when their gate is
 * closed. The action methods (Register, PlaceOrder, RequestPickups, RegisterStrain) check a gate,
 * hand the work to the rules and shipping classes, set Status and then raise Changed. Clear drops
 * Status and every Changed subscriber, so screens have to subscribe again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Product;
using S1API.GameTime;
using UnityEngine;
using PropertyManager = Il2CppScheduleOne.Property.PropertyManager;

namespace BrateVo;

internal static class SonService
{
    /// <summary>
    /// A failed strain load keeps Ready false, which also closes PhoneInstalled and Unlocked and
    /// empties every listing.
    /// </summary>
    internal static bool Ready => StrainPersistence.Ready && !StrainPersistence.Failed;
    internal static bool PhoneInstalled => Ready && (ModConfig.Settings.BypassSONRequirements || Save.Unlock.PhoneInstalled);
    /// <summary>
    /// The bypass setting skips both the phone-installed and the registered check; without it,
    /// Unlocked needs both.
    /// </summary>
    internal static bool Unlocked => PhoneInstalled && (ModConfig.Settings.BypassSONRequirements || Save.Unlock.Registered);
    internal static string Status { get; private set; } = "";
    internal static SonSettings Settings => ModConfig.Settings.Son;
    internal static SonSave Save => StrainPersistence.Data.Son;
    internal static event Action? Changed;
    /// <summary>
    /// Falls back to an empty string when there is no LoadManager or no active save.
    /// </summary>
    internal static string SaveName =>
        Singleton<LoadManager>.InstanceExists
            ? Singleton<LoadManager>.Instance.ActiveSaveInfo?.OrganisationName ?? ""
            : "";
    /// <summary>
    /// CurrentTime is read as HHMM, so day 2 at 1435 gives 2*1440 + 14*60 + 35 = 3755 minutes;
    /// negative results are clamped to zero.
    /// </summary>
    internal static long GameMinute =>
        Math.Max(0L, TimeManager.ElapsedDays * 1440L + TimeManager.CurrentTime / 100 * 60 + TimeManager.CurrentTime % 100);
    /// <summary>
    /// The quantity is the total ordered across all cargo lines; when originalArrival is given, it
    /// replaces the visit's arrival minute.
    /// </summary>
    internal static string OrderNumber(SonDelivery order, long? originalArrival = null) =>
        OrderNumber(order.PropertyId,
            order.Cargo.Sum(l => l.Ordered),
            originalArrival ?? order.Visit.ArrivalMinute);
    /// <summary>
    /// Each sample adds the required count for its strain's kind; Single throws if a sample's
    /// recipe key matches no strain or more than one.
    /// </summary>
    internal static string OrderNumber(SonPickup pickup, long? originalArrival = null) =>
        OrderNumber(pickup.PropertyId,
            pickup.Samples.Sum(sample => SonSampleRules.Required(
                StrainPersistence.Data.Strains.Single(s => s.Key == sample.RecipeKey).Kind)),
            originalArrival ?? pickup.Visit.ArrivalMinute);
    /// <summary>
    /// Throws when the property or the map is unavailable; the region comes from the property's
    /// spawn point, or from its transform when it has none.
    /// </summary>
    private static string OrderNumber(string propertyId, int quantity, long arrival)
    {
        var property = Singleton<PropertyManager>.Instance?.GetProperty(propertyId) ??
            throw new InvalidOperationException(ModText.T("Shipping property metadata is unavailable."));
        var region = (Singleton<Map>.Instance ??
            throw new InvalidOperationException(ModText.T("Shipping area metadata is unavailable."))).GetRegionFromPosition(
                property.SpawnPoint != null ? property.SpawnPoint.position : ((Component)property).transform.position);
        // Maps CurrentDay into 1..7 with a shift: day 0 gives 2 and day 6 gives 1. ShippingWeekday
        // then combines it with the current minute and the arrival minute.
        var weekday = ((int)TimeManager.CurrentDay + 1) % 7 + 1;
        return SonOrderNumberRules.Create(region.ToString(), property.PropertyName,
            quantity, SonOrderNumberRules.ShippingWeekday(GameMinute, weekday, arrival));
    }
    /// <summary>
    /// Inventory readiness is checked before the unlock, so its failure takes precedence.
    /// </summary>
    internal static void RequireUnlocked()
    {
        InventoryExchange.RequireReady();
        if (!Unlocked) throw new InvalidOperationException(ModText.T("Complete Manny's introduction and register in SON first."));
    }
    /// <summary>
    /// Each handler runs separately, so an exception in one is logged and the remaining handlers
    /// still run.
    /// </summary>
    internal static void NotifyChanged()
    {
        if (Changed == null) return;
        foreach (Action handler in Changed.GetInvocationList())
        {
            try { handler(); }
            catch (Exception e) { BrateVoMod.Log.Warning("SON display refresh failed: " + e.Message); }
        }
    }
    internal static void Loaded()
    {
        Status = "";
        Save.MigrationComplete = true;
        NotifyChanged();
    }
    /// <summary>
    /// Removes all Changed subscribers as well as the pseudo stations.
    /// </summary>
    internal static void Clear() { Status = ""; Changed = null; PseudoVisuals.ClearStations(); }

    /// <summary>
    /// Only inventory readiness is checked here; SonUnlockRules.Register returns the new unlock
    /// state, which replaces Save.Unlock.
    /// </summary>
    internal static void Register()
    {
        InventoryExchange.RequireReady();
        Save.Unlock = SonUnlockRules.Register(Save.Unlock);
        Status = ModText.T("SON registration complete.");
        SonProgression.NotifyStep("son_registered");
        NotifyChanged();
    }

    /// <summary>
    /// Owned properties sorted by name, ignoring case; empty when not Ready.
    /// </summary>
    internal static SonPropertyChoice[] Properties() => Ready
        ? S1API.Property.PropertyManager.GetOwnedProperties().Select(p => new SonPropertyChoice(p.PropertyCode, p.PropertyName))
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToArray()
        : Array.Empty<SonPropertyChoice>();

    /// <summary>
    /// Narrows the owned properties to those where SonVanParking finds a vehicle slot.
    /// </summary>
    internal static SonPropertyChoice[] DeliveryProperties()
    {
        if (!Ready || !Singleton<PropertyManager>.InstanceExists) return Array.Empty<SonPropertyChoice>();
        var manager = Singleton<PropertyManager>.Instance;
        return Properties()
            .Where(p => SonVanParking.HasVehicleSlot(manager.GetProperty(p.Id)))
            .ToArray();
    }

    internal static SonCatalogItem[] Catalog(StrainKind kind) =>
        CatalogAll().Where(i => i.Category == kind).ToArray();

    internal static SonCatalogItem[] Supplies(StrainKind kind) =>
        Catalog(kind).Where(i => !i.RegisteredStrain).ToArray();
    /// <summary>
    /// The empty seed vial is added under Weed, Coca and Meth, so grouping by ItemId keeps only the
    /// first entry (the Weed one); sorting by name and then id keeps the order stable.
    /// </summary>
    internal static SonCatalogItem[] AllProducts() => CatalogAll()
        .GroupBy(i => i.ItemId, StringComparer.Ordinal).Select(group => group.First())
        .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
        .ThenBy(i => i.ItemId, StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Sorted by category enum order, then name, then id.
    /// </summary>
    internal static SonCatalogItem[] RegisteredCatalog() => CatalogAll()
        .Where(i => i.RegisteredStrain)
        .OrderBy(i => i.Category).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
        .ThenBy(i => i.ItemId, StringComparer.Ordinal).ToArray();

    internal static SonCatalogItem[] CatalogAll()
    {
        if (!Unlocked) return Array.Empty<SonCatalogItem>();
        var items = new List<SonCatalogItem>();
        void add(string id, StrainKind category, decimal price, bool registeredStrain = false)
        {
            // Ids missing from the registry are skipped, so the catalog can come out shorter than
            // the list below.
            if (!Registry.ItemExists(id)) return;
            var item = GeneticsItems.Get(id);
            // Registered strains keep their flat price; supplies go through the configured
            // purchase-price adjustment. Both are stored in cents.
            decimal value = registeredStrain ? price : ModConfig.Settings.PurchasePrice(price);
            items.Add(new SonCatalogItem(id, StationNames.ForItem(id, item.Name), item.Description,
                category, SonShippingRules.Cents(value), item.Icon, registeredStrain,
                GeneticsItems.IsIngredient(item), registeredStrain && category == StrainKind.Meth ? MethRecipes.PseudoQuantity(id) : 1));
        }
        // Weed and Coca each get their own machine, base strain and empty vial entries.
        foreach (var kind in new[] { StrainKind.Weed, StrainKind.Coca })
        {
            add(kind == StrainKind.Coca ? "strainonator.cokeonator" : "strainonator.regeneonator", kind,
                Settings.ReGeneONatorPrice);
            add(kind == StrainKind.Coca ? "strainonator.snowcap" : "strainonator.maryjane", kind,
                Settings.MaryJanePrice);
            add("strainonator.emptyseedvial", kind, Settings.EmptySeedVialPrice);
        }
        add("strainonator.filter", StrainKind.Meth, ModConfig.Settings.ChemicalRefineryPrice);
        add("strainonator.methmixer", StrainKind.Meth, Settings.MethMixerPrice);
        add("strainonator.glucos", StrainKind.Meth, Settings.GlucosPrice);
        add("strainonator.emptyseedvial", StrainKind.Meth, Settings.EmptySeedVialPrice);
        add("strainonator.refiningagent", StrainKind.Meth, Settings.CelluratorPrice);
        add("strainonator.emptybeaker", StrainKind.Meth, Settings.EmptyBeakerPrice);
        add("strainonator.sporechamber", StrainKind.Spores, Settings.BlendOSporePrice);
        foreach (var item in GeneticsItems.Basics.Where(r => r.Kind == StrainKind.Meth))
            add(item.InputId, item.Kind, Settings.BasePseudoPrice);
        // Only strains whose key is in the Registered set are listed, each under its orderable id.
        foreach (var record in StrainPersistence.Data.Strains.Where(r => StrainPersistence.Data.Registered.Contains(r.Key)))
            add(OrderableId(record), record.Kind, Price(record), true);
        return items.ToArray();
    }
    /// <summary>
    /// Spores use the growable id, Weed and Coca use the seed id, and everything else uses the
    /// input id.
    /// </summary>
    internal static string OrderableId(StrainRecord strain) =>
        strain.Kind == StrainKind.Spores ? SporePrototypeRules.GrowableId(strain) :
        strain.Kind is StrainKind.Weed or StrainKind.Coca ? strain.SeedId : strain.InputId;
    internal static decimal Price(StrainRecord strain) => 45m;

    /// <summary>
    /// Returns null for a null product, a value that is not finite, a value at or below zero or
    /// above 1,000,000, or any exception. Otherwise the value is rounded to two decimals, away from
    /// zero, so 12.345 becomes 12.35 before it is turned into cents.
    /// </summary>
    internal static long? StartingSalePriceCents(ProductDefinition? product)
    {
        if (product == null) return null;
        long value;
        try
        {
            var priced = ProductManager.CalculateProductValue(
                product.BasePrice, EffectRecipes.Normalize(product.Properties));
            if (!float.IsFinite(priced) || priced <= 0f || priced > 1_000_000f) return null;
            value = SonShippingRules.Cents(decimal.Round((decimal)priced, 2, MidpointRounding.AwayFromZero));
        }
        catch
        {
            return null;
        }
        // A value that comes to zero cents is also reported as null.
        return value <= 0 ? null : value;
    }

    internal static SonPrototypeChoice[] Prototypes()
    {
        if (!Unlocked) return Array.Empty<SonPrototypeChoice>();
        // Only prototypes are listed: strains that have ingredients and are not yet registered.
        return StrainPersistence.Data.Strains.Where(s => s.Ingredients.Length > 0 && !StrainPersistence.Data.Registered.Contains(s.Key))
            .Select(s =>
            {
                var product = NativeGeneticsMixing.Product(s);
                string input = s.Kind is StrainKind.Weed or StrainKind.Coca ? ReGeneItems.PrototypeId(s) : s.InputId;
                if (s.Kind == StrainKind.Meth)
                {
                    var flask = MethMixerItems.PrototypeId(s);
                    var slots = InventoryExchange.Inventory.GetAllInventorySlots().ToArray();
                    bool Has(string id) => slots.Any(slot => slot.Quantity > 0 && slot.ItemInstance?.Definition.ID == id);
                    // The flask id is used when the player holds the flask or lacks the raw input;
                    // the raw input id is used only when the player holds it and has no flask.
                    input = Has(flask) || !Has(s.InputId) ? flask : s.InputId;
                }
                return new SonPrototypeChoice(s.Key, input, s.Name, s.Kind, product.Icon,
                    product.Properties.ToArray().Select(e => e.Name).ToArray(), SonShippingRules.Cents(Price(s)),
                    StartingSalePriceCents(product));
            }).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    internal static void PlaceOrder(IReadOnlyList<SonCartLine> lines, string propertyId, SonPaymentMode payment)
    {
        RequireUnlocked();
        // If Checkout throws, Status and the notification are skipped.
        SonShipping.Checkout(lines, propertyId, payment);
        Status = ModText.T("Order received. Son's Shipping will text when it arrives.");
        NotifyChanged();
    }

    internal static void RequestPickups(IReadOnlyList<SonSubmission> submissions, string propertyId)
    {
        RequireUnlocked();
        SonShipping.RequestPickup(submissions, propertyId);
        Status = ModText.T("Pickup requested. Keep each prototype for the shipping van.");
        NotifyChanged();
    }

    /// <summary>
    /// Needs only Ready, not Unlocked. An unknown key throws, and a key that is already registered
    /// returns with no change.
    /// </summary>
    internal static void RegisterStrain(string recipeKey, string name)
    {
        if (!Ready) throw new InvalidOperationException(ModText.T("Strain save is not ready."));
        var strain = StrainPersistence.Data.Strains.SingleOrDefault(s => s.Key == recipeKey && s.Ingredients.Length > 0) ??
                     throw new InvalidOperationException(ModText.T("Unknown prototype strain."));
        if (StrainPersistence.Data.Registered.Contains(recipeKey)) return;
        // The record is copied with a cleaned name and written back at the original's index before
        // its key joins Registered.
        var registered = strain with { Name = StrainRules.CleanName(name) };
        GeneticsItems.Rename(registered);
        if (registered.Kind is StrainKind.Weed or StrainKind.Coca) ReGeneItems.Ensure(registered);
        StrainPersistence.Data.Strains[StrainPersistence.Data.Strains.IndexOf(strain)] = registered;
        StrainPersistence.Data.Registered.Add(recipeKey);
        if (registered.Kind == StrainKind.Meth) MethMixerItems.Ensure(registered);
        // The matching keys are copied to an array first, because removing entries while
        // enumerating the dictionary would throw.
        foreach (var pending in StrainPersistence.Data.SupplierSubmissions
            .Where(p => p.Value == recipeKey).Select(p => p.Key).ToArray())
            StrainPersistence.Data.SupplierSubmissions.Remove(pending);
        // The refreshes run after every data change, so they see the new name and registration.
        GeneticsItems.RefreshDescriptions();
        GeneticsItems.RefreshProducts();
        MethRecipes.RefreshAvailability();
        SporeProcessing.RefreshAll();
        ProductCatalog.Refresh(null);
        SonProgression.NotifyStep("strain_registered", registered.Kind);
        NotifyChanged();
    }
}
