/*
 * Runs after each loading dock occupant change, telling the SON van runtime to refresh that dock.
 */
using HarmonyLib;
using Il2CppScheduleOne.Delivery;
namespace BrateVo;

[HarmonyPatch(typeof(LoadingDock), "SetOccupant")]
internal static class SonVanDockTransferGuard
{
    private static void Postfix(LoadingDock __instance) => SonVanRuntime.DockRefreshed(__instance);
}
