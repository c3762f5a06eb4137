/*
 * Harmony prefixes on BuildableItem stop a Crank-O-Nator from being picked up or destroyed while
 * MethMixerRegistration.Occupied reports it is in use. For any other item, or an empty station,
 * each prefix returns true, so the game's own method runs unchanged.
 */
using HarmonyLib;
using Il2CppScheduleOne.EntityFramework;

namespace BrateVo;

[HarmonyPatch(typeof(BuildableItem), nameof(BuildableItem.CanBePickedUp))]
internal static class MethMixerPickupPatch
{
    [HarmonyPrefix]
    private static bool Prefix(BuildableItem __instance, ref bool __result, ref string reason)
    {
        if (!MethMixerRegistration.Occupied(__instance)) return true;
        // Returning false skips the original, so the forced false result and the translated reason
        // are what the caller receives.
        __result = false; reason = ModText.T("Empty the Crank-O-Nator before packing it."); return false;
    }
}

[HarmonyPatch(typeof(BuildableItem), nameof(BuildableItem.PickupItem))]
internal static class MethMixerDirectPickupPatch
{
    /// <summary>
    /// PickupItem has no result to override, so returning false simply cancels the pickup for an
    /// occupied station.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(BuildableItem __instance) => !MethMixerRegistration.Occupied(__instance);
}

[HarmonyPatch(typeof(BuildableItem), nameof(BuildableItem.CanBeDestroyed))]
internal static class MethMixerDestroyPatch
{
    [HarmonyPrefix]
    private static bool Prefix(BuildableItem __instance, ref bool __result, ref string reason)
    {
        if (!MethMixerRegistration.Occupied(__instance)) return true;
        __result = false; reason = ModText.T("Empty the Crank-O-Nator first."); return false;
    }
}
