/*
 * Keeps SON vans out of the game's native save data. Exclude clears the player-ownership flags and
 * strips the van and its child components from the save manager's lists and the player-owned
 * vehicle list, verifying each removal. BeforeSave runs this for every live van, and two Harmony
 * prefixes stop vans from registering as saveable or starting as player-owned.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Vehicles;
using System.Linq;
using UnityEngine;
namespace BrateVo;

internal static class SonVanPersistence
{
    /// <summary>
    /// Matches the vehicle itself or any component whose nearest LandVehicle parent is that
    /// vehicle, compared by native pointer.
    /// </summary>
    private static bool BelongsTo(Il2CppObjectBase value, LandVehicle vehicle)
    {
        if (value == null) return false;
        if (value.Pointer == vehicle.Pointer) return true;
        var component = value.TryCast<Component>();
        return component != null &&
            component.GetComponentInParent<LandVehicle>()?.Pointer == vehicle.Pointer;
    }

    internal static bool IsTransient(Il2CppObjectBase value)
    {
        return SonVanRuntime.All.Any(v => BelongsTo(value, v.Vehicle));
    }

    /// <summary>
    /// With requireManager false, a missing save manager is tolerated and only the ownership flags
    /// and player-owned list are handled.
    /// </summary>
    internal static void Exclude(LandVehicle vehicle, bool requireManager = true)
    {
        vehicle.SpawnAsPlayerOwned = false;
        vehicle.IsPlayerOwned = false;
        SaveManager saveManager = SaveManager.Instance;
        if (saveManager == null && requireManager)
            throw new InvalidOperationException(ModText.T("Native save manager is unavailable."));
        if (saveManager != null)
        {
            Remove(saveManager.Saveables, value => BelongsTo(value, vehicle));
            Remove(saveManager.BaseSaveables, value => BelongsTo(value, vehicle));
            Remove(saveManager.CompletedSaveables, value => BelongsTo(value, vehicle));
            // Queued requests are not removed here; finding one for this van aborts with an
            // exception instead.
            if (saveManager.QueuedSaveRequests.ToArray().Any(r => r != null && BelongsTo(r.Saveable, vehicle)))
                throw new InvalidOperationException(ModText.T("A transient shipping van was unexpectedly queued for native saving."));
        }

        VehicleManager vehicles = Il2CppScheduleOne.DevUtilities.NetworkSingleton<VehicleManager>.Instance;
        if (vehicles != null)
            Remove(vehicles.PlayerOwnedVehicles, value => value?.Pointer == vehicle.Pointer);
    }

    private static void Remove<T>(Il2CppSystem.Collections.Generic.List<T> values,
        Func<T, bool> matches)
    {
        // Walks backwards so RemoveAt never shifts an entry still to be checked.
        for (int i = values.Count - 1; i >= 0; i--)
        {
            if (matches.Invoke(values[i])) values.RemoveAt(i);
        }
        // Re-scans after removal and throws if any match survives.
        if (values.ToArray().Any(matches))
            throw new InvalidOperationException(ModText.T("Could not exclude transient shipping save data."));
    }

    internal static void BeforeSave()
    {
        // Leftover box data is validated before any van is verified or excluded.
        SonLeftoverBoxRules.Validate(SonService.Save);
        // Iterates a snapshot of the live vans.
        foreach (SonVanRuntime runtime in SonVanRuntime.All.ToArray())
        {
            runtime.Verify();
            if (runtime.Vehicle != null) Exclude(runtime.Vehicle);
        }
    }
}

/// <summary>
/// Returning false from the prefix skips the native registration for any object belonging to a live
/// SON van.
/// </summary>
[HarmonyPatch(typeof(SaveManager), "RegisterSaveable")]
internal static class SonVanRegistrationGuard
{
    private static bool Prefix(ISaveable saveable)
        => !SonVanPersistence.IsTransient(saveable);
}

[HarmonyPatch(typeof(LandVehicle), "OnStartServer")]
internal static class SonVanOwnershipGuard
{
    /// <summary>
    /// The prefix runs before the native server start, so a SON-owned van is already marked not
    /// player-owned when that start runs.
    /// </summary>
    private static void Prefix(LandVehicle __instance)
    {
        if (SonVanRuntime.Owns(__instance)) __instance.SpawnAsPlayerOwned = false;
    }
}
