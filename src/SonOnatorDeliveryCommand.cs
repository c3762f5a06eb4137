/*
 * Handles the "give onators <property>" console command, which a Harmony prefix on the native
 * give-item command intercepts by its first word; other first words go to
 * SonConsoleItems.PrepareGive. Execute checks the developer-console setting and the unlock,
 * resolves the property from the typed words, and asks SonShipping to check out the free order.
 * Catalog and Cart build zero-priced item data from the service catalog plus registry definitions,
 * one cart line per item id.
 */
namespace BrateVo;

using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Core.Items.Framework;

internal static class SonOnatorDeliveryCommand
{
    /// <summary>
    /// Cart orders one of each of these ids and ten of every other item.
    /// </summary>
    internal static readonly string[] Stations =
    [
        "strainonator.regeneonator",
        "strainonator.cokeonator",
        "strainonator.methmixer",
        "strainonator.filter",
        "strainonator.sporechamber",
        "laboven",
        "packagingstation"
    ];

    internal static string ResolveProperty(
        string query,
        System.Collections.Generic.IEnumerable<SonPropertyChoice> properties)
    {
        // Surrounding quotes are stripped so a quoted multi-word name typed at the console still
        // matches.
        query = query.Trim().Trim('"', '\'');
        var all = properties.ToArray();
        // Only letters and digits are compared, lower-cased, against both id and display name, so
        // "Old Barn" and "oldbarn" give the same key; a property matching on both still counts
        // once.
        var matches = all.Where(p => NameKey(p.Id) == NameKey(query) || NameKey(p.Name) == NameKey(query)).ToArray();
        // The length check stops an empty query from matching a property whose key is empty; no
        // match or several matches also fail, listing every property name.
        if (query.Length == 0 || matches.Length != 1)
            throw new System.InvalidOperationException(ModText.T("Usage: give onators <owned property>. Available: ") +
                string.Join(", ", all.Select(p => p.Name)));
        return matches[0].Id;
    }

    internal static SonCartLine[] Cart(System.Collections.Generic.IReadOnlyList<SonCatalogItem> catalog)
    {
        var stations = new System.Collections.Generic.HashSet<string>(Stations, System.StringComparer.Ordinal);
        return
        [
            .. catalog.GroupBy(i => i.ItemId, System.StringComparer.Ordinal)
                      .Select(g => new SonCartLine(
                          g.First().ItemId, stations.Contains(g.First().ItemId) ? 1 : 10,
                          g.First().UnitPriceCents))
        ];
    }

    internal static SonCatalogItem[] Catalog()
    {
        // Indexed by id with the first entry winning, so items the service already knows reuse
        // their data.
        var current = SonService.CatalogAll()
            .GroupBy(i => i.ItemId, System.StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.Ordinal);
        string[] ids =
        [
            .. Stations,
            "strainonator.maryjane",
            "strainonator.snowcap",
            "strainonator.emptyseedvial",
            "strainonator.glucos",
            "strainonator.refiningagent",
            "strainonator.emptybeaker",
            "banana",
            "sporesyringe",
            .. GeneticsItems.Basics.Select(b => b.Kind == StrainKind.Meth ? b.InputId : b.BaseId)
        ];
        // Removes overlap between the fixed ids and the base materials while keeping first-seen
        // order.
        var uniqueIds = ids.Distinct(System.StringComparer.Ordinal).ToArray();
        // Each of the three kinds needs at least one loaded basic, otherwise no catalog is built.
        if (!GeneticsItems.Basics.Any(b => b.Kind == StrainKind.Meth) ||
            !GeneticsItems.Basics.Any(b => b.Kind == StrainKind.Weed) ||
            !GeneticsItems.Basics.Any(b => b.Kind == StrainKind.Coca))
            throw new System.InvalidOperationException(ModText.T("The supplier base materials have not loaded. Try again after the scene finishes loading."));
        var catalog = uniqueIds.Select(id =>
        {
            // Known items get a station display name and a zero price, making the delivery free.
            if (current.TryGetValue(id, out var known))
                return known with
                { Name = StationNames.ForItem(id, known.Name), UnitPriceCents = 0L };
            var definition = GeneticsItems.Get(id);
            // An item unknown to the service must be a storable definition; one failure rejects
            // the whole catalog.
            if (definition.TryCast<StorableItemDefinition>() == null)
                throw new System.InvalidOperationException(
                    ModText.T("This delivery item is not storable: ") + StationNames.ForItem(id, definition.Name));
            return new SonCatalogItem(
                id, StationNames.ForItem(id, definition.Name), definition.Description, StrainKind.Meth,
                0L, definition.Icon, false, false, 1);
        });
        // Select is lazy, so the storable check and its exception run here.
        return [.. catalog];
    }

    internal static void Execute(System.Collections.Generic.IReadOnlyList<string> args)
    {
        try
        {
            // Every failure, this one included, is caught below and shown on the console instead
            // of propagating.
            if (!ModConfig.Settings.EnableDeveloperConsole)
                throw new System.InvalidOperationException(
                    ModText.T("EnableDeveloperConsole is false. Enable it in Strain-o-nator.cfg and restart."));
            SonService.RequireUnlocked();
            // Arguments are rejoined with single spaces so multi-word property names resolve.
            var propertyId = ResolveProperty(string.Join(" ", args), SonService.Properties());
            SonShipping.CheckoutOnators(propertyId);
            Il2CppScheduleOne.Console.Log(
                (Il2CppSystem.String)(ModText.T("Free Onator supplies requested for ") +
                SonShipping.PropertyName(propertyId) + ModText.T(". The van is ready at the loading dock.")));
        }
        catch (System.Exception error)
        {
            Il2CppScheduleOne.Console.LogCommandError(error.Message);
        }
    }

    private static string NameKey(string value) =>
        new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

}

[HarmonyLib.HarmonyPatch(
    typeof(Il2CppScheduleOne.Console.AddItemToInventoryCommand),
    nameof(Il2CppScheduleOne.Console.AddItemToInventoryCommand.Execute))]
internal static class SonOnatorGivePatch
{
    /// <summary>
    /// Runs before other prefixes so the "onators" word is claimed first.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static bool Prefix(Il2CppSystem.Collections.Generic.List<string> __0)
    {
        // Null or empty argument lists go to the native command unchanged.
        if (__0 == null || __0.Count == 0) return true;
        if (!string.Equals(__0[0], "onators", System.StringComparison.OrdinalIgnoreCase))
            return SonConsoleItems.PrepareGive(__0);

        var args = new System.Collections.Generic.List<string>();
        // Skips "onators" so only the property words remain.
        for (var i = 1; i < __0.Count; i++) args.Add(__0[i]);
        SonOnatorDeliveryCommand.Execute(args);
        // Returning false stops the native give command for this input.
        return false;
    }
}
