/*
 * Watches an open mixing-station panel and reports tutorial steps once acceptable items sit in the
 * station's input slots. ObserveActive returns early while a tracked transaction, transfer or
 * station runtime is busy, while strain persistence is not ready or has failed, or when the panel
 * or station is unusable. It then branches on the station kind: meth mixer, ReGene station, spore
 * chamber, or otherwise the refinery handler. Every slot check goes through Observed, which needs
 * a valid item, a nonzero quantity and a pass of each hard filter. Objectives are refreshed only
 * when a branch runs to its end.
 */
using System.Linq;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.UI.Stations;
using BrateVo;
using BrateVo;
using UnityEngine;

namespace BrateVo;

internal static class SonTutorialInputs
{
    internal static void ObserveActive(MixingStationInterface panel)
    {
        if (!SonProgression.Active || SonTransactions.Saving || SonTransactions.Busy ||
            InventoryExchange.IsBusy || SonTutorialTransfers.InProgress || ReGeneRuntime.Busy || SporeChamberRuntime.Busy ||
            NativeFiltration.Busy || !StrainPersistence.Ready || StrainPersistence.Failed || panel == null || !panel.IsOpen)
            return;

        var station = panel.Station;
        if (station == null || station.isGhost || !station.Initialized || station.IsDestroyed) return;

        if (MethMixerRegistration.IsStation(station))
        {
            var run = MethMixerRuntime.Get(station);
            // A batch with consumed inputs returns before any slot is read, so objectives are not
            // refreshed either.
            if (run.Save.Batch is { InputsConsumed: true }) return;
            for (var i = 0; i < run.Slots.Length; i++)
            {
                // Slot 2 is never checked. Slot 0 reports both the unpack and base steps, slot 1
                // the glucos step, and every index above 2 the ingredient step.
                if (i == 2) continue;
                var slot = run.Slots[i];
                if (!Observed(slot, MethMixerRuntime.Accepts(i, slot.ItemInstance))) continue;
                if (i == 0) SonProgression.NotifyStep("meth.unpack", StrainKind.Meth);
                SonProgression.NotifyStep(i switch
                {
                    0 => "meth.load.base",
                    1 => "meth.load.glucos",
                    _ => "meth.load.ingredient",
                }, StrainKind.Meth);
            }
        }
        else if (ReGeneRegistration.IsStation(station))
        {
            var run = ReGeneRuntime.Get(station);
            // Only an idle station is checked. Every step takes its strain kind from the prepared
            // item in slot 0, so without one nothing is reported, even for filled later slots.
            if (run.Save.Batch != null) return;
            if (!ReGeneItems.TryPrepared(run.Slots[0].ItemInstance?.Definition.ID, out var strain)) return;
            for (var i = 0; i < run.Slots.Length; i++)
            {
                var slot = run.Slots[i];
                if (!Observed(slot, run.AcceptsInput(i, slot.ItemInstance))) continue;
                SonProgression.NotifyStep(i switch
                {
                    0 => "inputs.primary",
                    1 => "inputs.container",
                    2 => "inputs.reagent",
                    _ => "inputs.ingredient",
                }, strain.Kind);
            }
        }
        else if (station.ItemInstance?.Definition.ID == "strainonator.sporechamber")
        {
            var run = SporeChamberRuntime.Get(station);
            if (run.Save.Batch != null) return;
            var product = station.ProductSlot;
            var mixer = station.MixerSlot;
            if (Observed(product, SporeChamberRuntime.AcceptsSyringe(product.ItemInstance)))
                SonProgression.NotifyStep("inputs.primary", StrainKind.Spores);
            // The secondary step also requires the product syringe to be observed, so it can only
            // fire alongside the primary step. It further requires both syringes to stack with
            // each other.
            if (Observed(product, SporeChamberRuntime.AcceptsSyringe(product.ItemInstance)) &&
                Observed(mixer, SporeChamberRuntime.AcceptsSyringe(mixer.ItemInstance)) &&
                product.ItemInstance!.CanStackWith(mixer.ItemInstance, false))
                SonProgression.NotifyStep("inputs.secondary", StrainKind.Spores);
            var hopper = run.Ingredient.Slot;
            // A single item is not enough; the hopper must hold at least IngredientCost.
            if (hopper.Quantity >= SporeChamberRules.IngredientCost &&
                Observed(hopper, GeneticsItems.IsIngredient(hopper.ItemInstance?.Definition)))
                SonProgression.NotifyStep("inputs.ingredient", StrainKind.Spores);
        }
        else SonTutorialRefineryInputs.ObserveActive(panel);
        // Also reached after the refinery delegate handles the panel.
        SonTutorials.RefreshObjectives();
    }

    // Empty is merely the absence of evidence.
    internal static bool Observed(ItemSlot slot, bool valid) =>
        valid && slot.Quantity > 0 && slot.ItemInstance != null && slot.HardFilters.ToArray().All(f => f.DoesItemMatchFilter(slot.ItemInstance));
}
