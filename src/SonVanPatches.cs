/*
 * Harmony patches that let a van runtime take over certain vehicles and their item slots.
 * Inventory drag handling in ItemUIManager is routed to SonVanTransfers.DragFrame, which decides
 * whether the native frame runs. Slot filter checks and slot writes on runtime-owned slots follow
 * the runtime's sample rules, and writes are allowed only while SonTransactions.WritingSlots is
 * set. Native interaction and recoloring are skipped for owned vehicles, and SonVanTravelRules
 * holds the pure numeric checks for a van's trip.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text; using HarmonyLib; using Il2CppFishNet; using Il2CppFishNet.Object; using Il2CppFishNet.Object.Synchronizing; using Il2CppFishNet.Serializing; using Il2CppFishNet.Connection; using Il2CppFishNet.Managing; using Il2CppFishNet.Managing.Object; using Il2CppFishNet.Managing.Server; using Il2CppFishNet.Managing.Client; using Il2CppFishNet.Managing.Transporting; using Il2CppFishNet.Component.Transforming; using Il2CppFishNet.Component.Observing; using Il2CppInterop.Runtime.Injection; using Il2CppInterop.Runtime.Runtime; using Il2CppScheduleOne; using Il2CppScheduleOne.AvatarFramework; using Il2CppScheduleOne.Cartel; using Il2CppScheduleOne.Casino; using Il2CppScheduleOne.Combat; using Il2CppScheduleOne.Core.Items.Framework; using Il2CppScheduleOne.Core.Items.Framework.Types; using Il2CppScheduleOne.Deliveries.UI; using Il2CppScheduleOne.DevUtilities; using Il2CppScheduleOne.DrugFarm; using Il2CppScheduleOne.DrugFarm.UI; using Il2CppScheduleOne.EntityFramework; using Il2CppScheduleOne.Equipping; using Il2CppScheduleOne.Economy; using Il2CppScheduleOne.FX; using Il2CppScheduleOne.Growing; using Il2CppScheduleOne.GameTime; using Il2CppScheduleOne.Interaction; using Il2CppScheduleOne.ItemFramework; using Il2CppScheduleOne.Levelling; using Il2CppScheduleOne.Lighting; using Il2CppScheduleOne.Map; using Il2CppScheduleOne.Management; using Il2CppScheduleOne.Management.SetterScreens; using Il2CppScheduleOne.Money; using Il2CppScheduleOne.NPCs; using Il2CppScheduleOne.NPCs.Behaviour; using Il2CppScheduleOne.ObjectScripts; using Il2CppScheduleOne.Persistence; using Il2CppScheduleOne.PlayerScripts; using Il2CppScheduleOne.Product.Packaging; using Il2CppScheduleOne.Property; using Il2CppScheduleOne.Quests; using Il2CppScheduleOne.Schedule; using Il2CppScheduleOne.Tools; using Il2CppScheduleOne.Trash; using Il2CppScheduleOne.UI; using Il2CppScheduleOne.UI.Management; using Il2CppScheduleOne.UI.MainMenu; using Il2CppScheduleOne.UI.Handover; using Il2CppScheduleOne.UI.Input; using Il2CppScheduleOne.UI.Items; using Il2CppScheduleOne.UI.Phone; using Il2CppScheduleOne.UI.Phone.ProductManagerApp; using Il2CppScheduleOne.UI.Phone.ProprietorApp; using Il2CppScheduleOne.UI.Shop; using JetBrains.Annotations; using MelonLoader; using MelonLoader.Utils; using UnityEngine; using UnityEngine.Events; using UnityEngine.EventSystems; using UnityEngine.UI; using SaveDelta = Il2CppScheduleOne.Persistence.Delta;
namespace BrateVo
{
    [HarmonyPatch]
    internal static class SonVanDragPatch
    {
        /// <summary>
        /// Both Update and LateUpdate are patched, so DragFrame can run twice per frame; returning
        /// false from it skips that native frame method.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return HarmonyLib.AccessTools.Method(typeof(Il2CppScheduleOne.UI.Items.ItemUIManager), "Update");
            yield return HarmonyLib.AccessTools.Method(typeof(Il2CppScheduleOne.UI.Items.ItemUIManager), "LateUpdate");
        }

        /// <summary>
        /// Priority 800 is above Harmony's normal 400, so this prefix runs before default-priority
        /// prefixes on the same methods.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(800)]
        static bool Prefix(Il2CppScheduleOne.UI.Items.ItemUIManager __instance) { return SonVanTransfers.DragFrame(__instance); }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.ItemFramework.ItemSlot), nameof(Il2CppScheduleOne.ItemFramework.ItemSlot.DoesItemMatchHardFilters))]
    internal static class SonVanFilterPatch
    {
        [HarmonyPrefix]
        static bool Prefix(Il2CppScheduleOne.ItemFramework.ItemSlot __instance, Il2CppScheduleOne.ItemFramework.ItemInstance item, ref bool __result)
        {
            // Slots without a runtime, or any slot while a transaction is writing, fall through to
            // the native filter by returning true.
            var runtime = SonVanRuntime.For(__instance);
            if (runtime == null || SonTransactions.WritingSlots) return true;
            // The result is false whenever shipping has faulted; otherwise the slot must be a
            // sample input and the item must pass AcceptsSample. Returning false skips the native
            // filter, so its own hard filters never apply here.
            __result = !SonShipping.Faulted && runtime.IsSampleInput(__instance) && runtime.AcceptsSample(item);
            return false;
        }
    }

    [HarmonyPatch]
    internal static class SonVanSlotGuardPatch
    {
        /// <summary>
        /// Each of these seven ItemSlot mutators gets the same guard prefix below.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
            new[] { "SetStoredItem", "InsertItem", "AddItem", "ClearStoredInstance", "SetQuantity", "ChangeQuantity", "ClearItemInstanceRequested" }
                .Select(name => HarmonyLib.AccessTools.Method(typeof(Il2CppScheduleOne.ItemFramework.ItemSlot), name))
                .Cast<System.Reflection.MethodBase>();

        /// <summary>
        /// A write is skipped on an owned slot unless it happens inside a SonTransactions write, so
        /// only the transaction code can change those slots.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(800)]
        static bool Prefix(Il2CppScheduleOne.ItemFramework.ItemSlot __instance) { return SonTransactions.WritingSlots || !SonVanRuntime.Owns(__instance); }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.Vehicles.LandVehicle), nameof(Il2CppScheduleOne.Vehicles.LandVehicle.Interacted))]
    internal static class SonVanDrivingPatch
    {
        [HarmonyPrefix]
        static bool Prefix(Il2CppScheduleOne.Vehicles.LandVehicle __instance) { return !SonVanRuntime.Owns(__instance); }
    }

    [HarmonyPatch(typeof(Il2CppScheduleOne.Vehicles.VehicleColor), nameof(Il2CppScheduleOne.Vehicles.VehicleColor.ApplyColor))]
    internal static class SonVanPaintPatch
    {
        [HarmonyPrefix]
        static bool Prefix(Il2CppScheduleOne.Vehicles.VehicleColor __instance) { return !SonVanRuntime.Owns(__instance.GetComponentInParent<Il2CppScheduleOne.Vehicles.LandVehicle>()); }
    }

    public static class SonVanTravelRules
    {
        public const float TimeoutSeconds = 120f;
        /// <summary>
        /// The distance must be finite and between 10 and 400, and the height gap within 10 either
        /// way. For example, distance 50 with height 3 passes, distance 5 fails, and NaN fails.
        /// </summary>
        public static bool UsableAccess(float distance, float heightDifference) => float.IsFinite(distance) && float.IsFinite(heightDifference) && distance >= 10f && distance <= 400f && Math.Abs(heightDifference) <= 10f;
        /// <summary>
        /// The native completion flag and a finite distance from 0 to 3 are both needed: true with
        /// 2.5 passes, true with 3.1 fails.
        /// </summary>
        public static bool Reached(bool nativeCompleted, float distance) => nativeCompleted && float.IsFinite(distance) && distance >= 0f && distance <= 3f;
        /// <summary>
        /// Waiting holds only while storage is open and now lies in [0, departureMinute). With
        /// departure at 510, now 500 waits and now 510 stops waiting.
        /// </summary>
        public static bool WaitForInventoryClose(bool storageOpen, long now, long departureMinute) => storageOpen && now >= 0L && now < departureMinute;
    }
}
