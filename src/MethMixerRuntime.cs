/*
 * Runs a custom mixing station layered over a native MixingStation. It keeps its own item slots,
 * mirrors their contents into a per-station save record, and lets the player queue ingredients,
 * plan and name a recipe, then prepare, consume inputs and produce a prototype output after a
 * timed batch. Instances are created by Get and kept in a static map keyed by station GUID, and
 * TickAll drives Update for each of them every frame. Update advances the batch, moves items
 * through reversible Exchange calls, manages temporary slot locks and renders the model, sounds
 * and panel. Slot callbacks feed Changed, which rewrites the saved slot and drops a prepared batch
 * whose fingerprint no longer matches, while the static Filter decides what each owned slot
 * accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities; using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework; using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts; using Il2CppScheduleOne.Storage; using Il2CppScheduleOne.UI.Shop; using Il2CppInterop.Runtime; using Il2CppScheduleOne; using Il2CppScheduleOne.UI; using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.Tiles;
using Il2CppTMPro; using Il2CppScheduleOne.Economy;
using BrateVo;
using UnityEngine;

namespace BrateVo
{
    internal sealed class MethMixerRuntime : IDisposable
    {
        internal readonly MixingStation Station;
        internal readonly MethMixerSave Save;
        internal readonly MethMixerModel Model;
        private readonly StationAudio _sounds;
        internal readonly string Id;
        /// <summary>
        /// Accepts gives the slot roles: index 0 takes the base input, 1 takes Glucos, 2 takes the
        /// retired package item, and 3 up to SlotCount-1 take mixing ingredients.
        /// </summary>
        internal readonly ItemSlot[] Slots = Enumerable.Range(0, MethMixerRules.SlotCount).Select(_ => new ItemSlot(false)).ToArray();
        /// <summary>
        /// Holds, per slot pointer, the add and removal lock flags a slot had before UpdateLocks
        /// forced it locked. TryAdd keeps the first captured values, so repeated blocking never
        /// overwrites the real originals, and they are restored when the block lifts or on Dispose.
        /// </summary>
        private readonly Dictionary<nint, (ItemSlot Slot, bool AddLock, bool RemoveLock)> _locks = new();
        /// <summary>
        /// The last seen definition ID and quantity per slot. Changed compares against them to tell
        /// a removal or decrease from an addition or replacement.
        /// </summary>
        private readonly string[] _identities = new string[MethMixerRules.SlotCount];
        private readonly int[] _quantities = new int[MethMixerRules.SlotCount];
        private readonly Renderer[] _donor;
        /// <summary>
        /// When set, Changed ignores slot callbacks so the runtime's own writes (restore,
        /// processing) are not echoed back into the save or the model.
        /// </summary>
        private bool _restoring;
        private bool _naming;
        private bool _disposed;
        private bool _editing;
        private bool _preparing;
        private string? _failure;
        private static readonly Dictionary<string, MethMixerRuntime> Stations = new();
        /// <summary>
        /// Lets the static Filter find the runtime and slot index behind an ItemSlot pointer.
        /// </summary>
        private static readonly Dictionary<nint, (MethMixerRuntime Runtime, int Index)> Owners = new();
        private static readonly string[] InputLabels = { "Base Pseudo powder vial", "Glucos" };
        private MethMixerRuntime(MixingStation station)
        {
            Station = station; Id = GeneticsStations.GuidFor(station);
            // On first sight of a station an empty save record is created and added, so Save is
            // the same object stored in SonService.Save.
            if (!SonService.Save.MethMixers.TryGetValue(Id, out var save)) SonService.Save.MethMixers.Add(Id, save = new());
            Save = save; MethMixerRules.Validate(Save, StrainPersistence.Data.Strains);
            // Native renderers, minus footprint tiles and placement arrows, are kept so Update can
            // hide them every frame and only the custom model shows.
            _donor = ((Renderer[])station.GetComponentsInChildren<Renderer>(true)).Where(r => r.GetComponentInParent<FootprintTile>() == null && !GeneticsStations.IsNativePlacementArrow(r)).ToArray();
            MethMixerRegistration.Configure(station); Model = new MethMixerModel(station.transform);
            _sounds = StationAudio.Attach(Model.Root, true);
            var legacy = station.transform.Find("MethMixer_PrefabVisual");
            // The child is deactivated first because Unity's Destroy only takes effect later in
            // the frame.
            if (legacy != null) { legacy.gameObject.SetActive(false); UnityEngine.Object.Destroy(legacy.gameObject); }
            try
            {
                // Saved items are written before the change callbacks are attached and while
                // _restoring is set, so restoring never rewrites the save.
                _restoring = true;
                for (var i = 0; i < Slots.Length; i++)
                {
                    var index = i; var saved = Save.Slots[i];
                    if (saved.Json != null)
                    {
                        // A missing loader or failed load throws. The catch below disposes the
                        // partly built runtime, which also removes the Owners entries already
                        // added, then rethrows.
                        var item = LoadManager.Instance.GetItemLoader(saved.Type)?.LoadItem(saved.Json) ?? throw new InvalidDataException(ModText.T("Could not restore Crank-O-Nator slot ") + i.ToString());
                        // CanRestore is looser than Accepts for slot 0: IDs that TrySavedInput
                        // recognises still restore even if they can no longer be inserted fresh.
                        if (!CanRestore(index, item)) throw new InvalidDataException(ModText.T("Invalid saved Crank-O-Nator input ") + i.ToString());
                        Slots[i].SetStoredItem(item, true);
                        _identities[i] = item.Definition.ID;
                        _quantities[i] = item.Quantity;
                    }
                    Owners.Add(Slots[i].Pointer, (this, i));
                    // index is a per-iteration copy, so each closure reports its own slot rather
                    // than the final loop value.
                    Slots[i].onItemDataChanged = (Il2CppSystem.Action)new Action(() => Changed(index));
                    Slots[i].onItemInstanceChanged = (Il2CppSystem.Action)new Action(() => Changed(index));
                }
            }
            catch { Dispose(); throw; } finally { _restoring = false; }
            // Runs after the slots are filled because it fingerprints their contents.
            try { RestorePreparation(); } catch { Dispose(); throw; }
            Update(0);
        }
        /// <summary>
        /// A null item or definition, or an index outside 0 to SlotCount-1, is rejected.
        /// </summary>
        internal static bool Accepts(int index, ItemInstance? item) => item?.Definition != null && (index switch { 0 => MethMixerItems.TryInput(item.Definition.ID, out _), 1 => item.Definition.ID == "strainonator.glucos", 2 => item.Definition.ID == "strainonator.emptypseudopackage", >= 3 and < MethMixerRules.SlotCount => GeneticsItems.IsIngredient(item.Definition), _ => false });
        private static bool CanRestore(int index, ItemInstance? item) => Accepts(index, item) || (index == 0 && item?.Definition != null && MethMixerItems.TrySavedInput(item.Definition.ID, out _));
        private void Changed(int index)
        {
            // A slot with quantity 0 is treated as empty even if it still holds an instance.
            if (_restoring) return; var live = Slots[index].Quantity > 0 ? Slots[index].ItemInstance : null; var data = live?.GetItemData();
            Save.Slots[index] = new ReGeneSlotSave { Json = data?.GetJson(false), Type = data?.DataType };
            if (index >= 3)
            {
                ReGeneStateRules.OrderChanged(Save.Order, index, _identities[index], live?.Definition.ID);
                if (_identities[index] != live?.Definition.ID || _quantities[index] != (live?.Quantity ?? 0))
                {
                    var removed = _identities[index];
                    // If the old ingredient left, or the same ID dropped in quantity, and no
                    // transaction is busy, the model animates removing it. Otherwise any pending
                    // animation for the slot is cancelled and, while editing, the new item is
                    // queued. For example, 3 of X falling to 2 removes X, and X replaced by Y
                    // cancels, then queues Y.
                    if (removed != null && !ReGeneRuntime.Busy && (live == null || (removed == live.Definition.ID && live.Quantity < _quantities[index]))) Model.RemoveIngredient(index, GeneticsItems.Get(removed));
                    else
                    {
                        Model.CancelIngredient(index);
                        if (live != null && _editing && !ReGeneRuntime.Busy) Model.QueueIngredient(index, live.Definition);
                    }
                }
            }
            _identities[index] = live?.Definition.ID; _quantities[index] = live?.Quantity ?? 0;
            // Only a batch whose inputs are not yet consumed is dropped on a fingerprint change,
            // and preparation stops with it. A running batch is left alone.
            if (Save.Batch is { InputsConsumed: false } prepared && Fingerprint() != prepared.PreparationFingerprint) { Save.Batch = null; _preparing = false; }
            MethMixerPanel.Refresh(this);
        }
        internal void Edit(bool value) { _editing = value; if (!value) Model.SetProcessorEditing(false); Update(0); }
        /// <summary>
        /// Resumes preparation of an already named batch. It requires an unconsumed batch whose
        /// recipe key and fingerprint still match; Update then times the preparation and starts
        /// processing.
        /// </summary>
        internal void Continue()
        {
            var batch = Save.Batch ?? throw new InvalidOperationException(ModText.T("Finish the mixer queue first."));
            if (batch.InputsConsumed) throw new InvalidOperationException(ModText.T("The batch is already processing."));
            if (Plan().Key != batch.RecipeKey || Fingerprint() != batch.PreparationFingerprint) throw new InvalidOperationException(ModText.T("Inputs changed; finish the mixer queue again."));
            _preparing = true; Model.SetProcessorEditing(false);
        }
        /// <summary>
        /// Checks every precondition in order and throws on the first failure with a player-facing
        /// message, which Status shows as its detail. On success it returns the recipe computed
        /// from the current slots.
        /// </summary>
        internal StrainRecord Plan()
        {
            SonTransactions.RequireStationIdle(); SonService.RequireUnlocked();
            if (_naming) throw new InvalidOperationException(ModText.T("Finish naming the mixture first.")); if (Save.Batch is { InputsConsumed: true }) throw new InvalidOperationException(ModText.T("Finish the current Crank-O-Nator batch first."));
            if (Station.NPCUserObject != null) throw new InvalidOperationException(ModText.T("An employee is using this Crank-O-Nator.")); if (Station.CurrentMixOperation != null) throw new InvalidOperationException(ModText.T("This station still has a native mixing operation to finish."));
            if (Station.OutputSlot.Quantity > 0) throw new InvalidOperationException(ModText.T("Collect the previous flask first.")); if (SlotBlocked(Station.OutputSlot, true)) throw new InvalidOperationException(ModText.T("Unlock the output slot."));
            var order = Save.Order; MethMixerRules.Remainders(Slots.Select(s => s.Quantity).ToArray(), order);
            // Checks slot 0, slot 1 and each queued ingredient slot: non-empty, accepted, not
            // blocked and matching every hard filter. The message names the first failing slot.
            foreach (var i in new[] { 0, 1 }.Concat(order)) if (Slots[i].Quantity < 1 || !Accepts(i, Slots[i].ItemInstance) || SlotBlocked(Slots[i], false) || !Slots[i].HardFilters.ToArray().All(f => f.DoesItemMatchFilter(Slots[i].ItemInstance))) throw new InvalidOperationException(ModText.T("Add ") + (i < 2 ? ModText.T(InputLabels[i]) : ModText.T("a mixing ingredient")) + ModText.T(" to its unlocked slot."));
            // The vial settling check only applies before any batch exists.
            if (Model.LoadingIngredient) throw new InvalidOperationException(ModText.T("Wait for the ingredient to enter the processor.")); if (Save.Batch == null && !Model.VialsSettled(Slots[0].Quantity > 0, Slots[1].Quantity > 0)) throw new InvalidOperationException(ModText.T("Wait for the vials to finish moving."));
            MethMixerItems.TryInput(Slots[0].ItemInstance!.Definition.ID, out var input);
            var result = MethMixerRules.Finish(input!, order.Select(i => Slots[i].ItemInstance!.Definition.ID));
            // A full catalogue only blocks a new key; a recipe whose key is already stored still
            // passes.
            if (StrainPersistence.Data.Strains.Count >= StrainRules.MaxStrains && !StrainPersistence.Data.Strains.Any(s => s.Key == result.Key)) throw new InvalidOperationException(ModText.T("Strain catalog is full."));
            return result;
        }
        /// <summary>
        /// For the output slot only the lock and removal lock count; input slots are also blocked
        /// by an add lock.
        /// </summary>
        internal static bool SlotBlocked(ItemSlot slot, bool output) => slot.IsLocked || slot.IsRemovalLocked || (!output && slot.IsAddLocked);
        /// <summary>
        /// When UpdateLocks has forced the output slot locked, the removal flag is read from the
        /// saved original. That way the temporary lock on a finished batch does not stop the
        /// prototype being written.
        /// </summary>
        private bool CanWriteOutput() { var slot = Station.OutputSlot; var locks = _locks.TryGetValue(slot.Pointer, out var value) ? value : (Slot: slot, AddLock: slot.IsAddLocked, RemoveLock: slot.IsRemovalLocked); return slot.Quantity == 0 && !slot.IsLocked && !locks.RemoveLock; }
        /// <summary>
        /// Returns readiness, a detail message and short screen text. The order of checks sets
        /// priority: transaction block, naming, batch state, unlock, the two inputs, the queue,
        /// then a full Plan.
        /// </summary>
        internal (bool Ready, string Detail, string Status) Status()
        {
            if (SonTransactions.StationBlockReason is { } fault) return (false, fault, SonTransactions.Faulted || ReGeneRuntime.Faulted ? ModText.T("SAVE BLOCKED") : ModText.T("PLEASE WAIT"));
            if (_naming) return (false, ModText.T("Name the mixture."), ModText.T("NAME MIX"));
            if (Save.Batch is { } b)
            {
                if (!b.InputsConsumed)
                {
                    if (_preparing) return (false, "Preparing", "PREPARING");
                    try { Plan(); return (true, "", "CONTINUE"); }
                    catch (Exception ex) { return (false, ex.Message, ModText.T("NOT READY")); }
                }
                if (b.OutputCommitted) return (false, ModText.T("Collect the prototype flask."), "COLLECT");
                // Remaining time is clamped at zero, rounded up to whole seconds and formatted as
                // mm:ss. For example, Duration 90 and Elapsed 30.2 leave 59.8, which becomes 60
                // and shows 01:00.
                var remaining = TimeSpan.FromSeconds(Math.Ceiling(Math.Max(0, b.Duration - b.Elapsed))).ToString(@"mm\:ss"); return (false, remaining, remaining);
            }
            if (!SonService.Unlocked) return (false, ModText.T("Complete Manny's introduction and register in SON first."), ModText.T("SON LOCKED"));
            for (var i = 0; i < 2; i++) if (Slots[i].Quantity < 1 || !Accepts(i, Slots[i].ItemInstance)) return (false, ModText.T("Add ") + ModText.T(InputLabels[i]) + ModText.T(" to its unlocked slot."), ModText.T("LOAD INPUTS"));
            if (Save.Order.Count == 0) return (false, ModText.T("Add mixing ingredients to the processor."), ModText.T("LOAD MIXERS"));
            try { Plan(); return (true, "", ModText.T("READY")); } catch (Exception ex) { return (false, ex.Message, ModText.T("NOT READY")); }
        }
        /// <summary>
        /// SHA-256 hex of the queue order plus each slot's item JSON. Empty slots give an empty
        /// field, and so does slot 2 unless includeLegacyPackage is set. Order [3,4] yields "3,4:"
        /// followed by the slot JSONs joined with "|".
        /// </summary>
        internal string Fingerprint(bool includeLegacyPackage = false)
            => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join(",", Save.Order) + ":" + string.Join("|", Slots.Select((s, i) => i == 2 && !includeLegacyPackage || s.Quantity <= 0 ? "" : s.ItemInstance?.GetItemData().GetJson(false) ?? "")))));
        /// <summary>
        /// A saved fingerprint is accepted in either form, with or without slot 2, and is then
        /// rewritten to the current form. A batch whose input ID is no longer recognised is
        /// dropped.
        /// </summary>
        private void RestorePreparation()
        {
            if (Save.Batch is not { InputsConsumed: false } batch) return; var current = Fingerprint();
            if (current != batch.PreparationFingerprint && Fingerprint(true) != batch.PreparationFingerprint) throw new InvalidDataException(ModText.T("Crank-O-Nator preparation does not match its saved inputs."));
            batch.PreparationFingerprint = current;
            if (!MethMixerItems.TryInput(batch.InputId, out _)) Save.Batch = null;
        }
        /// <summary>
        /// Empties slot 2 inside an Exchange whose rollback puts back the copy taken beforehand. It
        /// is skipped when the slot is empty or blocked.
        /// </summary>
        private void RetireLegacyPackage()
        {
            var slot = Slots[2]; if (slot.Quantity == 0 || SlotBlocked(slot, false)) return;
            if (!Accepts(2, slot.ItemInstance)) throw new InvalidDataException(ModText.T("Invalid retired Crank-O-Nator input."));
            var before = slot.ItemInstance.GetCopy(slot.Quantity);
            ReGeneRuntime.Exchange(() => { Put(slot, null); ReGeneRuntime.Verify(slot, null); }, () => { Put(slot, before); ReGeneRuntime.Verify(slot, before); });
        }
        internal void FreezeNaming(bool value) { _naming = value; UpdateLocks(); }
        /// <summary>
        /// Rechecks the recipe key and the fingerprint captured when naming began, then stores the
        /// strain and creates the batch. MixerId is the last queued ingredient.
        /// </summary>
        internal void Commit(StrainRecord record, string fingerprint)
        {
            if (Plan().Key != record.Key || Fingerprint() != fingerprint) throw new InvalidOperationException(ModText.T("Inputs changed while naming; try again."));
            record = StrainPersistence.Add(record); MethMixerItems.Ensure(record); MethMixerAccess.Track(record);
            var ingredients = Save.Order.Select(i => Slots[i].ItemInstance!.Definition.ID).ToArray();
            // Duration is read from settings now, so later settings changes do not alter this
            // batch.
            Save.Batch = new MethMixerBatch { RecipeKey = record.Key, InputId = Slots[0].ItemInstance!.Definition.ID, MixerId = ingredients[^1], MixerIds = ingredients, InputsConsumed = false, PreparationFingerprint = fingerprint, Duration = SonService.Settings.MethMixerProcessingSeconds };
            _preparing = true; Model.SetProcessorEditing(false); SonProgressionHooks.Safe(() => SonProgression.NotifyStep("meth.queue.finished", StrainKind.Meth)); SonProgressionHooks.Safe(() => SonProgression.NotifyStep("meth.named", StrainKind.Meth));
            MethMixerItems.RefreshIcons(); Update(0);
        }
        private void StartProcessing(MethMixerBatch batch)
        {
            if (batch.InputsConsumed || Plan().Key != batch.RecipeKey || Fingerprint() != batch.PreparationFingerprint) throw new InvalidOperationException(ModText.T("Inputs changed before processing; finish the mixer queue again."));
            // Copies of every slot's contents are taken for the rollback and for building the
            // reduced stacks.
            var before = Slots.Select(s => s.Quantity > 0 ? s.ItemInstance.GetCopy(s.Quantity) : null).ToArray();
            // Gives the quantity left in each slot after consumption. A slot left with 0 is
            // cleared, and one left with 2 gets a copy of 2 units.
            var remaining = MethMixerRules.Remainders(Slots.Select(s => s.Quantity).ToArray(), Save.Order);
            var order = Save.Order.ToArray(); _restoring = true;
            try
            {
                ReGeneRuntime.Exchange(() =>
                {
                    // Each slot is rewritten and verified in turn. InputsConsumed is set only
                    // after all of them succeed.
                    foreach (var i in new[] { 0, 1 }.Concat(order)) { var replacement = remaining[i] == 0 ? null : before[i]!.GetCopy(remaining[i]); Put(Slots[i], replacement); ReGeneRuntime.Verify(Slots[i], replacement); }
                    batch.InputsConsumed = true;
                }, () =>
                {
                    var failures = new List<Exception>();
                    // Rollback tries every slot even if some fail, then reports all errors
                    // together.
                    foreach (var i in new[] { 0, 1 }.Concat(order)) { try { Put(Slots[i], before[i]); ReGeneRuntime.Verify(Slots[i], before[i]); } catch (Exception ex) { failures.Add(ex); } }
                    batch.InputsConsumed = false;
                    if (failures.Count > 0) throw new AggregateException(failures);
                });
            }
            finally { _restoring = false; _preparing = false; Save.Order = order.Where(i => Slots[i].Quantity > 0).ToList();
                for (var i = 0; i < Slots.Length; i++) { var item = Slots[i].Quantity > 0 ? Slots[i].ItemInstance : null; var data = item?.GetItemData(); Save.Slots[i] = new ReGeneSlotSave { Json = data?.GetJson(false), Type = data?.DataType }; _identities[i] = item?.Definition.ID; _quantities[i] = item?.Quantity ?? 0; } }
            // captured gives each lambda its own step value.
            foreach (var step in new[] { "meth.load.base", "meth.load.glucos", "meth.load.ingredient" }) { var captured = step; SonProgressionHooks.Safe(() => SonProgression.NotifyStep(captured, StrainKind.Meth)); }
            SonProgressionHooks.Safe(() => SonProgression.NotifyStep("meth.start", StrainKind.Meth));
        }
        /// <summary>
        /// WriteReserved receives the current lock flags, a setter to change them and the write
        /// itself. The stored item is a GetCopy of item at its full quantity.
        /// </summary>
        private static void Put(ItemSlot slot, ItemInstance? item) => SonSampleRules.WriteReserved(slot.IsAddLocked, slot.IsRemovalLocked, (add, remove) => { slot.SetIsAddLocked(add); slot.SetIsRemovalLocked(remove); }, () => { if (item == null) slot.ClearStoredInstance(true); else slot.SetStoredItem(item.GetCopy(item.Quantity), true); });
        private void UpdateLocks()
        {
            var blocked = SonTransactions.StationBlockReason != null || StrainPersistence.Failed || !SonService.Ready;
            foreach (var slot in Slots.Append(Station.OutputSlot))
            {
                // The output slot is held locked while a batch has consumed its inputs but not yet
                // written its output.
                var finished = slot.Pointer == Station.OutputSlot.Pointer && Save.Batch is { InputsConsumed: true, OutputCommitted: false };
                if (blocked || finished)
                { _locks.TryAdd(slot.Pointer, (slot, slot.IsAddLocked, slot.IsRemovalLocked)); slot.SetIsAddLocked(true); slot.SetIsRemovalLocked(true); }
                else if (_locks.Remove(slot.Pointer, out var original)) { slot.SetIsAddLocked(original.AddLock); slot.SetIsRemovalLocked(original.RemoveLock); }
            }
        }
        private void Update(float delta)
        {
            // Slot 2 is only cleared while nothing blocks transactions and persistence is healthy.
            if (SonTransactions.StationBlockReason == null && !StrainPersistence.Failed && SonService.Ready) RetireLegacyPackage();
            var batch = Save.Batch;
            if (batch != null && SonTransactions.StationBlockReason == null && !StrainPersistence.Failed && SonService.Ready)
            {
                if (!batch.InputsConsumed)
                {
                    // The last argument tells Prepare to hold the timer while not preparing or
                    // while game time is stopped.
                    MethMixerRules.Prepare(batch, delta, !_preparing || Time.timeScale <= 0);
                    if (_preparing && Time.timeScale > 0 && batch.PreparationElapsed >= MethMixerRules.PreparationDuration && Model.ProcessorClosed)
                        try
                        { StartProcessing(batch); }
                        catch { _preparing = false; throw; }
                }
                else MethMixerRules.Advance(batch, delta, Time.timeScale <= 0);
                // The output is written once, only after the full duration and only into an empty
                // slot that is not removal-locked.
                if (batch.InputsConsumed && batch.Elapsed >= batch.Duration && !batch.OutputCommitted && CanWriteOutput())
                {
                    // Single throws if the recipe key is missing or stored more than once.
                    var recipe = StrainPersistence.Data.Strains.Single(s => s.Key == batch.RecipeKey); MethMixerItems.Ensure(recipe);
                    var output = new QualityItemInstance(GeneticsItems.Get(MethMixerItems.PrototypeId(recipe)), 1, EQuality.Standard);
                    ReGeneRuntime.Exchange(() => { Put(Station.OutputSlot, output); ReGeneRuntime.Verify(Station.OutputSlot, output); batch.OutputCommitted = true; }, () => { Put(Station.OutputSlot, null); ReGeneRuntime.Verify(Station.OutputSlot, null); batch.OutputCommitted = false; });
                    SonProgressionHooks.Safe(() => SonProgression.NotifyStep("meth.ready", StrainKind.Meth));
                }
                // Once the committed output is collected the batch ends. The local is also cleared
                // so this frame renders the idle state.
                if (batch.OutputCommitted && Station.OutputSlot.Quantity == 0) { Save.Batch = null; batch = null; }
            }
            UpdateLocks(); var input = batch?.InputId ?? Slots[0].ItemInstance?.Definition.ID;
            Model.Render(batch == null ? 0 : MethMixerRules.AnimationTime(batch), 24, batch != null && !batch.OutputCommitted, batch?.OutputCommitted == true, Slots[0].Quantity > 0, Slots[1].Quantity > 0, false, batch is { PreparationFingerprint: "" } ? batch.MixerId : null, MethMixerModel.Red, input?.EndsWith(".methprototype", StringComparison.Ordinal) == true || input?.EndsWith(".methflask", StringComparison.Ordinal) == true);
            Model.SetStatus(Station.Clock.ScreenText.font, Status().Status);
            // The bitmask sets bit 0 for the base input, bit 1 for Glucos and bit 2 for the
            // output. Both inputs and no output give 3.
            _sounds?.Update(StationSoundRules.Crank(batch == null ? 0 : MethMixerRules.AnimationTime(batch), batch is { OutputCommitted: false }), batch?.OutputCommitted == true, (ulong)((Slots[0].Quantity > 0 ? 1 : 0) | (Slots[1].Quantity > 0 ? 2 : 0) | (Station.OutputSlot.Quantity > 0 ? 4 : 0)), SonTransactions.StationBlockReason != null, Model.LoadingIngredient);
            // Native renderers and the stored-item visuals are hidden every frame, since the
            // native station can re-enable or spawn them.
            foreach (var renderer in _donor) if (renderer != null) renderer.enabled = false;
            foreach (var visualizer in new[] { Station.InputVisuals, Station.OutputVisuals })
                foreach (var stored in visualizer.activeStoredItems.Values)
                    foreach (var item in stored)
                        if (item != null)
                            foreach (var renderer in item.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            MethMixerPanel.Refresh(this);
        }
        /// <summary>
        /// Reuses the cached runtime only if it still wraps the same native object. Otherwise the
        /// stale one is disposed and a fresh one is built and registered.
        /// </summary>
        internal static MethMixerRuntime Get(MixingStation station)
        {
            if (!SonService.Ready || !MethMixerRegistration.IsStation(station)) throw new InvalidOperationException(ModText.T("Crank-O-Nator is not ready."));
            var id = GeneticsStations.GuidFor(station);
            if (Stations.TryGetValue(id, out var runtime))
            {
                if (runtime.Station != null && runtime.Station.Pointer == station.Pointer) return runtime;
                runtime.Dispose(); Stations.Remove(id);
            }
            runtime = new MethMixerRuntime(station); Stations.Add(id, runtime); return runtime;
        }
        internal static bool Occupied(BuildableItem? item)
        {
            if (!MethMixerRegistration.IsStation(item)) return false;
            // Before the service is ready a station counts as occupied. With no saved batch or
            // items it falls back to the native product, mixer and output slots; otherwise it is
            // occupied.
            if (!SonService.Ready) return true; if (!SonService.Save.MethMixers.TryGetValue(item!.GUID.ToString(), out var save) || save.Batch == null && !save.Slots.Any(s => s.Json != null)) { var station = item.TryCast<MixingStation>(); return station != null && (station.ProductSlot.Quantity > 0 || station.MixerSlot.Quantity > 0 || station.OutputSlot.Quantity > 0); } return true;
        }
        internal static void TickAll()
        {
            MethMixerNaming.Tick();
            // Iterates a snapshot because disposing removes entries. Errors are logged only when
            // the message differs from the previous one, so a repeating failure does not flood the
            // log.
            foreach (var runtime in Stations.Values.ToArray()) if (runtime.Station == null || runtime.Station.IsDestroyed) { runtime.Dispose(); Stations.Remove(runtime.Id); }
                else try { runtime.Update(Time.deltaTime); runtime._failure = null; } catch (Exception ex) { if (runtime._failure != ex.Message) BrateVoMod.Log.Error($"Crank-O-Nator: {ex}"); runtime._failure = ex.Message; }
        }
        public void Dispose()
        {
            // Repeated calls do nothing. Callbacks are detached and forced locks restored, and a
            // failed restore is logged without stopping the rest.
            if (_disposed) return; _disposed = true; MethMixerPanel.Detach(this);
            foreach (var slot in Slots) { Owners.Remove(slot.Pointer); slot.onItemDataChanged = null; slot.onItemInstanceChanged = null; }
            foreach (var original in _locks.Values) { try { original.Slot.SetIsAddLocked(original.AddLock); original.Slot.SetIsRemovalLocked(original.RemoveLock); } catch (Exception ex) { BrateVoMod.Log.Warning($"Crank-O-Nator cleanup: {ex.Message}"); } }
            _locks.Clear(); _sounds?.Dispose(); Model.Dispose();
        }
        internal static void Clear()
        {
            MethMixerNaming.Clear(); MethMixerPanel.Hide(); foreach (var runtime in Stations.Values) runtime.Dispose(); Stations.Clear(); Owners.Clear();
        }
        /// <summary>
        /// A true return means the slot was handled and accepts holds the decision; false means the
        /// slot is not one of this runtime's. Slots owned by the native station are handled and
        /// rejected.
        /// </summary>
        internal static bool Filter(ItemSlot slot, ItemInstance item, out bool accepts)
        {
            accepts = false; if (MethMixerRegistration.IsStation(slot.SlotOwner?.TryCast<MixingStation>())) return true; if (!Owners.TryGetValue(slot.Pointer, out var owner)) return false;
            var runtime = owner.Runtime;
            // A slot already in the queue, or any slot below 3, is always open. A new ingredient
            // slot opens only while queued count plus the input's declared ingredients stays under
            // 16: 10 plus 5 is open, 11 plus 5 is not.
            var capacityOpen = owner.Index < 3 || runtime.Save.Order.Contains(owner.Index) || runtime.Save.Order.Count + (MethMixerItems.TryInput(runtime.Slots[0].ItemInstance?.Definition.ID, out var declaredInput) ? declaredInput!.Ingredients.Length : 0) < 16;
            // Slot 2 never accepts, and no slot accepts while a running batch awaits its output.
            if (owner.Index != 2 && SonTransactions.StationBlockReason == null && SonService.Unlocked && capacityOpen && runtime.Save.Batch is not { InputsConsumed: true, OutputCommitted: false } && Accepts(owner.Index, item)) accepts = slot.HardFilters.ToArray().All(f => f.DoesItemMatchFilter(item)); return true;
        }
    }
}
