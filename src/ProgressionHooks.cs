/*
 * Harmony patches on game tasks, inventory insertion, oven shattering, supplier dead drops and
 * shop checkout capture evidence in a prefix and pass it through __state to a postfix, which
 * reports progress to SonProgressionHooks or SonProgression. The two harvest patches share the
 * static SonProgressionHooks.Harvest scope. The task Update prefix publishes it. Insertions made
 * during that call add a product only when stock grows. The postfix commits those products only if
 * the task's harvest count rose, and the finalizer clears the scope. SonSettings validates the
 * economic and timing ranges. SonUnlockRules moves an immutable SonUnlockProgress through
 * qualification, invitation, phone handoff and registration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Shop;
using UnityEngine;
using UnityEngine.Events;
using HarmonyLib;

namespace BrateVo;

// Route events keep the native task alive until its confirmed yield is inserted. When that yield hits
// a full inventory, native inserts nothing, so identity plus unchanged stock aborts the report.
[HarmonyPatch]
internal static class SonProgressionHarvestAction
{
    /// <summary>
    /// Harmony collects every yielded method as a target, so both harvest task types' Update get
    /// the same prefix, postfix and finalizer.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(
            typeof(HarvestPlant),
            nameof(Task.Update));
        yield return AccessTools.Method(
            typeof(HarvestMushroomBedTask),
            nameof(Task.Update));
    }

    /// <summary>
    /// Only a local task gets a scope, holding the task and its harvest count taken before Update
    /// runs; other tasks produce null.
    /// </summary>
    private static void Prefix(Task __instance, out SonProgressionHooks.HarvestScope? __state)
    {
        __state = SonProgressionHooks.Try(() => SonProgressionHooks.IsLocalTask(__instance)
            ? new SonProgressionHooks.HarvestScope
            {
                Task = __instance,
                Count = SonProgressionHooks.HarvestCount(__instance)
            }
            : null);
        // Publishing the scope, null included, lets SonProgressionHarvestInsertion, which runs
        // inside this Update call, see whether insertions belong to a local harvest.
        SonProgressionHooks.Harvest = __state;
    }

    private static void Postfix(SonProgressionHooks.HarvestScope? __state) =>
        SonProgressionHooks.Safe(() =>
        {
            // Products are committed only when the harvest count went up during Update. A count of
            // 3 before and 4 after commits every recorded product, while an unchanged count
            // commits none even if some were recorded.
            if (__state is not null &&
                SonProgressionHooks.HarvestCount(__state.Task) > __state.Count)
            {
                foreach (SonProgressionHooks.Product product in __state.Products)
                    SonProgressionHooks.Committed(product);
            }
        });

    /// <summary>
    /// A Harmony finalizer runs after the original whether or not it throws, so the shared scope
    /// does not outlive this Update call and later insertions are not credited to a harvest.
    /// </summary>
    private static void Finalizer() => SonProgressionHooks.Harvest = null;
}

[HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.AddItemToInventory))]
internal static class SonProgressionHarvestInsertion
{
    /// <summary>
    /// Pairs the product being inserted with the stock of its id just before the insertion.
    /// </summary>
    internal sealed record Insertion(
        SonProgressionHooks.Product Product,
        uint Before);

    /// <summary>
    /// Stock is read only while a harvest scope is active and the item describes as a product;
    /// otherwise the state is null and the postfix does nothing.
    /// </summary>
    private static void Prefix(
        PlayerInventory __instance,
        ItemInstance item,
        out Insertion? __state) =>
        __state = SonProgressionHooks.Try(() =>
            SonProgressionHooks.Harvest is not null &&
            SonProgressionHooks.Describe(item) is { } product
                ? new Insertion(product, __instance.GetAmountOfItem(product.Id))
                : null);

    private static void Postfix(PlayerInventory __instance, Insertion? __state) =>
        SonProgressionHooks.Safe(() =>
        {
            // The product joins the scope only if its stock grew. With 10 before and 10 after, as
            // when a full inventory accepts nothing, it is left out. The null-conditional covers a
            // scope that is no longer set.
            if (__state is not null &&
                __instance.GetAmountOfItem(__state.Product.Id) > __state.Before)
                SonProgressionHooks.Harvest?.Products.Add(__state.Product);
        });
}

[HarmonyPatch(typeof(FinalizeLabOven), nameof(FinalizeLabOven.Shatter))]
internal static class SonProgressionOvenShatter
{
    /// <summary>
    /// The shatter is reported before the native Shatter runs, so the finalizer below is what
    /// signals when that call then fails.
    /// </summary>
    private static void Prefix(FinalizeLabOven __instance) =>
        SonProgressionHooks.Safe(() => SonProgressionHooks.Shatter(__instance));

    private static void Finalizer(
        FinalizeLabOven __instance,
        Exception? __exception)
    {
        // Harmony passes a null __exception when Shatter completed, so ShatterFailed is reached
        // only after a thrown exception.
        if (__exception is not null)
            SonProgressionHooks.ShatterFailed(__instance);
    }
}

[HarmonyPatch]
internal static class SonProgressionTaskSuccess
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // DeclaredMethod is used for each type, so every override of Success is patched in its own
        // right, alongside the base Task.Success.
        foreach (Type type in new[]
        {
            typeof(Task),
            typeof(SowSeedTask),
            typeof(InocculateGrainBagTask),
            typeof(ApplyShroomSpawnTask),
            typeof(StartLabOvenTask),
            typeof(LabOvenSolidTask)
        })
        {
            yield return AccessTools.DeclaredMethod(type, nameof(Task.Success));
        }
    }

    /// <summary>
    /// Evidence is captured before Success runs, and only for local tasks, so the postfix sees the
    /// state from before the task's own completion logic.
    /// </summary>
    private static void Prefix(Task __instance, out SonProgressionHooks.TaskEvidence? __state) =>
        __state = SonProgressionHooks.Try(() =>
            SonProgressionHooks.IsLocalTask(__instance)
                ? SonProgressionHooks.Capture(__instance)
                : null);

    private static void Postfix(Task __instance, SonProgressionHooks.TaskEvidence? __state) =>
        SonProgressionHooks.Safe(() =>
        {
            if (__state is not null) SonProgressionHooks.Success(__instance, __state);
        });
}

[HarmonyPatch(typeof(Supplier), nameof(Supplier.DeaddropConfirmed))]
internal static class SonTutorialSupplierPurchase
{
    private static void Prefix(
        Supplier __instance,
        Il2CppSystem.Collections.Generic.List<PhoneShopInterface.CartEntry> cart,
        out SonProgressionHooks.SupplierOrder? __state) =>
        __state = SonProgressionHooks.Try(() =>
        {
            // While a dead drop is already preparing, or without a cart, no order is built and the
            // postfix does nothing.
            if (__instance._deadDropPreparing || cart is null) return null;
            // Quantities are summed per item id, and entries with a non-positive quantity or no
            // listing item are dropped. Two entries of one id with 2 and 3 become a single entry
            // of 5.
            Dictionary<string, int> items = cart.ToArray()
                .Where(entry =>
                    entry.Quantity > 0 && entry.Listing?.Item != null)
                .GroupBy(entry =>
                    ((BaseItemDefinition)entry.Listing!.Item).ID)
                .ToDictionary(group => group.Key, group => group.Sum(entry => entry.Quantity));
            // An empty cart yields no order; otherwise the order carries Time.time plus 15
            // seconds, measured at the prefix.
            return items.Count == 0
                ? null
                : new SonProgressionHooks.SupplierOrder(
                    __instance,
                    items,
                    Time.time + 15f);
        });

    private static void Postfix(SonProgressionHooks.SupplierOrder? __state) =>
        SonProgressionHooks.Safe(() =>
        {
            // The order is handed on only after DeaddropConfirmed has returned.
            if (__state is not null) SonProgressionHooks.AwaitSupplierOrder(__state);
        });
}

[HarmonyPatch(typeof(Cart), nameof(Cart.Buy))]
internal static class SonTutorialShopPurchase
{
    /// <summary>
    /// Holds the shop's order-completed event, the listener attached to it, whether that event
    /// fired during Buy, and the item ids in the cart.
    /// </summary>
    internal sealed class Receipt
    {
        internal UnityEvent? Event;
        internal UnityAction? Listener;
        internal bool Committed;
        internal string[] Ids = Array.Empty<string>();
    }

    private static void Prefix(Cart __instance, out Receipt? __state) =>
        __state = SonProgressionHooks.Try(() =>
        {
            // When checkout is not possible or the shop has no completion event, no listener is
            // attached and nothing is reported.
            if (!__instance.CanCheckout(out _) ||
                __instance.Shop?.onOrderCompleted is null)
                return null;
            List<string> ids = [];
            foreach (var entry in __instance.cartDictionary)
            {
                // Only entries with an item and a positive count contribute an id.
                if (entry.Key?.Item != null && entry.Value > 0)
                    ids.Add(((BaseItemDefinition)entry.Key.Item).ID);
            }
            var receipt = new Receipt
            {
                Ids = ids.ToArray(),
                Event = __instance.Shop.onOrderCompleted
            };
            // The managed lambda is converted into a native UnityAction. A null conversion throws,
            // so the whole prefix goes through Try instead of returning a receipt without a
            // listener.
            receipt.Listener =
                DelegateSupport.ConvertDelegate<UnityAction>(
                    new Action(() => receipt.Committed = true)) ??
                throw new InvalidOperationException(
                    "Could not create the native order completion listener.");
            // If AddListener fails, the listener is removed before rethrowing so that it cannot
            // stay attached to the shop event.
            try
            {
                receipt.Event.AddListener(receipt.Listener);
                return receipt;
            }
            catch
            {
                receipt.Event.RemoveListener(receipt.Listener);
                throw;
            }
        });

    private static void Postfix(Receipt? __state) =>
        SonProgressionHooks.Safe(() =>
        {
            // Purchases are reported only if the completion event fired while Buy ran; the
            // comparison with true also covers a null receipt.
            if (__state?.Committed != true) return;
            foreach (string id in __state.Ids)
                SonProgression.NotifyPurchase(id);
        });

    /// <summary>
    /// The listener is detached even when Buy throws, so a stale receipt never picks up later
    /// orders. A cleanup error is reported instead of thrown.
    /// </summary>
    private static void Finalizer(Receipt? __state)
    {
        if (__state is null) return;
        try
        {
            __state.Event!.RemoveListener(__state.Listener!);
        }
        catch (Exception exception)
        {
            SonProgressionHooks.Report("shop receipt cleanup", exception);
        }
    }
}

/// <summary>Validates SON economics for both runtime use and durable-state assembly.</summary>
public sealed class SonSettings
{
    public int MinimumRank { get; set; } = 4;
    public int MinimumRankTier { get; set; } = 1;
    /// <summary>
    /// Stored as the integer value of EQuality, and Validate only accepts 0..4.
    /// </summary>
    public int RequiredProducedQuality { get; set; } = (int)EQuality.Heavenly;
    public bool RequirePersonalProduction { get; set; } = true;
    public int RequiredEmployees { get; set; } = 2;
    public int InvitationDelayGameMinutes { get; set; } = 60;
    public decimal RegistrationFee { get; set; } = 1_200m;
    public decimal ReGeneONatorPrice { get; set; } = 2_312.5m;
    public decimal MethMixerPrice { get; set; } = 2_312.5m;
    public decimal GlucosPrice { get; set; } = 500m;
    public decimal MaryJanePrice { get; set; } = 500m;
    public decimal EmptySeedVialPrice { get; set; } = 100m;
    public decimal BlendOSporePrice { get; set; } = 2_312.5m;
    public decimal CelluratorPrice { get; set; } = 200m;
    public decimal EmptyBeakerPrice { get; set; } = 10m;
    public decimal BasePseudoPrice { get; set; } = 110m;
    public decimal CustomSeedOrSyringePrice { get; set; } = 50m;
    public decimal PerIngredientPrice { get; set; } = 8m;
    public double ReGeneProcessingSeconds { get; set; } = 150.0;
    public double MethMixerProcessingSeconds { get; set; } = 24.0;
    public int DeliveryHour { get; set; } = 22;
    public int DepartureHour { get; set; } = 4;
    public int DepartureWarningMinutes { get; set; } = 120;
    public int DeliveryDelayGameMinutes { get; set; } = 60;
    public double DeliveryDelaySeconds { get; set; } = 120.0;
    public bool AnimateDeliveryVans { get; set; } = true;
    public float VanTravelTimeoutSeconds { get; set; } = 120f;
    public float BlockedRouteRetrySeconds { get; set; } = 30f;
    public bool ShippingNotificationPopups { get; set; } = true;

    /// <summary>
    /// Throws InvalidDataException at the first failed rule. SonUnlockRules calls this on every
    /// Observe and InvitationDue.
    /// </summary>
    public void Validate()
    {
        if (MinimumRank is < 0 or > 10 || MinimumRankTier is < 1 or > 5)
            throw new InvalidDataException(ModText.T("SON rank must be 0..10, with a tier of 1..5."));
        if (RequiredProducedQuality is < 0 or > 4 || RequiredEmployees is < 0 or > 1000)
            throw new InvalidDataException(ModText.T("SON quality must be 0..4 and employee count 0..1000."));
        if (InvitationDelayGameMinutes is < 0 or > 43_200)
            throw new InvalidDataException(ModText.T("SON invitation delay must be 0..43200 game minutes."));
        foreach (decimal value in new[]
        {
            RegistrationFee, ReGeneONatorPrice, MethMixerPrice, GlucosPrice, MaryJanePrice,
            EmptySeedVialPrice, BlendOSporePrice, CelluratorPrice, EmptyBeakerPrice, BasePseudoPrice,
            CustomSeedOrSyringePrice, PerIngredientPrice
        })
        {
            // Each price must lie in 0..1,000,000 in whole cents. 2312.5 passes, while 2312.505
            // fails because rounding to two places changes it.
            if (value is < 0m or > 1_000_000m || decimal.Round(value, 2) != value)
                throw new InvalidDataException(ModText.T("SON prices must be 0..1000000 with no fractional cents."));
        }
        // Bounds the worst-case price of one item as the larger base price plus 16 ingredient
        // steps. With the defaults that is 110 + 16 × 8 = 238.
        if (Math.Max(BasePseudoPrice, CustomSeedOrSyringePrice) +
            16m * PerIngredientPrice > 1_000_000m)
            throw new InvalidDataException(ModText.T("A base price plus 16 ingredient steps must not exceed $1000000 per item."));
        if (!double.IsFinite(ReGeneProcessingSeconds) ||
            ReGeneProcessingSeconds is < 1.0 or > 86_400.0 ||
            !double.IsFinite(MethMixerProcessingSeconds) ||
            MethMixerProcessingSeconds is < 1.0 or > 86_400.0)
            throw new InvalidDataException(ModText.T("SON processing time must be finite and 1..86400 seconds."));
        if (DeliveryHour is < 0 or > 23 || DepartureHour is < 0 or > 23 || DeliveryHour == DepartureHour)
            throw new InvalidDataException(ModText.T("SON delivery/departure must be different hours in 0..23."));
        // The visit window in minutes wraps past midnight. Delivery at 22 and departure at 4 give
        // (4 − 22 + 24) % 24 = 6 hours, or 360 minutes.
        int window = ((DepartureHour - DeliveryHour + 24) % 24) * 60;
        // The warning must be strictly shorter than the window, so the default of 120 passes
        // against 360, while 360 itself would fail.
        if (DepartureWarningMinutes is < 0 || DepartureWarningMinutes >= window)
            throw new InvalidDataException(ModText.T("SON warning must precede departure within the visit window."));
        if (DeliveryDelayGameMinutes is < 0 or > 1_440)
            throw new InvalidDataException(ModText.T("SON delivery delay must be 0..1440 game minutes."));
        if (!double.IsFinite(DeliveryDelaySeconds) || DeliveryDelaySeconds is < 0 or > 3_600)
            throw new InvalidDataException(ModText.T("SON delivery delay must be 0..3600 real seconds."));
        if (!float.IsFinite(VanTravelTimeoutSeconds) ||
            VanTravelTimeoutSeconds is < 10f or > 600f ||
            !float.IsFinite(BlockedRouteRetrySeconds) ||
            BlockedRouteRetrySeconds is < 5f or > 600f)
            throw new InvalidDataException(ModText.T("SON van timeout must be 10..600 seconds and route retry delay 5..600 seconds."));
    }
}

/// <summary>Immutable SON unlock progress.</summary>
public sealed record SonUnlockProgress(
    int HighestVerifiedProducedQuality = -1,
    long? QualifiedAtMinute = null,
    bool Invited = false,
    bool PhoneInstalled = false,
    bool Registered = false);

/// <summary>Pure unlock state transitions.</summary>
public static class SonUnlockRules
{
    /// <summary>
    /// Quality counts only for personal production and only ever raises the maximum. With a highest
    /// of 2, recording 4 gives 4, while recording 1 leaves 2.
    /// </summary>
    public static SonUnlockProgress RecordProduction(
        SonUnlockProgress progress,
        int quality,
        bool personallyProduced)
    {
        Validate(progress);
        if (quality is < 0 or > 4)
            throw new ArgumentOutOfRangeException(nameof(quality));
        return !personallyProduced
            ? progress
            : progress with
            {
                HighestVerifiedProducedQuality = Math.Max(
                    progress.HighestVerifiedProducedQuality,
                    quality)
            };
    }

    /// <summary>
    /// Qualification is stamped at the first observed minute when every requirement holds.
    /// </summary>
    public static SonUnlockProgress Observe(
        SonUnlockProgress progress,
        SonSettings settings,
        long gameMinute,
        int rank,
        int rankTier,
        int employees)
    {
        settings.Validate(); Validate(progress);
        if (gameMinute < 0 || rank is < 0 or > 10 || rankTier is < 1 or > 5 || employees < 0)
            throw new ArgumentOutOfRangeException(nameof(gameMinute));
        // Once qualified or invited, progress comes back unchanged, so QualifiedAtMinute is never
        // moved later.
        if (progress.Invited || progress.QualifiedAtMinute is not null) return progress;
        // Rank is compared before tier. With the defaults of 4 and 1, rank 5 passes at any tier,
        // rank 4 needs tier 1 or higher, and rank 3 fails.
        bool meetsRank = rank > settings.MinimumRank ||
            (rank == settings.MinimumRank && rankTier >= settings.MinimumRankTier);
        // The starting quality of −1 is below every allowed requirement, so production must be
        // recorded first whenever personal production is required.
        if (!meetsRank ||
            employees < settings.RequiredEmployees ||
            (settings.RequirePersonalProduction &&
             progress.HighestVerifiedProducedQuality < settings.RequiredProducedQuality))
            return progress;
        return progress with { QualifiedAtMinute = gameMinute };
    }

    public static bool InvitationDue(SonUnlockProgress progress, SonSettings settings, long gameMinute)
    {
        settings.Validate(); Validate(progress);
        // Invitation is due once the delay has passed since qualification. Qualified at 600 with a
        // delay of 60, it is due from minute 660, and minutes before 600 are never due.
        return progress.QualifiedAtMinute is { } qualified &&
            !progress.Invited &&
            gameMinute >= qualified &&
            gameMinute - qualified >= settings.InvitationDelayGameMinutes;
    }

    /// <summary>
    /// Progress that is not due comes back unchanged, so repeated calls do not throw.
    /// </summary>
    public static SonUnlockProgress MarkInvited(
        SonUnlockProgress progress,
        SonSettings settings,
        long gameMinute) =>
        !InvitationDue(progress, settings, gameMinute)
            ? progress
            : progress with { Invited = true };

    /// <summary>
    /// Handoff requires an invitation, keeping the order invite, phone, register.
    /// </summary>
    public static SonUnlockProgress CompletePhoneHandoff(SonUnlockProgress progress)
    {
        Validate(progress);
        if (!progress.Invited)
            throw new InvalidOperationException(ModText.T("Manny has not invited the player."));
        return progress with { PhoneInstalled = true };
    }

    /// <summary>
    /// Registration requires the phone handoff to have completed first.
    /// </summary>
    public static SonUnlockProgress Register(SonUnlockProgress progress)
    {
        Validate(progress);
        if (!progress.PhoneInstalled)
            throw new InvalidOperationException(ModText.T("The phone handoff has not completed."));
        return progress with { Registered = true };
    }

    public static void Validate(SonUnlockProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        // Enforces the chain's invariants: quality from −1 to 4, a non-negative qualification
        // minute, invitation only after qualification, and each later flag only when the one
        // before it is set.
        if (progress.HighestVerifiedProducedQuality is < -1 or > 4 ||
            progress.QualifiedAtMinute is < 0 ||
            (progress.Invited && progress.QualifiedAtMinute is null) ||
            (progress.PhoneInstalled && !progress.Invited) ||
            (progress.Registered && !progress.PhoneInstalled))
            throw new InvalidDataException(ModText.T("Invalid SON unlock progression."));
    }
}
