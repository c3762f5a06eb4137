/*
 * Keeps an extra input slot for empty beakers on a refinery station in step with the runtime's
 * save. Player edits are written to the save while no batch or output exists; otherwise Sync
 * rewrites the slot and its locks from the save. Instances are registered by slot Pointer so the
 * Harmony prefixes below give only that slot its own filter and capacity rules.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.ItemFramework;
using HarmonyLib;

namespace BrateVo;

internal sealed class RefineryBeakerSlot : IDisposable
    {
        internal readonly RefineryRuntime Runtime;
        internal readonly ItemSlot Slot = new(false);
        private static readonly Dictionary<nint, RefineryBeakerSlot> Slots = new();
        private readonly Il2CppSystem.Collections.Generic.List<ItemSlot> _inputs;
        /// <summary>
        /// Set while Sync writes to the slot, so the change events its own writes raise are not
        /// read back as player edits in Changed.
        /// </summary>
        private bool _syncing;

        internal RefineryBeakerSlot(RefineryRuntime runtime)
        {
            Runtime = runtime;
            _inputs = runtime.Station.InputSlots;
            // Registered before Sync and before joining the station inputs, so Find already
            // succeeds when the patched filter and capacity checks first see the slot.
            Slots.Add(Slot.Pointer, this);
            Slot.onItemDataChanged = new Action(Changed);
            Slot.onItemInstanceChanged = new Action(Changed);
            Sync();
            _inputs.Add(Slot);
        }

        internal static bool Find(ItemSlot slot, out RefineryBeakerSlot value)

            => Slots.TryGetValue(slot.Pointer, out value);

        private void Changed()
        {
            if (_syncing)
                return;
            var save = Runtime.Save;
            if (save.Batch == null && save.HasOutput && Runtime.Station.OutputSlot.Quantity == 0)
            {
                RefineryRules.RemoveBeaker(save);
                Sync();
                return;
            }

            // While a batch or output exists the slot is locked, so any change is reverted to the
            // saved amount.
            if (save.Batch != null || save.HasOutput)
            {
                Sync();
                return;
            }
            // Any item other than the empty beaker is stored as zero; for example 5 empty beakers
            // store 5, while 5 of another item store 0.
            RefineryRules.SetBeakerQuantity(save, Slot.ItemInstance?.Definition.ID == "strainonator.emptybeaker" ? Slot.Quantity : 0);
            RefineryBeakerPanel.ContentsChanged(Runtime);
        }

        internal void Sync()
        {
            if (_syncing)
                return;
            _syncing = true;
            var quantity = Slot.Quantity;
            var add = Slot.IsAddLocked;
            var remove = Slot.IsRemovalLocked;
            try
            {
                var save = Runtime.Save;
                var amount = RefineryRules.BeakerSlotQuantity(save);
                // Adding and removing are locked together whenever the save has a batch or output,
                // ReceiverFeeding is set, persistence is not ready or has failed, or the station
                // has a block reason.
                var locked = save.Batch != null || save.HasOutput || Runtime.ReceiverFeeding ||
                             !StrainPersistence.Ready || StrainPersistence.Failed ||
                             SonTransactions.StationBlockReason != null;
                if (Slot.IsRemovalLocked != locked)

                    Slot.SetIsRemovalLocked(locked);
                if (Slot.IsAddLocked != locked)

                    Slot.SetIsAddLocked(locked);
                if (amount == 0 && Slot.Quantity != 0)
                {
                    Slot.ClearStoredInstance(true);
                    return;
                }
                if (amount > 0)
                    if (Slot.Quantity != amount || Slot.ItemInstance?.Definition.ID != "strainonator.emptybeaker")
                        Slot.SetStoredItem(
                          GeneticsItems.Get("strainonator.emptybeaker").GetDefaultInstance(amount),
                          true);
            }
            finally
            {
                _syncing = false;
                // The panel is told only when quantity or a lock differs from the values read
                // before the writes; the early return above still reaches this.
                if (quantity != Slot.Quantity || add != Slot.IsAddLocked || remove != Slot.IsRemovalLocked)
                    RefineryBeakerPanel.ContentsChanged(Runtime);
            }
        }

        public void Dispose()
        {
            // Reverses the constructor: leaves the station inputs, detaches the panel if it shows
            // this slot, drops the registration and clears the callbacks.
            _inputs.Remove(Slot);
            RefineryBeakerPanel.Detach(this);
            Slots.Remove(Slot.Pointer);
            Slot.onItemDataChanged = null;
            Slot.onItemInstanceChanged = null;
        }
    }

[HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.DoesItemMatchHardFilters))]
    internal static class RefineryBeakerFilterPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ItemSlot __instance, ItemInstance item, ref bool __result)
        {
            if (!RefineryBeakerSlot.Find(__instance, out _)) return true;
            // Only the empty beaker passes this slot's filter; returning false skips the game's
            // own check.
            __result = item?.Definition.ID == "strainonator.emptybeaker";
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.GetCapacityForItem))]
    internal static class RefineryBeakerCapacityPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ItemSlot __instance, ItemInstance item, ref int __result)
        {
            if (!RefineryBeakerSlot.Find(__instance, out var slot)) return true;
            // Capacity comes from RefineryRules using the current quantity, whether the item is a
            // beaker, and whether any lock or pending state blocks adding.
            __result = RefineryRules.BeakerCapacity(slot.Runtime.Save, __instance.Quantity,
                item?.Definition.ID == "strainonator.emptybeaker",
                __instance.IsLocked || __instance.IsAddLocked || slot.Runtime.ReceiverFeeding ||
                !StrainPersistence.Ready || StrainPersistence.Failed);
            return false;
        }
    }
