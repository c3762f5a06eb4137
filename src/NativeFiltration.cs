/*
 * Runs a mixing station fitted as a meth-base filter through one refining cycle: it checks the
 * inputs, reserves them into a batch, delivers the refined output and can hand the inputs back on
 * cancel. Plan works out the result of one pass and throws a player-facing message when any
 * requirement fails. CanStart and CanStartEmployee call it only as a check, while Start calls it
 * and then Reserve. Every inventory change goes through Exchange, which holds the shared Busy flag
 * while ReGeneRuntime.Exchange runs a commit and rollback pair. The cycle's lasting state sits on
 * runtime.Save: HasOutput, Batch, TargetQuality and Beaker.
 */
using System;
using System.Linq;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.UI.Stations;
using Il2CppScheduleOne.Vehicles;
using Il2CppTMPro;
using UnityEngine;

namespace BrateVo
{
    /// <summary>Meth filtration uses the native refinery bridge.</summary>
    internal static partial class NativeFiltration
    {
        /// <summary>
        /// True only while Exchange runs a commit or rollback; Plan, Deliver and the employee
        /// checks read it so that a second inventory change cannot start in the middle of one.
        /// </summary>
        internal static bool Busy { get; private set; }

        internal static bool IsFilter(MixingStation station)
        {
            // A null station, or a station with no item instance, gives null, which never equals
            // the ID, so the result is false.
            return station?.Cast<BuildableItem>().ItemInstance?.Definition.ID == "strainonator.filter";
        }

        internal static bool NeedsReprocessing(MixingStation station)
        {
            // Reprocessing means the refined output is fed back in as input. It applies only when
            // the save says output exists, the output slot holds a filterable quality item, and
            // that item's quality is still below the save's target.
            RefineryRuntime runtime = RefineryRuntime.Get(station);
            if (runtime.Save.HasOutput
                && station.OutputSlot.ItemInstance
                    ?.TryCast<QualityItemInstance>() is { } result
                && GeneticsStations.CanFilter(result))
            {
                return RefineryRules.BelowTarget(
                    (int)result.Quality,
                    runtime.Save.TargetQuality);
            }
            return false;
        }

        internal static ItemSlot EmployeeInput(MixingStation station)
        {
            // Employees take from the output slot when the output is still below target, so it
            // gets another pass; otherwise they take from the product slot.
            return NeedsReprocessing(station)
                ? station.OutputSlot
                : station.ProductSlot;
        }

        internal static bool CanMoveEmployeeOutput(MixingStation station)
        {
            // An employee may collect output only on an idle server station with strain data
            // loaded and no player or NPC using it.
            if (!StrainPersistence.Ready
                || StrainPersistence.Failed
                || !InstanceFinder.IsServer
                || Busy
                || SonTransactions.StationBlockReason != null
                || SonTransactions.Saving
                || station.isGhost
                || !station.Initialized
                || station.IsDestroyed
                || station.PlayerUserObject != null
                || station.NPCUserObject != null)
            {
                return false;
            }

            RefinerySave save = RefineryRuntime.Get(station).Save;
            // Refined output that is still below target is held back here, so CanStartEmployee can
            // refine it again instead.
            return save.HasOutput
                && save.Batch == null
                && station.OutputSlot.Quantity > 0
                && !NeedsReprocessing(station);
        }

        internal static int Quantity(MixingStation station)
        {
            return Quantity(station, EmployeeInput(station));
        }

        private static int Quantity(MixingStation station, ItemSlot source)
        {
            // The agent count is passed as 0 unless the mixer slot holds the refining agent, so
            // any other additive in that slot cannot make the quantity positive.
            return MethFiltrationRules.BatchQuantity(
                source.Quantity,
                station.MixerSlot.ItemInstance?.Definition.ID == "strainonator.refiningagent"
                    ? station.MixerSlot.Quantity
                    : 0,
                station.MaxMixQuantity);
        }

        internal static ProductDefinition Product(MixingStation station)
        {
            // Follows the product slot's definition through its station item and cookable module
            // to a product definition; a break anywhere in that chain gives null.
            return station.ProductSlot?.ItemInstance?.Definition
                .TryCast<StorableItemDefinition>()
                ?.StationItem
                ?.GetModule<CookableModule>()
                ?.Product?.TryCast<ProductDefinition>();
        }

        // A chemist starts a pass only on an idle filter whose input is still below the configured target.
        internal static bool CanStartEmployee(MixingStation station, Chemist chemist)
        {
            // This repeats the employee-output gate and also refuses while a pour is active.
            if (!IsFilter(station)
                || chemist == null
                || !StrainPersistence.Ready
                || StrainPersistence.Failed
                || !InstanceFinder.IsServer
                || Busy
                || RefineryPour.Active
                || SonTransactions.StationBlockReason != null
                || SonTransactions.Saving
                || station.isGhost
                || !station.Initialized
                || station.IsDestroyed
                || station.PlayerUserObject != null
                || station.NPCUserObject != null)
            {
                return false;
            }

            try
            {
                RefineryRuntime runtime = RefineryRuntime.Get(station);
                ItemSlot source = EmployeeInput(station);
                // Refuses if a batch is already reserved, if the source holds no quality item, or
                // if the input has already reached the target.
                if (runtime.Save.Batch != null
                    || source.ItemInstance?.TryCast<QualityItemInstance>() is not { } input
                    || !RefineryRules.BelowTarget((int)input.Quality, runtime.Save.TargetQuality))
                    return false;
                // Plan is called only for its checks; its result is thrown away, and any failure
                // it throws becomes false in the catch below.
                Plan(station, source);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The refined output of one pass over the source slot (the product slot unless given).
        private static QualityItemInstance Plan(MixingStation station, ItemSlot source)
        {
            // Panel callers pass null, which means the product slot; employee callers may pass the
            // output slot for another pass.
            source ??= station.ProductSlot;
            if (!StrainPersistence.Ready || StrainPersistence.Failed)
                throw new InvalidOperationException(ModText.T("Strain data is not ready."));
            RefineryRuntime runtime = RefineryRuntime.Get(station);
            if (runtime.Save.Batch != null || station.CurrentMixOperation != null || RefineryPour.Active || Busy)
                throw new InvalidOperationException(ModText.T("Finish the current task first."));
            // While refined output is waiting, the only allowed source is that output slot itself,
            // because the slot must be emptied or reused before a new pass.
            if (runtime.Save.HasOutput && source.Pointer != station.OutputSlot.Pointer)
                throw new InvalidOperationException(ModText.T("Collect the refined meth base first."));
            if (!runtime.Save.Beaker)
                throw new InvalidOperationException(ModText.T("Load an empty beaker into the dispenser."));
            if (!GeneticsStations.CanFilter(source.ItemInstance))
                throw new InvalidOperationException(ModText.T("Add meth base below Heavenly quality."));
            if (station.MixerSlot.ItemInstance?.Definition.ID != "strainonator.refiningagent")
                throw new InvalidOperationException(ModText.T("Add Cellurator."));
            // For example, if either the meth base or the refining agent is missing, BatchQuantity
            // receives a zero input and a quantity below 1 is rejected here.
            int quantity = Quantity(station, source);
            if (quantity < 1)
                throw new InvalidOperationException(ModText.T("Add meth base and Cellurator."));
            QualityItemInstance input = source.ItemInstance.Cast<QualityItemInstance>();
            // The result is built from the input with the quality given by
            // MethFiltrationRules.Improve and with the computed batch quantity.
            return GeneticsStations.WithQuality(
                input,
                (EQuality)MethFiltrationRules.Improve((int)input.Quality),
                quantity);
        }

        internal static bool CanStart(MixingStation station, out string reason)
        {
            try
            {
                RefineryRuntime runtime = RefineryRuntime.Get(station);
                RefineryBatch batch = runtime.Save.Batch;
                // When a batch already exists, the panel shows a status message instead of
                // checking a new plan. A recorded pour failure takes priority over that status.
                if (batch != null)
                {
                    reason = runtime.PourFailure
                        ?? (batch.Processing
                            ? ModText.T("Processing: ") + RefineryRules.Countdown(batch.RemainingSeconds, batch.DurationSeconds)
                            : batch.Inputs == null
                                ? ModText.T("Older batch: exact refund unavailable. Continue to finish.")
                                : RefineryRules.ReadyToProcess(batch)
                                    ? ModText.T("Inputs poured. Starting refinement.")
                                    : ModText.T("Continue pouring both inputs."));
                    // Continue is offered only when the batch is not yet processing and no pour,
                    // exchange or cancellation is pending.
                    return !batch.Processing
                        && !RefineryPour.Active
                        && !Busy
                        && !runtime.CancellationPending;
                }
                // With no batch reserved, the message of any exception Plan throws becomes the
                // reason shown; an empty reason means the station is ready.
                Plan(station, null);
                reason = "";
                return true;
            }
            catch (Exception exception)
            {
                reason = exception.Message;
                return false;
            }
        }

        internal static void Start(MixingStationInterface panel)
        {
            MixingStation station = panel.Station;
            RefineryRuntime runtime = null;
            try
            {
                runtime = RefineryRuntime.Get(station);
                SonTransactions.RequireStationIdle();
                InventoryExchange.RequireReady();
                // Clears the old failure message so a retry does not keep showing text from the
                // earlier attempt.
                runtime.PourFailure = null;
                RefineryPanelSession.Require(station);
                if (runtime.Save.Batch != null)
                {
                    if (runtime.Save.Batch.Processing)
                        throw new InvalidOperationException(ModText.T("Processing is already running."));
                    if (RefineryPour.Active || Busy)
                        throw new InvalidOperationException(ModText.T("Finish the current task first."));
                    // If both inputs were already poured, processing starts at once instead of
                    // opening another pour.
                    if (RefineryRules.ReadyToProcess(runtime.Save.Batch))
                    {
                        RefineryRules.BeginProcessing(runtime.Save);
                        RefineryPanelSession.Close(panel);
                        return;
                    }
                    RefineryPanelSession.Close(panel);
                    RefineryPour.Start(runtime);
                    return;
                }

                // A fresh start plans the pass, reserves the inputs as a manual batch that waits
                // for pouring, locks those inputs, reports the progress step, and only then hands
                // over to the pour.
                QualityItemInstance result = Plan(station, null);
                Reserve(runtime, result, false);
                runtime.SyncInputLocks();
                SonProgression.NotifyStep(
                    "machine.inputs",
                    StrainKind.Meth);
                RefineryPanelSession.Close(panel);
                RefineryPour.Start(runtime);
            }
            catch (Exception exception)
            {
                BrateVoMod.Log.Warning(
                    "Native filtration: " + exception);
                // Once the panel has closed, its label can no longer show the error. PourFailed
                // records a message instead and reopens the station so the player sees it.
                if (!panel.IsOpen && runtime != null)
                {
                    PourFailed(runtime);
                    return;
                }
                panel.InstructionLabel.text = exception.Message;
            }
        }

        private static void Reserve(
            RefineryRuntime runtime,
            QualityItemInstance result,
            bool automated,
            ItemSlot source = null)
        {
            MixingStation station = runtime.Station;
            source ??= station.ProductSlot;
            // Recycling means the output slot is the source; the batch records this as
            // ReusedReceiver.
            bool recycling = source.Pointer == station.OutputSlot.Pointer;
            // These copies are taken before any change. The rollback restores them exactly, and
            // the checks after each decrement compare against their quantities.
            ItemInstance input = source.ItemInstance.GetCopy();
            ItemInstance additive =
                station.MixerSlot.ItemInstance.GetCopy();
            // The slot order matters: index 0 is the meth source and index 1 is the mixer,
            // matching the indices passed to Capture and later to Restore.
            ItemSlot[] slots = [source, station.MixerSlot];

            bool previousOutput = runtime.Save.HasOutput;
            Exchange(
                () =>
                {
                    StationInputReceipt reservedInputs =
                        StationInputReservation.Capture(
                            slots,
                            [0, 1],
                            result.Quantity);
                    source.ChangeQuantity(-result.Quantity, true);
                    // For example, with 10 meth base and a result of 4, the source must hold
                    // exactly 6 afterwards; any other count throws, and that triggers the
                    // rollback.
                    if (source.Quantity != input.Quantity - result.Quantity)
                        throw new InvalidOperationException(
                            ModText.T("Filter could not consume its input."));

                    // The same count is taken from the mixer, so one unit of refining agent is
                    // used for each unit of meth refined.
                    station.MixerSlot.ChangeQuantity(-result.Quantity, true);
                    if (station.MixerSlot.Quantity != additive.Quantity - result.Quantity)
                        throw new InvalidOperationException(
                            ModText.T("Heisenberg-O-Nator could not consume its Cellurator."));
                    StationInputReservation.VerifyAfter(
                        reservedInputs,
                        slots);

                    runtime.Save.HasOutput = false;
                    runtime.Save.Batch = new RefineryBatch
                    {
                        ReusedReceiver = recycling,
                        InputId = input.Definition.ID,
                        OutputId = result.Definition.ID,
                        Quantity = result.Quantity,
                        Quality = (int)result.Quality,
                        Inputs = reservedInputs,
                        MethFraction = automated ? 1 : 0,
                        ReagentFraction = automated ? 1 : 0,
                        Processing = automated,
                        DurationSeconds = ModConfig.Settings.ChemicalRefineryProcessingSeconds,
                        RemainingSeconds = ModConfig.Settings.ChemicalRefineryProcessingSeconds
                    };
                    // Any validation failure throws inside the commit, so both slots and the save
                    // are put back by the rollback below.
                    RefineryRules.Validate(runtime.Save);
                },
                () =>
                {
                    source.SetStoredItem(input, true);
                    ReGeneRuntime.Verify(source, input);
                    station.MixerSlot.SetStoredItem(additive, true);
                    ReGeneRuntime.Verify(station.MixerSlot, additive);
                    runtime.Save.Batch = null;
                    runtime.Save.HasOutput = previousOutput;
                });
        }

        internal static void PourFailed(RefineryRuntime runtime)
        {
            // The ??= keeps a more specific failure message that was already set.
            runtime.PourFailure ??=
                ModText.T("Pouring could not start. Inputs retained; Begin to retry.");
            try
            {
                // Reopening the station shows the failure to the player; an error while reopening
                // is only logged, so the batch and its reserved inputs stay as they are.
                if (runtime.Station != null
                    && !runtime.Station.IsDestroyed)
                    runtime.Station.Use();
            }
            catch (Exception exception)
            {
                BrateVoMod.Log.Warning(
                    "Could not reopen refinery after pouring failure: " + exception);
            }
        }

        internal static void Exchange(Action commit, Action rollback)
        {
            // Exchange cannot be nested: a second call while one is running throws instead of
            // waiting.
            if (Busy)
                throw new InvalidOperationException(
                    ModText.T("Heisenberg-O-Nator inventory is busy."));
            Busy = true;
            // The finally clears Busy even when the inner exchange throws, so a failed transaction
            // does not block the station for good.
            try { ReGeneRuntime.Exchange(commit, rollback); }
            finally { Busy = false; }
        }

        internal static void CancelPreparation(RefineryRuntime runtime)
        {
            SonTransactions.RequireStationIdle();
            InventoryExchange.RequireReady();
            RefineryBatch batch = runtime.Save.Batch;
            // There is nothing to return if no batch exists, if processing has already consumed
            // the inputs, or if the batch has no receipt.
            if (batch == null || batch.Processing || batch.Inputs == null)
                return;
            if (!SonService.Ready
                || RefineryPour.IsFor(runtime)
                || runtime.Station.CurrentMixOperation != null
                || runtime.Station.NPCUserObject != null)
                throw new InvalidOperationException(
                    ModText.T("Station inputs cannot be returned yet."));

            RefineryRules.Validate(runtime.Save);
            runtime.SyncInputLocks();
            // Inputs go back to the product slot (index 0) and the mixer slot (index 1). Existing
            // mixer content must be the refining agent. Existing product content must be
            // filterable, have the batch's input ID, and improve to the batch's quality, so that
            // it can merge with the returned meth.
            StationInputReservation.Restore(
                batch.Inputs,
                [runtime.Station.ProductSlot, runtime.Station.MixerSlot],
                (index, item) => index != 0
                    ? item.Definition.ID == "strainonator.refiningagent"
                    : GeneticsStations.CanFilter(item)
                        && item.Definition.ID == batch.InputId
                            && item.TryCast<QualityItemInstance>() is { } stored
                            && MethFiltrationRules.Improve((int)stored.Quality)
                                == batch.Quality,
                Exchange,
                () => runtime.Save.Batch = null,
                () => runtime.Save.Batch = batch,
                runtime.OwnsInputAddLock);
        }

        internal static void Deliver(
            RefineryRuntime runtime,
            QualityItemInstance output)
        {
            // Returns quietly, without throwing, while an exchange is running, when no batch
            // exists, or when the output slot is occupied or locked; a later call can try again.
            if (Busy
                || runtime.Save.Batch == null
                || runtime.Station.OutputSlot.Quantity != 0
                || runtime.Station.OutputSlot.IsLocked)
                return;
            RefineryBatch batch = runtime.Save.Batch;
            bool previousOutput = runtime.Save.HasOutput;
            ItemInstance expected = output.GetCopy();
            // The output must match the batch's quantity, item ID and quality before any slot is
            // touched.
            if (expected.Quantity != batch.Quantity
                || expected.Definition.ID != batch.OutputId
                || expected.TryCast<QualityItemInstance>()?.Quality
                    != (EQuality)batch.Quality)
                throw new InvalidOperationException(
                    ModText.T("Refinery output does not match its batch."));
            Exchange(
                () =>
                {
                    runtime.Station.OutputSlot.SetStoredItem(output, true);
                    // The slot is read again after insertion, because a stack that was changed or
                    // only partly placed would not match the batch.
                    if (runtime.Station.OutputSlot.Quantity != batch.Quantity
                        || runtime.Station.OutputSlot.ItemInstance?.Definition.ID
                            != batch.OutputId
                        || runtime.Station.OutputSlot.ItemInstance
                            ?.TryCast<QualityItemInstance>()?.Quality
                            != (EQuality)batch.Quality)
                        throw new InvalidOperationException(
                            ModText.T("Refinery output insertion failed."));
                    ReGeneRuntime.Verify(runtime.Station.OutputSlot, expected);
                    // A delivered batch becomes waiting output: HasOutput is set and the batch is
                    // cleared together.
                    runtime.Save.HasOutput = true;
                    runtime.Save.Batch = null;
                },
                () =>
                {
                    try
                    {
                        // The finally restores the batch and the previous HasOutput even when
                        // clearing the slot throws, so the save never loses a batch that was not
                        // delivered.
                        runtime.Station.OutputSlot.ClearStoredInstance(true);
                        ReGeneRuntime.Verify(runtime.Station.OutputSlot, null);
                    }
                    finally
                    {
                        runtime.Save.Batch = batch;
                        runtime.Save.HasOutput = previousOutput;
                    }
                });
            // This runs only when Exchange returns without throwing, so the progress step is
            // reported only for a delivery that succeeded.
            SonProgression.NotifyStep("meth.refined", StrainKind.Meth);
        }

        internal static void Preview(MixingStationInterface panel)
        {
            // Every preview widget is reset first, so nothing from an earlier item stays on screen
            // when the early return below is taken.
            panel.UnknownOutputIcon.gameObject.SetActive(false);
            panel.PreviewIcon.gameObject.SetActive(false);
            panel.PreviewLabel.text = "";
            panel.PreviewPropertiesLabel.text = "";
            RefineryBeakerPanel.TrackPreview(panel, null);

            ProductDefinition product = Product(panel.Station);
            panel.ProductPropertiesLabel.text =
                product == null
                    ? ""
                    : panel.GetPropertyListString(product.Properties);

            // Input that cannot be filtered leaves the output preview blank, while the product's
            // property list is still shown.
            if (!GeneticsStations.CanFilter(
                panel.Station.ProductSlot.ItemInstance))
                return;
            QualityItemInstance source =
                panel.Station.ProductSlot.ItemInstance
                    .Cast<QualityItemInstance>();
            // A quantity of 1 is enough here, because the preview shows only the resulting item
            // and its quality.
            QualityItemInstance result = GeneticsStations.WithQuality(
                source,
                (EQuality)MethFiltrationRules.Improve((int)source.Quality),
                1);
            RefineryBeakerPanel.TrackPreview(panel, result.Definition.ID);
            // Uses the source icon when the refined definition has none; with neither icon, the
            // preview image stays hidden.
            Sprite outputIcon = result.Definition.Icon ?? source.Definition.Icon;
            panel.PreviewIcon.sprite = outputIcon;
            panel.PreviewIcon.gameObject.SetActive(outputIcon != null);
            panel.PreviewLabel.text = ModText.T("Preview: ") +
                result.Quality + " Meth Base";
            panel.PreviewPropertiesLabel.text =
                panel.ProductPropertiesLabel.text;
        }

    }
}
