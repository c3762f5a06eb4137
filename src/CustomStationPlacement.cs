/*
 * Overrides the first build rotation for the five station IDs Owns lists. A Harmony postfix on
 * BuildUpdate_Grid.Start reads the camera's yaw, or the player's when there is no camera, converts
 * it with InitialRotation to a 90-degree step, stores it in _rotation and applies it.
 */
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace BrateVo;

internal static class CustomStationPlacement
{
    internal static bool Owns(string id) => id is "strainonator.filter" or "strainonator.sporechamber" or "strainonator.regeneonator" or "strainonator.cokeonator" or "strainonator.methmixer";

    internal static float InitialRotation(string id, float playerYaw)
    {
        // BuildUpdate_Grid starts at 0 (north) then snaps to 90 and never drags again for a first placement. Filters use
        // the front indicator; the other stations use the opposite world direction.
        return (((float)Math.Floor((playerYaw + (id == "strainonator.filter" ? 0f : 180f) + 45f) / 90f) * 90f) % 360f + 360f) % 360f;
    }
}

[HarmonyLib.HarmonyPatch(typeof(BuildUpdate_Grid), nameof(BuildUpdate_Grid.Start))]
internal static class CustomStationInitialRotationPatch
{
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(BuildUpdate_Grid __instance)
    {
        var id = __instance.ItemInstance?.Definition?.ID;
        // Other items, or placements with no ghost model or local player, keep the game's default
        // rotation.
        if (!CustomStationPlacement.Owns(id) || __instance.GhostModel == null || Player.Local == null) return;
        var camera = PlayerSingleton<PlayerCamera>.Instance;
        var yaw = camera != null ? camera.transform.eulerAngles.y : Player.Local.transform.eulerAngles.y;
        __instance._rotation = CustomStationPlacement.InitialRotation(id, yaw);
        __instance.ApplyRotation();
    }
}
