/*
 * Harmony patches for tents. A Registry.Awake postfix registers them. A pickup check blocks tents
 * that TentRuntime says cannot be packed. A pickup prefix and postfix finish the pickup of a
 * paired primary tent once the item is destroyed.
 */
using UnityEngine;
using Il2CppScheduleOne;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ObjectScripts;
using HarmonyLib;

namespace BrateVo
{
    [HarmonyPatch(typeof(Registry), "Awake")]
    internal static class RegistryReadyPatch
    {
        /// <summary>
        /// Priority.Last runs this after the other postfixes on Registry.Awake.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            TentRegistration.EnsureRegistered();
        }
    }

    [HarmonyPatch(typeof(BuildableItem), nameof(BuildableItem.CanBePickedUp))]
    internal static class OccupiedTentPickupPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(BuildableItem __instance, ref bool __result, ref string reason)
        {
            // Returning false skips the original method, so __result false and the blocker text
            // become the answer.
            if (TentRuntime.CanPack(__instance, out string blocker)) { return true; }
            reason = blocker;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(BuildableItem), nameof(BuildableItem.PickupItem))]
    internal static class PairedTentPickupPatch
    {
        internal sealed record PickupState(string Guid, Pot Right);

        [HarmonyPrefix]
        private static bool Prefix(BuildableItem __instance, out PickupState __state)
        {
            // Null state means the postfix does nothing; state is recorded only for a primary
            // tent, with its GUID and right pot.
            __state = null;
            if (!TentRuntime.CanPack(__instance, out _)) { return false; }
            if (TentRuntime.IsPrimary(__instance))
            {
                __state = new PickupState(__instance.GUID.ToString(), TentRuntime.GetRight(__instance));
            }
            return true;
        }

        [HarmonyPostfix]
        private static void Postfix(BuildableItem __instance, PickupState __state)
        {
            // The finish runs only when the item is gone after the original PickupItem. Unity's ==
            // null also covers destroyed objects.
            if (__state != null && (__instance == null || __instance.IsDestroyed))
            { TentRuntime.FinishPickup(__state.Guid, __state.Right); }
        }
    }
}
