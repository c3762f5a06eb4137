/*
 * Routes the stock mixing station through custom genetics rules whenever a station is a spore
 * chamber, a filter, or holds a genetics input or operation. The Harmony prefixes at the end hand
 * slot filtering, the product, the quantity, the mixer ingredient and the start check over to the
 * static helpers, and other stations fall through to the game's own code. Start plans a batch,
 * records the resulting strain, consumes both input slots and sends the operation. Finish later
 * builds the output from the saved strain catalog and clears the operation. The Busy flag and slot
 * snapshots stop re-entrant calls and roll back partial slot changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet.Connection;
using HarmonyLib;
using Il2CppTMPro;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;

namespace BrateVo
{
    internal static class NativeGeneticsMixing
    {
        /// <summary>
        /// Set only while Start or Finish is changing station slots, so that Plan and Finish refuse
        /// to act on a station whose contents are half updated.
        /// </summary>
        internal static bool Busy { get; private set; }
        internal static void Clear()
        {
            Busy = false;
            ReportedFailures.Clear();
        }

        /// <summary>
        /// Instance IDs of stations whose Finish has already logged an error, so a batch that keeps
        /// failing logs once until it completes.
        /// </summary>
        static readonly HashSet<int> ReportedFailures = new HashSet<int>();

        /// <summary>
        /// A station counts as a spore chamber only when its placed item has exactly this
        /// definition ID.
        /// </summary>
        internal static bool Chamber(MixingStation station) =>
            station?.ItemInstance?.Definition.ID == "strainonator.sporechamber";

        /// <summary>
        /// An ID is owned when it resolves to a strain record whose key is either a basic strain or
        /// a strain stored in this save's catalog; null IDs are rejected before lookup.
        /// </summary>
        internal static bool Owned(string id) =>
            id != null &&
            GeneticsItems.TryInput(id, out var input) &&
            (GeneticsItems.Basics.Any(b => b.Key == input.Key) ||
                StrainPersistence.Data.Strains.Any(s => s.Key == input.Key));

        internal static bool Pseudo(string id) =>
            Owned(id) && GeneticsItems.TryInput(id, out var input) &&
            input.Kind == StrainKind.Meth;

        internal static bool CustomSyringe(string id) =>
            Owned(id) && GeneticsItems.TryInput(id, out var input) &&
            input.Kind == StrainKind.Spores;

        /// <summary>
        /// A stock syringe is a registered game syringe definition whose ID lacks the mod prefix,
        /// so mod-made syringes never count here.
        /// </summary>
        internal static bool StockSyringe(string id) =>
            id != null &&
            !id.StartsWith("strainonator.", StringComparison.Ordinal) &&
            Registry.ItemExists(id) &&
            GeneticsItems.Get(id).TryCast<SporeSyringeDefinition>() != null;

        internal static bool Seed(string id)
        {
            return Owned(id) && GeneticsItems.TryInput(id, out var source) &&
                (source.Kind == StrainKind.Weed || source.Kind == StrainKind.Coca);
        }

        internal static bool MixerInput(string id) => Pseudo(id) || Seed(id);

        /// <summary>
        /// True when any genetics path applies: chamber, filter, a seed or pseudo in the product
        /// slot, or an operation already running that Handles(MixOperation) accepts.
        /// </summary>
        internal static bool Handles(MixingStation station) =>
            station != null &&
            (Chamber(station) || NativeFiltration.IsFilter(station) ||
                MixerInput(station.ProductSlot?.ItemInstance?.Definition.ID) ||
                Handles(station.CurrentMixOperation));

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the ingredient check only restricts stock syringes:
        /// those count only with an empty syringe or a second copy of the same syringe.
        /// </summary>
        internal static bool Handles(MixOperation operation) => operation != null &&
            (MixerInput(operation.ProductID) ||
             CustomSyringe(operation.ProductID) ||
             StockSyringe(operation.ProductID) && (
                operation.IngredientID == GeneticsItems.EmptySyringe ||
                operation.IngredientID == operation.ProductID));

        /// <summary>
        /// Resolves an input ID to the strain record that mixing starts from, throwing
        /// InvalidOperationException with a user-facing message when it cannot.
        /// </summary>
        internal static StrainRecord Source(string id)
        {
            if (Owned(id) && GeneticsItems.TryInput(id, out var owned)) return owned;
            var syringe = GeneticsItems.Get(id).TryCast<SporeSyringeDefinition>()
                ?? throw new InvalidOperationException(ModText.T("Unknown genetics input."));
            // A prefixed syringe that Owned rejected is not in this save's catalog, so it is
            // refused rather than treated as a stock shroom.
            if (id.StartsWith("strainonator.", StringComparison.Ordinal))
                throw new InvalidOperationException(ModText.T("Syringe belongs to a different save."));
            // Stock syringes get a fresh spores record based on the game item, named after its
            // shroom.
            return new StrainRecord
            {
                Kind = StrainKind.Spores,
                BaseId = id,
                Name = StrainRules.CleanName(syringe.SpawnDefinition.Shroom.Name)
            };
        }

        /// <summary>
        /// Computes the strain an input and ingredient produce; saved selects the rule set used for
        /// operations already running, while false also passes the parent name for naming a new
        /// result.
        /// </summary>
        static StrainRecord Next(string inputId, string ingredientId, bool chamber, bool saved = false)
        {
            var source = Source(inputId);
            var ingredientDefinition = GeneticsItems.Get(ingredientId);
            var parentName = source.Name;
            var result = saved
                ? NativeMixRules.SavedResult(
                    source, ingredientId, chamber, Owned(inputId),
                    GeneticsItems.Get(inputId).TryCast<SporeSyringeDefinition>() != null,
                    GeneticsItems.IsIngredient(ingredientDefinition), StockSyringe(ingredientId))
                : NativeMixRules.Next(
                    source, ingredientId, chamber, Owned(inputId),
                    GeneticsItems.Get(inputId).TryCast<SporeSyringeDefinition>() != null,
                    GeneticsItems.IsIngredient(ingredientDefinition), parentName,
                    StockSyringe(ingredientId));
            // Returning the catalog entry with the same key keeps the saved name and data for
            // strains that already exist instead of the freshly computed copy.
            return StrainPersistence.Data.Strains.FirstOrDefault(s => s.Key == result.Key) ?? result;
        }

        /// <summary>
        /// Picks the product definition whose properties represent a strain in the UI.
        /// </summary>
        internal static ProductDefinition Product(StrainRecord source)
        {
            // A custom product is used only when the strain has ingredients or is saved; otherwise
            // it falls back to the game's base product for its kind.
            if (source.HasCustomProduct &&
                (source.Ingredients.Length > 0 ||
                    StrainPersistence.Data.Strains.Any(s => s.Key == source.Key)))
                return GeneticsItems.Get(source.ProductId).Cast<ProductDefinition>();

            return source.Kind switch
            {
                StrainKind.Meth => NetworkSingleton<ProductManager>.Instance.DefaultMeth,
                StrainKind.Coca => NetworkSingleton<ProductManager>.Instance.DefaultCocaine,
                StrainKind.Weed => GeneticsItems.Get(source.BaseId).Cast<SeedDefinition>().PlantPrefab
                    .Cast<WeedPlant>().BranchPrefab.Product.Cast<ProductDefinition>(),
                _ => GeneticsItems.Get(source.BaseId).Cast<SporeSyringeDefinition>()
                    .SpawnDefinition.Shroom
            };
        }

        /// <summary>
        /// Used by the GetProduct patch; returns null when the product slot is empty or when the
        /// input cannot be resolved, since Source and the casts in Product throw.
        /// </summary>
        internal static ProductDefinition InputProduct(MixingStation station)
        {
            if (NativeFiltration.IsFilter(station)) return NativeFiltration.Product(station);
            var id = station.ProductSlot?.ItemInstance?.Definition.ID;
            if (id == null) return null;
            try { return Product(Source(id)); }
            catch { return null; }
        }

        /// <summary>
        /// Recomputes the result of a running operation and requires it in the catalog, because
        /// Start stores it there before the operation is sent.
        /// </summary>
        internal static StrainRecord Result(MixOperation operation)
        {
            // Any product that is not a seed or pseudo, such as a syringe, is planned with chamber
            // rules.
            var chamber = !MixerInput(operation.ProductID);
            var result = Next(operation.ProductID, operation.IngredientID, chamber, true);
            return StrainPersistence.Data.Strains.FirstOrDefault(s => s.Key == result.Key) ??
                throw new InvalidOperationException(
                    ModText.T("Mixer result is missing from this save's strain catalog."));
        }

        /// <summary>
        /// Breeding means combining two identical stock syringes.
        /// </summary>
        static bool Breeding(string input, string ingredient) =>
            StockSyringe(input) && input == ingredient;

        /// <summary>
        /// Number of input units one batch consumes.
        /// </summary>
        internal static int Quantity(MixingStation station)
        {
            // On an ordinary mixer the count comes from NativeMixRules.BatchQuantity, given both
            // slot counts and the station maximum.
            if (!Chamber(station))
                return NativeFiltration.IsFilter(station)
                    ? NativeFiltration.Quantity(station)
                    : NativeMixRules.BatchQuantity(
                        station.ProductSlot.Quantity, station.MixerSlot.Quantity, station.MaxMixQuantity,
                        Chamber(station) && Breeding(station.ProductSlot.ItemInstance?.Definition.ID,
                            station.MixerSlot.ItemInstance?.Definition.ID));
            // A chamber runs one batch at a time: 1 when its runtime can start, otherwise 0.
            return SporeChamberRuntime.CanStart(station, out _) ? 1 : 0;
        }

        /// <summary>
        /// Output count can differ from consumed units when breeding, as decided by
        /// NativeMixRules.OutputQuantity.
        /// </summary>
        static int Produced(string input, string ingredient, int quantity) =>
            NativeMixRules.OutputQuantity(quantity, Breeding(input, ingredient));

        // The mix the station's inputs make: the resulting strain, units consumed, outputs made and the input quality.
        static (StrainRecord Result, int Quantity, int Produced, EQuality Quality) Plan(MixingStation station)
        {
            // Every refusal is an InvalidOperationException whose message CanStart passes on as
            // the reason and Start shows on the panel.
            if (!StrainPersistence.Ready || StrainPersistence.Failed)
                throw new InvalidOperationException(ModText.T("Strain save is not ready."));
            if (Busy || station.CurrentMixOperation != null)
                throw new InvalidOperationException(ModText.T("The mixer is busy."));
            var product = station.ProductSlot.ItemInstance;
            var mixer = station.MixerSlot.ItemInstance;
            if (product == null || !MixerInput(product.Definition.ID))
                throw new InvalidOperationException(ModText.T("Add a custom seed or pseudo to the product slot."));
            if (mixer == null)
                throw new InvalidOperationException(ModText.T("Add a mixing ingredient."));
            int quantity = Quantity(station);
            if (quantity < 1)
                throw new InvalidOperationException(ModText.T("Add a mixing ingredient."));
            var result = Next(product.Definition.ID, mixer.Definition.ID, Chamber(station));
            // An occupied output slot must already hold the same output item, so new units can
            // stack onto it.
            if (station.OutputSlot.Quantity > 0 && station.OutputSlot.ItemInstance?.Definition.ID != result.MixOutputId)
                throw new InvalidOperationException(ModText.T("Collect the mixer output first."));
            // Items without a quality are treated as Standard quality.
            var quality = product.TryCast<QualityItemInstance>()?.Quality ?? EQuality.Standard;
            return (result, quantity, Produced(product.Definition.ID, mixer.Definition.ID, quantity), quality);
        }

        /// <summary>
        /// Filters and chambers use their own start checks; an ordinary mixer can start exactly
        /// when Plan succeeds.
        /// </summary>
        internal static bool CanStart(MixingStation station, out string reason)
        {
            if (NativeFiltration.IsFilter(station))
                return NativeFiltration.CanStart(station, out reason);
            if (Chamber(station)) return SporeChamberRuntime.CanStart(station, out reason);
            try { Plan(station); reason = ""; return true; }
            catch (InvalidOperationException e) { reason = e.Message; return false; }
        }

        /// <summary>
        /// Starts a batch; a null chosenName asks NativeMixNaming to prepare a name first, and a
        /// non-null one confirms that name directly.
        /// </summary>
        internal static void Start(MixingStationInterface panel, string chosenName = null)
        {
            if (NativeFiltration.IsFilter(panel.Station))
            {
                NativeFiltration.Start(panel);
                return;
            }
            if (Chamber(panel.Station))
            {
                SporeChamberRuntime.Start(panel, chosenName);
                return;
            }
            var station = panel.Station;
            // Nothing starts while the genetics panel is open.
            if (GeneticsPanel.IsOpen) return;

            try
            {
                var (source, quantity, produced, quality) = Plan(station);
                var result = source;
                if (chosenName != null)
                    result = NativeMixRules.ConfirmName(result, chosenName);
                else if (!NativeMixNaming.Prepare(panel, result, out result))
                    return;
                // The strain is stored before the operation exists, so Finish and Preview can find
                // it through Result.
                var confirmedResult = StrainPersistence.Add(result);
                // Copies taken before consumption let a failed start put both slots back exactly
                // as they were.
                var productInstance = station.ProductSlot.ItemInstance.GetCopy();
                var mixerInstance = station.MixerSlot.ItemInstance.GetCopy();
                var operation = new MixOperation(
                    productInstance.Definition.ID, quality,
                    mixerInstance.Definition.ID, quantity);
                // Busy blocks Plan and Finish while the slots are being changed.
                Busy = true;
                try
                {
                    try
                    {
                        station.ProductSlot.ChangeQuantity(-quantity, true);
                        station.MixerSlot.ChangeQuantity(-quantity, true);
                        // Each slot must have dropped by exactly quantity; for example 10 seeds
                        // and 5 ingredients with quantity 5 must leave 5 and 0.
                        if (station.ProductSlot.Quantity != productInstance.Quantity - quantity ||
                            station.MixerSlot.Quantity != mixerInstance.Quantity - quantity)
                            throw new InvalidOperationException(
                                ModText.T("Mixer could not consume its inputs."));
                        station.SendMixingOperation(operation);
                        // Sending is confirmed by reading the operation back from the station.
                        if (!Same(station.CurrentMixOperation, operation))
                            throw new InvalidOperationException(
                                ModText.T("Mixer did not start."));
                        BrateVoMod.Log.Msg(
                            $"Native genetics batch started: {operation.ProductID} + " +
                            $"{operation.IngredientID} -> {confirmedResult.MixOutputId} x{produced}.");
                    }
                    catch
                    {
                        // Slots are restored only if the operation did not take hold; once it is
                        // running the consumed units belong to it.
                        if (!Same(station.CurrentMixOperation, operation))
                        {
                            station.ProductSlot.SetStoredItem(productInstance, true);
                            station.MixerSlot.SetStoredItem(mixerInstance, true);
                        }
                        throw;
                    }
                }
                finally { Busy = false; }
                // With instant mixing the elapsed time is set to the full mix time and completion
                // runs at once; Finish runs only if the operation survived MixingDone_Networked.
                if (ModConfig.Settings.InstantGeneticsMixing &&
                    Same(station.CurrentMixOperation, operation))
                {
                    station._CurrentMixTime_k__BackingField = station.GetMixTimeForCurrentOperation();
                    station.MixingDone_Networked();
                    if (Same(station.CurrentMixOperation, operation)) Finish(station);
                }
                // Refreshes the panel so that the slot counts and preview match the new state.
                panel.StationContentsChanged();
            }
            catch (Exception e)
            {
                // Every failure, including a rethrown one, is shown on the panel's instruction
                // label and logged as a warning.
                panel.InstructionLabel.text = e.Message;
                BrateVoMod.Log.Warning("Native genetics mix: " + e);
            }
        }

        /// <summary>
        /// Compares operations by value; a null current operation never matches, and b must not be
        /// null.
        /// </summary>
        static bool Same(MixOperation a, MixOperation b) => a != null &&
            a.ProductID == b.ProductID && a.IngredientID == b.IngredientID &&
            a.ProductQuality == b.ProductQuality && a.Quantity == b.Quantity;

        /// <summary>
        /// Moves a completed operation's output into the output slot; on failure the operation
        /// stays in place so a later call can retry it.
        /// </summary>
        internal static void Finish(MixingStation station)
        {
            // Skipped while another slot change is in progress or before the mix time has elapsed.
            if (Busy || !station.IsCurrentMixingOperationComplete()) return;
            // Captured before the try so the tutorial hook still gets the operation after it has
            // been cleared.
            var completedOperation = station.CurrentMixOperation;
            try
            {
                InventoryExchange.RequireReady();
                var operation = station.CurrentMixOperation;
                var result = Result(operation);
                var produced = Produced(operation.ProductID, operation.IngredientID, operation.Quantity);
                var output = GeneticsItems.Get(result.MixOutputId).GetDefaultInstance(produced);
                // The output takes on the quality recorded in the operation, so quality carries
                // over from the consumed input.
                output.TryCast<QualityItemInstance>()?.SetQuality(operation.ProductQuality);
                var existing = station.OutputSlot.ItemInstance?.GetCopy();
                var existingQuantity = station.OutputSlot.Quantity;
                // If the output would not fit, the method returns and the operation waits; the
                // tutorial and catalog refresh below are skipped too.
                if (!NativeMixRules.OutputFits(
                        station.OutputSlot.IsLocked, station.OutputSlot.IsAddLocked,
                        existingQuantity, produced, output.Definition.StackLimit,
                        existing == null || existing.CanStackWith(output, false)))
                    return;
                Busy = true;
                try
                {
                    try
                    {
                        // The slot is replaced with the combined stack; for example 3 existing
                        // units plus 2 produced stores a copy of 5.
                        station.OutputSlot.SetStoredItem(
                            output.GetCopy(existingQuantity + produced), true);
                        if (station.OutputSlot.Quantity != existingQuantity + produced ||
                            station.OutputSlot.ItemInstance?.Definition.ID !=
                                result.MixOutputId)
                            throw new InvalidOperationException(
                                ModText.T("Mixer output insertion failed."));
                        // Clearing the operation only after the output is in place means a failed
                        // insert never loses the batch.
                        station.SetMixOperation(null, null);
                        if (station.CurrentMixOperation != null)
                            throw new InvalidOperationException(
                                ModText.T("Mixer did not clear its completed operation."));
                        // Success re-enables error logging for this station.
                        ReportedFailures.Remove(station.GetInstanceID());
                        BrateVoMod.Log.Msg(
                            $"Native genetics batch completed: " +
                            $"{result.MixOutputId} x{produced}.");
                    }
                    catch
                    {
                        // The old output is restored only while the operation is still pending, so
                        // a later retry does not produce twice.
                        if (Same(station.CurrentMixOperation, operation))
                        {
                            if (existing == null) station.OutputSlot.ClearStoredInstance(true);
                            else station.OutputSlot.SetStoredItem(existing, true);
                        }
                        throw;
                    }
                }
                finally { Busy = false; }
            }
            catch (Exception e)
            {
                // HashSet.Add returns false for stations already reported, which limits the error
                // to one log per station.
                if (ReportedFailures.Add(station.GetInstanceID()))
                    BrateVoMod.Log.Error(
                        "Native genetics batch retained for retry: " + e);
            }
            // Reached after success or after a logged failure.
            SonTutorialNativeMixing.Completed(station, completedOperation);
            ProductCatalog.Refresh();
        }

        /// <summary>
        /// Fills the panel's preview fields from either the running operation or the current slot
        /// contents.
        /// </summary>
        internal static void Preview(MixingStationInterface panel)
        {
            if (NativeFiltration.IsFilter(panel.Station))
            {
                NativeFiltration.Preview(panel);
                return;
            }
            // The chamber's own preview is used only while it is idle; a running chamber operation
            // is previewed below from the saved result.
            if (Chamber(panel.Station) && panel.Station.CurrentMixOperation == null)
            {
                SporeChamberRuntime.Preview(panel);
                return;
            }
            // All preview fields are cleared first, so any early return or swallowed error leaves
            // a blank preview.
            panel.UnknownOutputIcon.gameObject.SetActive(false);
            panel.PreviewIcon.gameObject.SetActive(false);
            panel.PreviewLabel.text = "";
            panel.PreviewPropertiesLabel.text = "";
            panel.ProductPropertiesLabel.text = "";
            var station = panel.Station;
            // For a running operation the preview shows the saved result and its output count.
            if (station.CurrentMixOperation != null)
            {
                try
                {
                    var operation = station.CurrentMixOperation;
                    var result = Result(operation);
                    var produced = Produced(
                        operation.ProductID, operation.IngredientID, operation.Quantity);
                    panel.PreviewIcon.sprite = GeneticsItems.Get(result.MixOutputId).Icon;
                    panel.PreviewLabel.text = StationTextRules.MixPreview(
                        result.Kind, result.Name, produced);
                    panel.PreviewPropertiesLabel.text = panel.GetPropertyListString(
                        Product(result).Properties);
                    panel.PreviewIcon.gameObject.SetActive(true);
                }
                catch (InvalidOperationException) { }
                return;
            }

            var productInstance = station.ProductSlot.ItemInstance;
            var mixerInstance = station.MixerSlot.ItemInstance;
            if (productInstance == null) return;
            try
            {
                var productDefinition = Product(Source(productInstance.Definition.ID));
                panel.ProductPropertiesLabel.text = panel.GetPropertyListString(productDefinition.Properties);
                if (mixerInstance == null) return;
                var next = Next(productInstance.Definition.ID, mixerInstance.Definition.ID, Chamber(panel.Station));
                // A result whose output item is not registered yet shows the input's icon.
                panel.PreviewIcon.sprite = Registry.ItemExists(next.MixOutputId)
                    ? GeneticsItems.Get(next.MixOutputId).Icon
                    : productInstance.Definition.Icon;
                panel.PreviewIcon.gameObject.SetActive(true);
                var existing = StrainPersistence.Data.Strains.FirstOrDefault(s => s.Key == next.Key);
                // Unnamed new results show any name already typed on the panel, or "New Mix";
                // otherwise the existing strain's saved name.
                var previewName = NativeMixRules.NeedsNaming(next, existing)
                    ? NativeMixNaming.KnownName(panel) ?? "New Mix"
                    : existing.Name;
                var quantity = Quantity(panel.Station);
                // With nothing to consume the icon is hidden again and no label is shown.
                if (quantity <= 0)
                {
                    panel.PreviewIcon.gameObject.SetActive(false);
                    return;
                }
                var produced = Produced(
                    productInstance.Definition.ID, mixerInstance.Definition.ID, quantity);
                panel.PreviewLabel.text = StationTextRules.MixPreview(next.Kind, previewName, produced);
                // Only property-bearing ingredients change the listed properties; any other
                // ingredient shows the input product's properties.
                var additive = mixerInstance.Definition.TryCast<PropertyItemDefinition>();
                panel.PreviewPropertiesLabel.text = panel.GetPropertyListString(
                    additive == null ? productDefinition.Properties :
                        panel.GetOutputProperties(productDefinition, additive));
            }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Using a chamber that has a culture entry for its GUID opens the genetics panel and skips the
    /// game's Use; other stations run it normally.
    /// </summary>
    [HarmonyPatch(typeof(MixingStation), nameof(MixingStation.Use))]
    internal static class LegacySporeCultureUsePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MixingStation __instance)
        {
            if (!NativeGeneticsMixing.Chamber(__instance) ||
                !StrainPersistence.Data.Cultures.ContainsKey(
                    __instance.GUID.ToString()))
                return true;
            GeneticsPanel.Open(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.DoesItemMatchHardFilters))]
    internal static class NativeGeneticsSlotPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(
            ItemSlot __instance, ItemInstance item, ref bool __result)
        {
            // Returning true runs the game's filter, so non-station slots and empty items keep
            // stock behavior.
            var station = __instance.SlotOwner?.TryCast<MixingStation>();
            if (station == null || item?.Definition == null) return true;
            var chamber = NativeGeneticsMixing.Chamber(station);
            // Slots are identified by comparing their native pointers with the station's product
            // and mixer slots.
            var productSlot = station.ProductSlot?.Pointer == __instance.Pointer;
            var mixerSlot = station.MixerSlot?.Pointer == __instance.Pointer;
            // Filter stations take filterable products in the product slot and only the refining
            // agent in the mixer slot.
            if (NativeFiltration.IsFilter(station) && (productSlot || mixerSlot))
            {
                __result = (productSlot
                        ? GeneticsStations.CanFilter(item)
                        : item?.Definition.ID == "strainonator.refiningagent") &&
                    __instance.HardFilters.ToArray().All(f =>
                        f.TryCast<ItemFilter_UnpackagedProduct>() != null ||
                        f.TryCast<ItemFilter_MixingIngredient>() != null ||
                        f.DoesItemMatchFilter(item));
                return false;
            }
            // Other slots, and a plain mixer's ingredient slot, keep the game's filtering.
            if (!productSlot && !(chamber && mixerSlot)) return true;
            var syringeInput = chamber
                ? SporeChamberRuntime.AcceptsSyringe(item)
                : NativeGeneticsMixing.MixerInput(item.Definition.ID);
            // On a plain mixer, items that are not seeds or pseudo fall back to stock filtering,
            // while in a chamber both input slots accept only syringes the runtime takes.
            if (!chamber && !syringeInput) return true;
            __result = syringeInput && __instance.HardFilters.ToArray().All(f =>
                    f.TryCast<ItemFilter_UnpackagedProduct>() != null ||
                    f.TryCast<ItemFilter_MixingIngredient>() != null ||
                    f.DoesItemMatchFilter(item));
            return false;
        }
    }

    [HarmonyPatch(typeof(MixingStation), nameof(MixingStation.GetProduct))]
    internal static class NativeGeneticsProductPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MixingStation __instance, ref ProductDefinition __result)
        {
            // Handled stations report the genetics input's product, which may be null, instead of
            // the game's lookup.
            if (!NativeGeneticsMixing.Handles(__instance)) return true;
            __result = NativeGeneticsMixing.InputProduct(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(MixingStation), nameof(MixingStation.GetMixQuantity))]
    internal static class NativeGeneticsQuantityPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MixingStation __instance, ref int __result)
        {
            if (!NativeGeneticsMixing.Handles(__instance)) return true;
            // Handled stations report the batch size from NativeGeneticsMixing.Quantity.
            __result = NativeGeneticsMixing.Quantity(__instance);
            return false;
        }
    }

    [HarmonyPatch(typeof(MixingStation), nameof(MixingStation.GetMixer))]
    internal static class NativeSporeTransferIngredientPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MixingStation __instance, ref PropertyItemDefinition __result)
        {
            // Filter stations report no mixer ingredient at all.
            if (NativeFiltration.IsFilter(__instance))
            {
                __result = null;
                return false;
            }
            if (!NativeGeneticsMixing.Chamber(__instance)) return true;
            // Until the strain save loads, a chamber reports no ingredient rather than reading its
            // runtime.
            if (!StrainPersistence.Ready || StrainPersistence.Failed)
            {
                __result = null;
                return false;
            }
            // A chamber's ingredient comes from its runtime's ingredient slot, or null when that
            // slot is empty or holds no property item.
            __result = SporeChamberRuntime.Get(__instance).Ingredient.Slot.ItemInstance
                ?.Definition.TryCast<PropertyItemDefinition>();
            return false;
        }
    }

    [HarmonyPatch(typeof(MixingStation), nameof(MixingStation.CanStartMix))]
    internal static class NativeGeneticsCanStartPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MixingStation __instance, ref bool __result)
        {
            // Handled stations start only when NativeGeneticsMixing.CanStart allows it, and the
            // refusal reason is dropped.
            if (!NativeGeneticsMixing.Handles(__instance)) return true;
            __result = NativeGeneticsMixing.CanStart(__instance, out _);
            return false;
        }
    }
}
