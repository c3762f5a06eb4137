/*
 * Keeps the game's seed and mushroom-spawn option lists in step with the registered custom
 * strains. This covers both the shared ManagementUtilities catalogs and each pot's and mushroom
 * bed's item field. Loaded subscribes to SonService.Changed, which only marks the state dirty and
 * bumps a generation counter, and Update rebuilds the catalogs later, once Ready allows it.
 * RefreshCatalogs builds the wanted item maps and records each item it adds in Owned, so Sync
 * prunes only those items and leaves the game's own entries alone. RefreshSteps walks the stations
 * one per step, and a Harmony prefix refreshes fields just before a field UI handles a click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI.Management;
using HarmonyLib;

namespace BrateVo;

static partial class CustomStrainEmployees
{
    /// <summary>
    /// Native pointers of every item definition this code has put into an option list; Sync removes
    /// only items found here, so game-provided seeds and spawns are never pruned.
    /// </summary>
    static readonly HashSet<IntPtr> Owned = new();
    /// <summary>
    /// Set by Loaded and Changed and cleared by Update after a rebuild, so repeated change
    /// notifications collapse into one catalog pass.
    /// </summary>
    static bool _dirty;
    /// <summary>
    /// Captured by RefreshSteps and rechecked per station, so a strain change or Clear stops a walk
    /// that would apply stale options.
    /// </summary>
    static int _generation;
    /// <summary>
    /// Catalog work waits while the service isn't ready or while a transaction, a save or a runtime
    /// save is in progress.
    /// </summary>
    static bool Ready => SonService.Ready && !SonTransactions.Busy && !SonTransactions.Saving && !ReGeneRuntime.Saving;

    internal static void Loaded()
    {
        // Removing before adding keeps a repeated Loaded call from subscribing Changed twice.
        SonService.Changed -= Changed;
        SonService.Changed += Changed;
        // When not Ready, Refresh returns at once, and the dirty flag lets Update retry later.
        _dirty = true;
        Refresh();
    }

    static void Changed()
    {
        _dirty = true;
        _generation++;
    }

    internal static void Update()
    {
        if (!_dirty || !Ready)
            return;
        // When Ready fails, Update returns early, leaving the dirty flag set so it retries on a
        // later call.
        RefreshCatalogs();
        _dirty = false;
    }

    /// <summary>
    /// Returns empty maps when not Ready, and Sync then strips every owned item from the shared
    /// catalogs.
    /// </summary>
    static (Dictionary<string, SeedDefinition>, Dictionary<string, ShroomSpawnDefinition>) RefreshCatalogs()
    {
        var seeds = new Dictionary<string, SeedDefinition>(StringComparer.Ordinal);
        var spawns = new Dictionary<string, ShroomSpawnDefinition>(StringComparer.Ordinal);
        if (Ready)
            foreach (var strain in StrainPersistence.Data.Strains)
            {
                // Unregistered strains get no entry, so any item of theirs added earlier is
                // removed by Sync.
                if (!StrainPersistence.Data.Registered.Contains(strain.Key))
                    continue;
                // A conventional or synthetic strain qualifies only if it has ingredients and its
                // GeneticsItems seed entry points back to this same strain key; otherwise it falls
                // through to the spores check.
                if (strain.Kind is StrainKind.Conventional or StrainKind.Synthetic &&
                    strain.Ingredients.Length > 0 && GeneticsItems.Seeds.TryGetValue(strain.SeedId, out var seed) &&
                    seed.Key == strain.Key)
                {
                    var item = Registry.GetItem<SeedDefinition>(strain.SeedId);
                    if (item != null)
                    {
                        seeds[strain.SeedId] = item;
                        Owned.Add(item.Pointer);
                        continue;
                    }
                }
                if (strain.Kind == StrainKind.Spores)
                {
                    // Spawn items are found by strain key plus ".spawn", e.g. key "x" looks up
                    // "x.spawn".
                    var item = Registry.GetItem<ShroomSpawnDefinition>(strain.Key + ".spawn");
                    if (item != null)
                    {
                        spawns[item.ID] = item;
                        Owned.Add(item.Pointer);
                    }
                }
            }

        // The shared catalogs are synced only when the ManagementUtilities instance exists; the
        // maps are returned either way for per-field syncs.
        var utilities = ManagementUtilities.Instance;
        if (utilities != null)
        {
            Sync(utilities.Seeds, seeds);
            Sync(utilities.MushroomSpawns, spawns);
        }
        return (seeds, spawns);
    }

    /// <summary>
    /// Only a pot's Seed field or a mushroom bed's Spawn field is touched, identified by comparing
    /// native pointers with the parent configuration's fields.
    /// </summary>
    internal static void RefreshField(ItemField field)
    {
        if (!Ready || field?.ParentConfig == null)
            return;
        var potSeed = field.ParentConfig.TryCast<PotConfiguration>()?.Seed?.Pointer == field.Pointer;
        var bedSpawn = field.ParentConfig.TryCast<MushroomBedConfiguration>()?.Spawn?.Pointer == field.Pointer;
        if (!potSeed && !bedSpawn)
            return;
        // Rebuilding here also refreshes the shared catalogs, so the picker shows current strains
        // even before Update runs.
        var (seeds, spawns) = RefreshCatalogs();
        if (potSeed)
            Sync(field.Options, seeds.ToDictionary(p => p.Key, p => (ItemDefinition)p.Value, StringComparer.Ordinal));
        else
            Sync(field.Options, spawns.ToDictionary(p => p.Key, p => (ItemDefinition)p.Value, StringComparer.Ordinal));
    }

    /// <summary>
    /// Yields null after each station so a caller can spread the work over frames. The save object
    /// and generation are captured up front, and a reload, strain change or Clear ends the walk.
    /// </summary>
    internal static IEnumerable<object> RefreshSteps()
    {
        if (!Ready)
            yield break;
        var save = StrainPersistence.Data;
        var (seeds, spawns) = RefreshCatalogs();
        var generation = _generation;
        var seedOptions = seeds.ToDictionary(p => p.Key, p => (ItemDefinition)p.Value, StringComparer.Ordinal);
        var spawnOptions = spawns.ToDictionary(p => p.Key, p => (ItemDefinition)p.Value, StringComparer.Ordinal);
        foreach (var pot in StationRegistry.Items<Pot>(true))
        {
            if (!Ready || save != StrainPersistence.Data || generation != _generation)
                yield break;
            // The null-conditional chain skips pots without a configuration or seed field.
            Sync(pot.potConfiguration?.Seed?.Options, seedOptions);
            yield return null;
        }
        foreach (var bed in StationRegistry.Items<MushroomBed>(true))
        {
            if (!Ready || save != StrainPersistence.Data || generation != _generation)
                break;
            Sync(bed.Configuration?.TryCast<MushroomBedConfiguration>()?.Spawn?.Options, spawnOptions);
            yield return null;
        }
    }

    internal static void Refresh()
    {
        // Drains every step synchronously.
        foreach (var _ in RefreshSteps())
        {
        }
    }

    /// <summary>
    /// Unsubscribes and bumps the generation so a running RefreshSteps stops. Empty wanted maps
    /// then make Sync remove every owned item from the shared catalogs, while per-station fields
    /// keep what they hold.
    /// </summary>
    internal static void Clear()
    {
        SonService.Changed -= Changed;
        _dirty = false;
        _generation++;
        var utilities = ManagementUtilities.Instance;
        if (utilities == null)
            return;
        Sync(utilities.Seeds, new Dictionary<string, SeedDefinition>());
        Sync(utilities.MushroomSpawns, new Dictionary<string, ShroomSpawnDefinition>());
    }

    // Keeps the native option list to its own entries plus the registered strains' items.
    static void Sync<T>(Il2CppSystem.Collections.Generic.List<T> options, Dictionary<string, T> wanted) where T : ItemDefinition
    {
        if (options == null)
            return;
        // Walking backwards keeps RemoveAt from shifting entries not yet visited.
        for (var i = options.Count - 1; i >= 0; i--)
        {
            var item = options[i];
            if (item != null && Owned.Contains(item.Pointer) && !wanted.ContainsKey(item.ID))
                options.RemoveAt(i);
        }
        // A linear ID scan adds each wanted item only if no entry with that ID is present,
        // including a game entry.
        foreach (var item in wanted.Values)
        {
            var present = false;
            for (var i = 0; i < options.Count && !present; i++)
                present = options[i] != null && options[i].ID == item.ID;
            if (!present)
                options.Add(item);
        }
    }
}

/// <summary>
/// Runs before the game handles the click, so each pot-seed or bed-spawn field's options are
/// current when the picker opens.
/// </summary>
[HarmonyPatch(typeof(ItemFieldUI), nameof(ItemFieldUI.Clicked))]
static class CustomStrainEmployeeSelectionPatch
{
    [HarmonyPrefix]
    static void Prefix(ItemFieldUI __instance)
    {
        if (__instance.Fields == null)
            return;
        var fields = __instance.Fields.GetEnumerator();
        while (fields.MoveNext()) CustomStrainEmployees.RefreshField(fields.Current);
    }
}
