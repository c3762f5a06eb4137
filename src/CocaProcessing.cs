/*
 * Lets custom coca strains run through the native dryer and cauldron. Dryer filters accept tracked
 * custom leaves, and ID whitelists accept items whose base item they list. For cauldrons,
 * CocaBatchRules plans which leaves to take and the batch quality; CocaProcessing swaps the
 * cauldron's output definition to the strain's base and consumes inputs with rollback. It records
 * the in-progress strain under the station GUID in persisted data, and Finished clears that record
 * once matching output appears. The employee routine patch and the HasIngredients patch both route
 * through CanStart, so players and chemists share the same checks and the same Busy guard.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.ObjectScripts;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrateVo
{
    static class CocaBatchRules
    {
        internal sealed record Leaf(string Id, int Quantity, int Quality);
        internal sealed record Plan(int[] Take, int Quality);

        /// <summary>
        /// Fills the required count from slots in order and averages quality by leaf count.
        /// Example: required 20, slots of 15 at quality 2 and 10 at quality 4 take 15 and 5; the
        /// weighted sum is 30 + 20 = 50, and 50 / 20 = 2.5 rounds away from zero to 3.
        /// </summary>
        internal static Plan Create(IReadOnlyList<Leaf> slots, string leafId, int required, string liquidId, int liquidQuantity)
        {
            // The liquid must be gasoline with at least one unit; a required count below one is
            // rejected here as well.
            if (required < 1 || liquidId != "gasoline" || liquidQuantity < 1)
                throw new InvalidOperationException(ModText.T("The cauldron needs its normal liquid input."));
            // Qualities must lie in 0 to 4, and every non-empty slot must hold the chosen leaf;
            // empty slots may carry any ID.
            if (slots.Any(slot => slot.Quantity < 0 || slot.Quality is < 0 or > 4
                                  || (slot.Quantity > 0 && slot.Id != leafId)))
                throw new InvalidOperationException(ModText.T("Use one coca strain per cauldron batch."));
            var take = new int[slots.Count];
            var remaining = required;
            long weighted = 0;
            for (var i = 0; i < slots.Count && remaining > 0; i++)
            {
                take[i] = Math.Min(remaining, slots[i].Quantity);
                weighted += (long)take[i] * slots[i].Quality;
                remaining -= take[i];
            }
            // A shortfall after all slots leaves remaining above zero; take is never returned in
            // that case.
            if (remaining != 0)
                throw new InvalidOperationException(ModText.T("Not enough leaves for a cauldron batch."));
            return new(take, (int)Math.Round(weighted / (double)required, MidpointRounding.AwayFromZero));
        }
    }

    static partial class CocaDrying
    {
        /// <summary>
        /// Limits the drying warning to one log entry for the session.
        /// </summary>
        static bool _warned;
        static readonly Dictionary<string, ItemDefinition> Leaves = new(StringComparer.Ordinal);
        internal static void Track(ItemDefinition leaf, ItemDefinition donor)
        {
            // Only leaves cloned from the native coca leaf and named with this mod's prefix and
            // ".leaf" suffix are tracked.
            if (donor.ID == "cocaleaf" && leaf.ID.StartsWith("strainonator.", StringComparison.Ordinal) && leaf.ID.EndsWith(".leaf", StringComparison.Ordinal))
                Leaves[leaf.ID] = leaf;
        }

        // Custom coca leaves dry like the native leaf they were cloned from.
        internal static void Allow(ItemInstance instance, ref bool result)
        {
            // The postfix can only turn a rejection into acceptance; items the native filter
            // already allows are left as they are.
            if (result || instance?.Definition == null) return;
            try
            {
                result = Leaves.ContainsKey(instance.Definition.ID);
            }
            catch (Exception error)
            {
                if (!_warned) BrateVoMod.Log.Warning("Custom coca drying: " + error.Message);
                _warned = true;
            }
        }
    }

    [HarmonyPatch(typeof(ItemFilter_Dryable), nameof(ItemFilter_Dryable.DoesItemMatchFilter))]
    static class CustomCocaDryingFilterPatch
    {
        [HarmonyPostfix]
        static void Postfix(ItemInstance instance, ref bool __result) { CocaDrying.Allow(instance, ref __result); }
    }

    [HarmonyPatch(typeof(ItemFilter_Dryable), "IsItemDryable")]
    static class CustomCocaDryablePatch
    {
        [HarmonyPostfix]
        static void Postfix(ItemInstance instance, ref bool __result) { CocaDrying.Allow(instance, ref __result); }
    }

    /// <summary>
    /// Intercepts each step of the cauldron-start enumerator so a chemist's custom coca batch is
    /// started through CocaProcessing instead of the native start.
    /// </summary>
    [HarmonyPatch(typeof(StartCauldronBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObStSiSiObObUnique),
        nameof(StartCauldronBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObStSiSiObObUnique.MoveNext))]
    static class CocaEmployeeRoutine
    {
        /// <summary>
        /// Behaviour pointers that have already logged a failure, so each keeps to one warning
        /// until a start succeeds.
        /// </summary>
        static readonly HashSet<IntPtr> Failures = new();
        /// <summary>
        /// The strain key seen when a behaviour's routine began, used to detect leaves swapped
        /// mid-routine.
        /// </summary>
        static readonly Dictionary<IntPtr, string> Preparations = new();

        internal static void Clear()
        {
            Failures.Clear();
            Preparations.Clear();
        }
        [HarmonyPrefix]
        internal static bool Prefix(StartCauldronBehaviour.ObjectCompilerGeneratedNPrivateSealedIEnumerator1ObjectIEnumeratorIDisposableInObStSiSiObObUnique __instance, ref bool __result)
        {
            var behaviour = __instance.__4__this;
            var station = behaviour?.Station;
            // Clients, and steps with no station, run the native code untouched.
            if (station == null || !Il2CppFishNet.InstanceFinder.IsServer) return true;
            var strain = CocaProcessing.InputStrain(station);
            // State 0 is a fresh run, so any key left from an earlier run is dropped first.
            if (__instance.__1__state == 0)
            {
                Preparations.Remove(behaviour.Pointer);
            }
            if (strain != null && !Preparations.ContainsKey(behaviour.Pointer))
            {
                Preparations[behaviour.Pointer] = strain.Key;
            }
            Preparations.TryGetValue(behaviour.Pointer, out var preparing);
            // Nothing custom is loaded, being prepared or recorded for this station, so the native
            // routine proceeds.
            if (strain == null && preparing == null && !StrainPersistence.Data.CauldronBatches.ContainsKey(station.GUID.ToString())) return true;
            // Yielding null with a true result keeps the enumerator alive without advancing it
            // while transactions block, saving runs or time is paused.
            if (SonTransactions.StationBlockReason != null || ReGeneRuntime.Saving || Time.timeScale <= 0)
            {
                __instance.__2__current = null;
                __result = true;
                return false;
            }
            // Only the final step, where the packaging timer would elapse this frame, is taken
            // over; earlier steps and waits stay native.
            if (__instance.__1__state != 2 || __instance._i_5__3 + Time.deltaTime < __instance._packageTime_5__2)
                return true;

            // A false result ends the enumerator once the custom start or cleanup below has run.
            __result = false;
            try
            {
                behaviour.Npc.Avatar.Animation.SetBool("UseChemistryStation", false);
                // Starts only if the loaded strain still matches the one captured at the start,
                // the shared checks pass and there is output space.
                if (strain != null && strain.Key == preparing && CocaProcessing.CanStart(station, strain) && station.HasOutputSpace())
                {
                    var quality = CocaProcessing.Consume(station, strain);
                    station.StartCookOperation(null, station.CookTime, quality);
                    Failures.Remove(behaviour.Pointer);
                }
            }
            catch (Exception error)
            {
                if (Failures.Add(behaviour.Pointer)) BrateVoMod.Log.Warning("Chemist cauldron preparation paused: " + error.Message);
            }
            finally
            {
                // Whatever happened above, the enumerator is ended and the behaviour's work flags
                // are reset, so the chemist is not left stuck mid-task.
                __instance.__1__state = -1;
                __instance.__2__current = null;
                Preparations.Remove(behaviour.Pointer);
                try { behaviour.StopCauldron(); }
                catch (Exception error) { if (Failures.Add(behaviour.Pointer)) BrateVoMod.Log.Warning("Chemist cauldron cleanup paused: " + error.Message); }
                finally
                {
                    behaviour._WorkInProgress_k__BackingField = false;
                    behaviour.workRoutine = null;
                }
            }
            return false;
        }
    }

    static class NativeIngredientFilters
    {
        /// <summary>
        /// Maps an item ID to the native ID it substitutes for, as read by the whitelist patch.
        /// </summary>
        internal static readonly Dictionary<string, string> Donors = new();
    }

    [HarmonyPatch(typeof(ItemFilter_ID), nameof(ItemFilter_ID.DoesItemMatchFilter))]
    static class CustomProcessingInputPatch
    {
        [HarmonyPostfix]
        static void Postfix(ItemFilter_ID __instance, ItemInstance instance, ref bool __result)
        {
            // Only whitelists that have already rejected the item are reconsidered; blacklists and
            // matches stay unchanged.
            if (__result || !__instance.IsWhitelist || instance?.Definition == null) return;
            if (NativeItemCompatibility.AcceptsSubstitute(__instance.IsWhitelist, __instance.IDs.ToArray(), instance.Definition.ID, NativeIngredientFilters.Donors))
                __result = true;
        }
    }

    static class CocaProcessing
    {
        /// <summary>
        /// Each cauldron's native base definition, keyed by Unity instance ID and captured once so
        /// it can be restored.
        /// </summary>
        static readonly Dictionary<int, QualityItemDefinition> Defaults = new();
        /// <summary>
        /// True while Consume is moving items; CanStart refuses any other start during that time.
        /// </summary>
        internal static bool Busy { get; private set; }

        /// <summary>
        /// Returns the coca strain for the first slot holding a leaf whose ID is that strain's key
        /// plus ".leaf", or null when persistence is not ready, has failed, or no slot matches.
        /// </summary>
        internal static StrainRecord InputStrain(Cauldron station)
        {
            if (!StrainPersistence.Ready || StrainPersistence.Failed || station.IngredientSlots == null) return null;
            foreach (var slot in station.IngredientSlots)
            {
                var id = slot.ItemInstance?.Definition.ID;
                if (id == null) continue;
                var strain = StrainPersistence.Data.Strains.FirstOrDefault(s =>
                    s.Kind == StrainKind.Coca && id == s.Key + ".leaf");
                if (strain != null) return strain;
            }
            return null;
        }

        /// <summary>
        /// Points the cauldron's output definition at the recorded batch strain first, then at the
        /// strain of the loaded leaves, and otherwise at the saved native default.
        /// </summary>
        internal static void Configure(Cauldron station)
        {
            if (!StrainPersistence.Ready || StrainPersistence.Failed || station == null || station.isGhost || !station.Initialized) return;
            var sid = ((UnityEngine.Object)station).GetInstanceID();
            if (!Defaults.ContainsKey(sid)) Defaults[sid] = station.CocaineBaseDefinition;
            string key = null;
            // A recorded batch wins over the current inputs, so the output stays correct after
            // Consume has removed the leaves.
            if (StrainPersistence.Data.CauldronBatches.TryGetValue(station.GUID.ToString(), out var batch)) key = batch;
            else key = InputStrain(station)?.Key;
            station.CocaineBaseDefinition = key == null
                ? Defaults[sid]
                : GeneticsItems.Get(key + ".base").Cast<QualityItemDefinition>();
        }

        internal static CocaBatchRules.Plan Plan(Cauldron station, StrainRecord strain)
        {
            // Empty slots become an empty ID, and non-quality items count as Standard quality.
            var slots = station.IngredientSlots.ToArray()
                .Select(s => new CocaBatchRules.Leaf(s.ItemInstance?.Definition.ID ?? "", s.Quantity,
                    (int)(s.ItemInstance?.TryCast<QualityItemInstance>()?.Quality ?? EQuality.Standard))).ToArray();
            return CocaBatchRules.Create(slots, strain.Key + ".leaf", Cauldron.COCA_LEAF_REQUIRED,
                station.LiquidSlot.ItemInstance?.Definition.ID ?? "", station.LiquidSlot.Quantity);
        }

        internal static bool CanStart(Cauldron station, StrainRecord strain)
        {
            // Starts only on the server with at most one connected client, while persistence is
            // ready, the cauldron is idle, no consume is running and no batch is already recorded
            // for the station.
            if (!Il2CppFishNet.InstanceFinder.IsServer || Il2CppFishNet.InstanceFinder.ServerManager.Clients.Count > 1
                || !StrainPersistence.Ready || StrainPersistence.Failed
                || station.isCooking
                || Busy || StrainPersistence.Data.CauldronBatches.ContainsKey(station.GUID.ToString())) return false;
            // Any InvalidOperationException from the readiness, planning or configure steps means
            // "cannot start"; other exceptions propagate.
            try
            {
                InventoryExchange.RequireReady();
                Plan(station, strain);
                Configure(station);
                return true;
            }
            catch (InvalidOperationException) { return false; }
        }

        internal static EQuality Consume(Cauldron station, StrainRecord strain)
        {
            if (!CanStart(station, strain)) throw new InvalidOperationException(ModText.T("This cauldron is not ready for another custom batch."));
            InventoryExchange.RequireReady();
            var plan = Plan(station, strain);
            // The liquid slot goes last, so its index equals plan.Take.Length.
            var slots = station.IngredientSlots.ToArray().Append(station.LiquidSlot).ToArray();
            // Copies of every slot's contents taken before any change, used for both the checks
            // and the rollback.
            var original = slots.Select(s => s.ItemInstance?.GetCopy(-1)).ToArray();
            var key = GeneticsStations.GuidFor(station);
            if (Busy || StrainPersistence.Data.CauldronBatches.ContainsKey(key))
                throw new InvalidOperationException(ModText.T("This cauldron already has a custom batch in progress."));
            Busy = true;
            try
            {
                // The batch is recorded before items leave, so Configure switches the output to
                // the strain's base.
                StrainPersistence.Data.CauldronBatches[key] = strain.Key;
                Configure(station);
                for (var i = 0; i < plan.Take.Length; i++)
                    if (plan.Take[i] > 0) slots[i].ChangeQuantity(-plan.Take[i], true);
                station.LiquidSlot.ChangeQuantity(-1, true);
                for (var i = 0; i < slots.Length; i++)
                {
                    // Expected leftovers per slot: a 25-leaf slot with 20 taken should hold 5, and
                    // the liquid slot should hold one less than before.
                    var remaining = (original[i]?.Quantity ?? 0) - (i == plan.Take.Length ? 1 : plan.Take[i]);
                    ReGeneRuntime.Verify(slots[i], remaining == 0 ? null : original[i].GetCopy(remaining));
                }
                return (EQuality)plan.Quality;
            }
            catch
            {
                // On any failure every slot gets its snapshot back, the batch record is removed
                // and the output definition restored before the exception is rethrown.
                for (var i = 0; i < slots.Length; i++)
                    if (original[i] == null) slots[i].ClearStoredInstance(true);
                    else slots[i].SetStoredItem(original[i], true);
                StrainPersistence.Data.CauldronBatches.Remove(key);
                Configure(station);
                throw;
            }
            finally { Busy = false; }
        }

        /// <summary>
        /// Clears the batch record only when the output slot grew past previousOutput and holds the
        /// recorded strain's base item.
        /// </summary>
        internal static void Finished(Cauldron station, int previousOutput)
        {
            var key = station.GUID.ToString();
            if (StrainPersistence.Data.CauldronBatches.TryGetValue(key, out var id)
                && station.OutputSlot.Quantity > previousOutput
                && station.OutputSlot.ItemInstance?.Definition.ID == id + ".base")
                StrainPersistence.Data.CauldronBatches.Remove(key);
        }

        internal static void Scan()
        {
            // Refreshes the output definition on every registered cauldron.
            foreach (var station in StationRegistry.Items<Cauldron>(false))
                Configure(station);
        }
        /// <summary>
        /// Also resets the employee routine's tracking, so no pointer state carries over.
        /// </summary>
        internal static void Clear() { Defaults.Clear(); Busy = false; CocaEmployeeRoutine.Clear(); }
        internal static void SetBusy(bool busy) { Busy = busy; }
    }

    /// <summary>
    /// Decides whether a cauldron may start. With no custom leaf loaded, it refreshes the
    /// definition and blocks while a batch is still recorded; with a custom leaf, the answer comes
    /// from CanStart.
    /// </summary>
    [HarmonyPatch(typeof(Cauldron), nameof(Cauldron.HasIngredients))]
    static class CustomCocaIngredientsPatch
    {
        [HarmonyPrefix]
        static bool Prefix(Cauldron __instance, ref bool __result)
        {
            var strain = CocaProcessing.InputStrain(__instance);
            if (strain == null)
            {
                CocaProcessing.Configure(__instance);
                if (StrainPersistence.Data.CauldronBatches.ContainsKey(__instance.GUID.ToString()))
                {
                    __result = false;
                    return false;
                }
                return true;
            }
            __result = CocaProcessing.CanStart(__instance, strain);
            return false;
        }
    }
}
