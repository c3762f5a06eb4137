using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.Trash;
using S1API.Interaction;
using UnityEngine;
namespace BrateVo;

// One player-owned physical mixer. Static maps only forward native slot events.
// MarryJane and Coke share mechanics; shared identities and material keys are
// both namespaced by the station identity.
internal sealed partial class ReGeneRuntime : IDisposable
{
    internal readonly MixingStation Station;
    internal readonly ReGeneSave Save;
    internal readonly ReGeneModel Model;
    internal readonly string Id;
    private readonly StationAudio _sounds;
    private readonly Renderer[] _donor;
    private bool _restoring, _disposed, _editing, _naming, _cancelPreparation;
    private string _seedId, _failure;
    /// <summary>
    /// One slot per protocol index, including the output index.
    /// </summary>
    internal readonly ItemSlot[] Slots = Enumerable.Range(0, ReGeneStateRules.SlotCount).Select(_ => new ItemSlot()).ToArray();
    /// <summary>
    /// Keyed by native pointer, this holds each slot's add and removal flags from before this
    /// runtime first locked it.
    /// </summary>
    private readonly Dictionary<nint, (ItemSlot Slot, bool Add, bool Remove)> _locks = new();
    private readonly StationInputLocks _inputLocks = new();
    private bool _preparationActive = true;
    /// <summary>
    /// Last seen identity and quantity per slot. Changed compares against them to tell a removal or
    /// decrement from a replacement.
    /// </summary>
    private readonly string[] _identities = new string[ReGeneStateRules.SlotCount];
    private readonly int[] _quantities = new int[ReGeneStateRules.SlotCount];
    private InteractionPrompt _trashPrompt;
    /// <summary>
    /// Static, so one exchange on any station blocks exchanges on all of them. Faulted is set only
    /// by a failed rollback and cleared only by Clear.
    /// </summary>
    internal static bool Busy { get; private set; }
    internal static bool Faulted { get; private set; }
    internal string ReservationNotice { get; private set; }
    internal bool CancellationPending => _cancelPreparation;
    internal bool Editing => _editing;
    /// <summary>
    /// Runtimes by station GUID, and slot owners by native slot pointer.
    /// </summary>
    private static readonly Dictionary<string, ReGeneRuntime> Stations = new();
    private static readonly Dictionary<nint, (ReGeneRuntime Runtime, int Index)> SlotOwners = new();
    internal bool Coke => Station.ItemInstance?.Definition.ID == "strainonator.cokeonator";
    internal string Name => Coke ? "Coke-O-Nator" : "MarryJane-O-Nator";
    internal string RequiredReagentId => Coke ? "strainonator.snowcap" : "strainonator.maryjane";
    internal string RequiredReagentName => SonIds.ReagentName(RequiredReagentId);
    // An aged batch names the base that was actually reserved. This keeps the
    // panel, refund, prototype and assembly on one chemical even if the loose
    // input disappears before processing finishes.
    internal string ReagentId => Save.Batch?.ReagentId ?? Slots[2].ItemInstance?.Definition.ID ??
        RequiredReagentId;
    internal string ReagentName => SonIds.ReagentName(ReagentId);
    // Lets station panels show waiting state before Apply starts saving.
    // Naming acceptance causes the panel to refresh in that same case.
    internal static bool Saving => SonTransactions.Saving || SaveManager.Instance?.IsSaving == true;

    /// <summary>
    /// Builds the runtime for one station: it adopts or creates the saved entry, restores saved
    /// slots, then subscribes to slot events.
    /// </summary>
    private ReGeneRuntime(MixingStation station)
    {
        Station = station;
        Id = GeneticsStations.GuidFor(station);
        // The save entry is created on first sight so that later slot writes always have a target.
        if (!SonService.Save.ReGeneStations.TryGetValue(Id, out var s))
            SonService.Save.ReGeneStations.Add(Id,
                s = new ReGeneSave());
        Save = s;
        ReGeneStateRules.Validate(Save, StrainPersistence.Data.Strains);
        // Captured before attaching the mod's procedural child. This prevents
        // a listener from hosting the donor fill and tracking itself later.
        _donor = station.GetComponentsInChildren<Renderer>(true)
            .Where(renderer => renderer.GetComponentInParent<FootprintTile>() == null)
            .ToArray();
        ReGeneRegistration.Configure(station, Coke);
        Model = new ReGeneModel(station.transform, Coke);
        _sounds = StationAudio.Attach(Model.Root, false);
        // Replace Prefab A's temporary initialization placeholder with the
        // runtime processor. No imported model is hosted in the station tree.
        var visual = station.transform.Find("ReGene_PrefabVisual");
        // Deactivated first because Destroy only takes effect at the end of the frame.
        if (visual != null) { visual.gameObject.SetActive(false); UnityEngine.Object.Destroy(visual.gameObject); }
        try
        {
            // Slot events are muted while restoring; this runtime is not
            // subscribed yet, so nothing belongs hidden in the station object.
            _restoring = true;
            for (var i = 0; i < Slots.Length; i++)
            {
                // Copied because the loop variable is shared, so every callback would otherwise
                // see the final index.
                var index = i;
                var saved = Save.Slots[i];
                if (saved.Json != null)
                {
                    var item = Singleton<LoadManager>.Instance.GetItemLoader(saved.Type)?.LoadItem(saved.Json);
                    if (item == null)
                        throw new InvalidDataException(ModText.T("Could not restore MarryJane-O-Nator input slot ") + i);
                    if (!Accepts(i, item))
                        throw new InvalidDataException(ModText.T("Invalid saved MarryJane-O-Nator input slot ") + i);
                    // Preserve age and timestamps across save, quit and reload.
                    Slots[i].SetStoredItem(item, true);
                    _identities[i] = item.Definition.ID;
                    _quantities[i] = item.Quantity;
                }
                // Add throws on a pointer that is already mapped, which aborts construction.
                SlotOwners.Add(Slots[i].Pointer, (this, i));
                Slots[i].onItemDataChanged = new Action(() => Changed(index));
                Slots[i].onItemInstanceChanged = new Action(() => Changed(index));
            }
            // Trash is the explicit camera-visible submission action. Hover-only
            // pickup entries are too easy to miss and additionally randomize prompt priority.
            var trash = new GameObject("ReGene_TrashPickup");
            trash.transform.SetParent(Model.Node("Seed_Vial_Item"), false);
            var trashCollider = trash.AddComponent<BoxCollider>();
            trashCollider.center = new(0, 0.1f, 0);
            trashCollider.size = new(0.085f, 0.22f, 0.085f);
            trashCollider.isTrigger = true;
            _trashPrompt = InteractionPrompt.CreateBuilder(trash)
                .WithMessage(ModText.T("Remove empty seed vial"))
                .WithRange(2.5f).WithPriority(5).WithState(InteractionPromptState.Hidden)
                .OnInteractionStarted(ReleaseTrash).Build();
        }
        catch { Dispose(); throw; }
        finally { _restoring = false; }
        // This runs after the restore flag is cleared.
        Update(0);   // Render vanilla inputs before the first freeze frame.
    }

    /// <summary>
    /// Returns the live runtime for a station, creating it on demand. It is registered only once
    /// construction succeeds.
    /// </summary>
    internal static ReGeneRuntime Get(MixingStation station)
    {
        if (!SonService.Ready || !ReGeneRegistration.IsStation(station))
            throw new InvalidOperationException(ModText.T("MarryJane-O-Nator is not ready."));
        string id = GeneticsStations.GuidFor(station);
        if (Stations.TryGetValue(id, out var runtime))
        {
            // Matching the GUID alone is not enough. The native object must also be the same.
            if (runtime.Station != null && runtime.Station.Pointer == station.Pointer)
                return runtime;
            // The station's root can be replaced by its visual child on load.
            // MonoBehaviour identity becomes invalid even though its scene GUID
            // is stable; release the stale runtime's slot subscriptions first.
            runtime.Dispose();
            Stations.Remove(id);
        }
        runtime = new ReGeneRuntime(station);
        Stations.Add(id, runtime);
        return runtime;
    }

    // Custom panels can receive slot callbacks before Adapter has updated and
    // rebound the station runtime after a scene load. Never activate
    // ReGeneStations[id]; that belongs only to ReGeneRuntime.Get.
    internal static bool FindSlot(ItemSlot slot, out ReGeneRuntime runtime, out int index)
    {
        if (SlotOwners.TryGetValue(slot.Pointer, out var owner))
        { runtime = owner.Runtime; index = owner.Index; return true; }
        runtime = null; index = -1; return false;
    }
    internal static bool Accepts(int index, ItemInstance item)
    {
        // Operation drain, native slot drain, and native prompt textures
        // may callback with a destroyed item wrapper shortly before activity
        // settles. Treat any invalid wrapper as an empty compatibility probe.
        if (item?.Definition == null) return false;
        // Every index above the reagent, including the output index, uses the ingredient check.
        return index switch
        {
            0 => ReGeneItems.TryPrepared(item.Definition.ID, out _),
            1 => item.Definition.ID == "strainonator.emptyseedvial",
            2 => SonIds.IsSeedReagent(item.Definition.ID),
            _ => GeneticsItems.IsIngredient(item.Definition)
        };
    }

    // The item family is not enough once the refinery is wired to exactly one
    // station. Reject Snow Cap in MarryJane-O-Nator and Refined Spirit Blend in
    // Coke-O-Nator instead of carrying a nonexistent reagent through animation.
    internal bool AcceptsInput(int index, ItemInstance item) =>
        Accepts(index, item) && (index != 2 || item.Definition.ID == RequiredReagentId);

    private void Changed(int index)
    {
        if (_restoring) return;
        // A slot with zero quantity is treated as empty even if it still holds an instance.
        ItemInstance item = Slots[index].Quantity > 0 ? Slots[index].ItemInstance : null;
        // The save mirrors each slot on every change, so a reload restores exactly what the slot
        // held.
        Save.Slots[index] = new() { Json = item?.GetItemData().GetJson(false), Type = item?.GetItemData().DataType };
        // Only ingredient slots take part in the order and the processor queue.
        if (index >= 3)
        {
            ReGeneStateRules.OrderChanged(Save.Order, index, _identities[index], item?.Definition.ID);
            if (_identities[index] != (item?.Definition.ID) || _quantities[index] != (item?.Quantity ?? 0))
            {
                // A removal or a decrement of the same ingredient changes only
                // gauge presentation; the model has already committed the exchange.
                // Scripted registry writes and a different ingredient still
                // clear the queue and resynchronize from scratch.
                string old = _identities[index];
                // A removal or a same-item decrement outside an exchange animates out. Any other
                // change cancels the queued entry, and it is requeued only when no exchange is
                // running.
                if (old != null && !Busy && (item == null || old == item.Definition.ID && item.Quantity < _quantities[index]))
                    Model.RemoveIngredient(index, GeneticsItems.Get(old));
                else
                {
                    Model.CancelIngredient(index);
                    // Event-time validation was forward-only and could queue a
                    // scripted or impossible item. Always rebuild the model
                    // from the accepted slot's current state and scale.
                    if (item != null && !Busy)
                        Model.QueueIngredient(index, item.Definition);
                }
            }
        }
        // Updated after the comparison above, which needs the previous values.
        _identities[index] = item?.Definition.ID;
        _quantities[index] = item?.Quantity ?? 0;
        ReGenePanel.Dirty(this);
    }
    internal void Edit(bool value)
    {
        _editing = value;
        // Interact and Escape both move the processor while this flag is true.
        // It must converge whenever edit mode closes, including while locked.
        if (!value) Model.SetProcessorEditing(false);
        Update(0);
    }
    internal void FreezeNaming(bool value)
    { _naming = value; Update(0); }

    // Canceling is a preparation action, not an interrupted mix. It tries
    // first to return untouched reserved source lots, then only native-safe
    // residual inputs. Updating the receipt is the commit point: a failed
    // exchange keeps the reservation instead of deleting physical inputs.
    internal bool CancelPreparation()
    {
        // With no batch, or once processing has begun, there is nothing to return.
        if (!ReGeneStateRules.BeforeProcessing(Save.Batch)) { _cancelPreparation = false; return false; }
        var batch = Save.Batch;
        // Without a receipt there is no record of the exact lots to give back.
        if (batch.Inputs == null) { _cancelPreparation = false; ReservationNotice = ModText.T("Older batch: exact refund unavailable. Continue to finish."); return false; }
        // This stays true on failure, so Update retries it whenever no session is viewing this
        // station.
        _cancelPreparation = true;
        _preparationActive = false;
        if (ReGeneSession.Runtime == this) ReGeneSession.Clear();
        try
        {
            // The entitlement is still owned by the complete-success boundary.
            // All exchanges below are restore-only compensation: they must not
            // enter that boundary's callback or leave cancellation half-done.
            SonTransactions.RequireStationIdle();
            InventoryExchange.RequireReady();
            if (!SonService.Ready || _disposed || _naming || Station.CurrentMixOperation != null || Station.NPCUserObject != null)
                throw new InvalidOperationException(ModText.T("Station inputs cannot be returned yet."));
            ReGeneStateRules.Validate(Save, StrainPersistence.Data.Strains);
            var recipe = StrainPersistence.Data.Strains.Single(s => s.Key == batch.RecipeKey);
            if (batch.Inputs.Order.Length != recipe.Ingredients.Length)
                throw new InvalidDataException(ModText.T("Reserved ingredients do not match this recipe."));
            // Kept for the rollback, which puts the order back exactly as it was.
            var remainingOrder = Save.Order.ToArray();
            SyncInputLocks();
            StationInputReservation.Restore(batch.Inputs, Slots, (k, item) => Accepts(k, item),
                Exchange, () =>
                {
                    // Reserved ingredients come first in their original order, followed by the
                    // rest. Reserved [3,5] and remaining [5,7] give [3,5,7].
                    Save.Order = batch.Inputs.Order.Concat(remainingOrder.Where(i => !batch.Inputs.Order.Contains(i))).ToList();
                    Save.Batch = null;
                }, () =>
                {
                    Save.Order = remainingOrder.ToList();
                    Save.Batch = batch;
                }, i => _inputLocks.OwnsAdd(Slots[i]));
            SyncInputLocks();
            _cancelPreparation = false;
            ReservationNotice = null;
            foreach (int i in batch.Inputs.Order) Model.CancelIngredient(i);
            ReGenePanel.Dirty(this);
            return true;
        }
        catch (Exception ex) { ReservationNotice = ex.Message; return false; }
    }

    /// <summary>
    /// Checks every precondition for starting a cycle without changing anything and returns the
    /// record the inputs would produce. Commit calls it again.
    /// </summary>
    internal StrainRecord Plan()
    {
        // Operation, personal and shared finalization are three owners. Before
        // consuming a salable dose, prove the commit boundary is quiescent.
        SonTransactions.RequireStationIdle();
        SonService.RequireUnlocked();
        if (Busy || Faulted || Saving || Save.Batch != null ||
            Station.CurrentMixOperation != null || Station.NPCUserObject != null)
            throw new InvalidOperationException(ModText.F(
                $"The {Name} is busy."));
        if (Model.LoadingIngredient)
            throw new InvalidOperationException(
                ModText.T("Wait for the ingredient to enter the processor."));
        // Vanilla output occupies the machine from min remaining through
        // metal-rod arrival. Require its completed gameplay state too.
        if (Station.OutputSlot.Quantity != 0)
            throw new InvalidOperationException(ModText.T("Collect the previous prototype."));
        if (Station.OutputSlot.IsLocked || Station.OutputSlot.IsRemovalLocked)
            throw new InvalidOperationException(ModText.T("The output dock is locked."));
        if (!ReGeneItems.TryPrepared(Slots[0].ItemInstance?.Definition.ID, out StrainRecord seed))
            throw new InvalidOperationException(
                ModText.T("Add a prepared supplier seed vial."));
        // The native refinery dispenser can spawn one bottle while another is
        // still in this storage dock. Refuse ambiguity before consuming either.
        if (Slots[2].Quantity > 0 && !AcceptsInput(2, Slots[2].ItemInstance))
            throw new InvalidOperationException(ModText.F(
                $"Use {RequiredReagentName} in {Name}. Remove the other bottle first."));
        // Validate both shared and ingredient inputs for one station occupant.
        foreach (int i in new[] { 0, 1, 2 }.Concat(Save.Order))
        {
            if (Slots[i].IsLocked || Slots[i].IsAddLocked ||
                Slots[i].IsRemovalLocked || Slots[i].Quantity < 1 ||
                !AcceptsInput(i, Slots[i].ItemInstance))
                throw new InvalidOperationException(ModText.F(
                    $"Complete the unlocked seed, vial, {RequiredReagentName}, and ingredient inputs."));
        }
        if (!Model.VialsSettled(Slots[0].Quantity > 0, Slots[1].Quantity > 0))
            throw new InvalidOperationException(
                ModText.T("Wait for the vials to finish moving."));
        // A MarryJane seed maps to the weed input and any other kind to the coca input. Finish
        // maps these back to Regular or Rare.
        ReGeneRecipePlan plan = ReGeneRules.Finish(seed.Kind == StrainKind.MarryJane ? ReGeneInputKind.PreparedWeedSeedVial : ReGeneInputKind.PreparedCocaSeedVial,
            seed.BaseId,
            Save.Order.Select(i => Slots[i].ItemInstance.Definition.ID),
            Slots[0].Quantity, Slots[1].Quantity, Slots[2].Quantity,
            SonService.Settings);
        StrainRecord record = seed with { Ingredients = plan.OrderedIngredients };
        // A full catalog rejects only a new key. Re-making an existing strain is still allowed.
        if (StrainPersistence.Data.Strains.Count >= StrainRules.MaxStrains &&
            !StrainPersistence.Data.Strains.Any(s => s.Key == record.Key))
            throw new InvalidOperationException(ModText.T("Strain catalog is full."));
        return record;
    }
    /// <summary>
    /// Any change to the order or to a slot's serialized item, quantity included, changes this
    /// string.
    /// </summary>
    internal string Fingerprint() => string.Join("|", Save.Order) + ":" +
        string.Join("|", Slots.Select(s => s.ItemInstance?.GetItemData().GetJson(false) ?? ""));
    /// <summary>
    /// Starts a cycle only if the inputs still match what was planned and fingerprinted when naming
    /// began.
    /// </summary>
    internal void Commit(StrainRecord record, string fingerprint)
    {
        if (Plan().Key != record.Key || Fingerprint() != fingerprint)
            throw new InvalidOperationException(
                ModText.T("Inputs changed while naming. Finish again."));
        // The stored record replaces the argument before any inventory changes.
        record = StrainPersistence.Add(record);
        ReGeneItems.Ensure(record);
        var indices = new[] { 0, 1, 2 }.Concat(Save.Order).ToArray();
        // These copies are taken before reservation. The rollback writes them back and verifies
        // each slot against them.
        var snapshots = indices.Select(i => Slots[i].ItemInstance.GetCopy()).ToArray();
        var order = Save.Order.ToArray();
        // Index 0 of the snapshots is the seed slot.
        string inputId = snapshots[0].Definition.ID;
        Exchange(() => ReserveBatch(record, inputId, indices, snapshots), () =>
        {
            for (int k = 0; k < indices.Length; k++)
            {
                Slots[indices[k]].SetStoredItem(snapshots[k], true);
                Verify(Slots[indices[k]], snapshots[k]);
            }
            Save.Order = order.ToList();
            Save.Batch = null;
        });
        // First mix spends the refinery's still-running input tutorial. Then
        // the real processing prompt makes the mixing tutorial reachable.
        RefineryRules.Recover(
            (step, ex) => BrateVoMod.Log.Warning(
                "MarryJane-O-Nator " + step + ": " + ex.Message),
            ("input tutorial",
             () => SonProgression.NotifyStep("machine.inputs", record.Kind)),
            ("mixing tutorial",
             () => SonProgression.NotifyStep("mixing.finished", record.Kind)));
        _preparationActive = true;
        _editing = false;
        // All four doors close. The processor phase does not advance until they report closed.
        foreach (int door in Enumerable.Range(0, 4)) Model.Door(door, false);
        Update(0);
    }
    // One of each reserved input leaves its slot and the cycle starts at the processor, with a receipt for refunds.
    private void ReserveBatch(StrainRecord record, string inputId, int[] indices, ItemInstance[] snapshots)
    {
        var receipt = StationInputReservation.Capture(Slots, indices, 1, Save.Order.ToArray());
        foreach (int i in indices) Slots[i].ChangeQuantity(-1, true);
        StationInputReservation.VerifyAfter(receipt, Slots);
        // Slots emptied by the reservation drop out of the order.
        Save.Order = Save.Order.Where(i => Slots[i].Quantity > 0).ToList();
        Save.Batch = new ReGeneBatch
        {
            RecipeKey = record.Key,
            InputId = inputId,
            Phase = ReGenePhase.Processor,
            Duration = SonService.Settings.ReGeneProcessingSeconds,
            ReagentId = snapshots[2].Definition.ID,
            Quality = (int)(snapshots[0].TryCast<QualityItemInstance>()?.Quality ?? EQuality.Standard),
            Inputs = receipt
        };
        ReGeneStateRules.Validate(Save, StrainPersistence.Data.Strains);
    }
    internal static void Verify(ItemSlot slot, ItemInstance expected)
    {
        // Native SetStoredItem can notify before its visual/storage state
        // settles. Verify the document, configured removal gate, and complete
        // serialized item (including producer id/timestamp unless a caller
        // knowingly normalizes one copy first).
        if (slot.Quantity != (expected?.Quantity ?? 0) ||
            slot.ItemInstance?.Definition.ID != expected?.Definition.ID ||
            !string.Equals(slot.ItemInstance?.GetItemData().GetJson(false),
                           expected?.GetItemData().GetJson(false), StringComparison.Ordinal))
            throw new InvalidOperationException(
                ModText.T("Native inventory did not commit the expected item."));
    }
    // Station input/output exchanges are independent of customer/corpse sales
    // and plant storage. Gameplay cache, item removal/addition, and save
    // envelope update form one local transaction; a failed write restores RAM.
    internal static void Exchange(Action commit, Action rollback)
    {
        SonTransactions.RequireStationIdle();
        InventoryExchange.RequireReady();
        // Because Busy is set for the whole commit and rollback, a nested Exchange throws instead
        // of interleaving.
        if (Busy || Faulted || Saving)
            throw new InvalidOperationException(ModText.T("MarryJane-O-Nator inventory is not available."));
        Busy = true;
        try { commit(); }
        catch
        {
            // A rollback that throws leaves state unknown. Faulted then stops exchanges, planning
            // and batch advancement until Clear.
            try { rollback(); }
            catch { Faulted = true; throw; }
            // After a successful rollback the original failure still propagates to the caller.
            throw;
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Writes the prototype once per batch. OutputCommitted is set only after the slot has
    /// verified.
    /// </summary>
    private void Output()
    {
        var batch = Save.Batch;
        if (batch == null || batch.Phase != ReGenePhase.Collect || batch.OutputCommitted) return;
        // The selectable naming panel intentionally occupies the output slot
        // until acceptance. Do not let stale completion state displace it.
        if (_naming || !CanWriteOutput()) return;
        var record = StrainPersistence.Data.Strains.Single(s => s.Key == batch.RecipeKey);
        ReGeneItems.Ensure(record);
        var item = GeneticsItems.Get(ReGeneItems.PrototypeId(record)).GetDefaultInstance();
        // Local storage success is the true completion boundary. Prestige and
        // social messages are racy Steam projections and must never roll back.
        Exchange(() =>
        {
            PutOutput(item);
            Verify(Station.OutputSlot, item);
            batch.OutputCommitted = true;
        }, () =>
        {
            PutOutput(null);
            Verify(Station.OutputSlot, null);
            batch.OutputCommitted = false;
        });
        SonProgression.NotifyStep("prototype.produced", record.Kind);
        ReGenePanel.Dirty(this);
    }
    private bool CanWriteOutput()
    {
        var slot = Station.OutputSlot;
        // While this runtime holds the output lock, its own removal flag is set, so the flag
        // recorded before locking is used.
        bool removal = _locks.TryGetValue(slot.Pointer, out var owned)
            ? owned.Remove : slot.IsRemovalLocked;
        return slot.Quantity == 0 && !slot.IsLocked && !removal;
    }
    private void PutOutput(ItemInstance item)
    {
        var slot = Station.OutputSlot;
        SonSampleRules.WriteReserved(slot.IsAddLocked, slot.IsRemovalLocked,
            (add, remove) => { slot.SetIsAddLocked(add); slot.SetIsRemovalLocked(remove); },
            () => { if (item == null) slot.ClearStoredInstance(true); else slot.SetStoredItem(item, true); });
    }

    /// <summary>
    /// The first call only requests the removal. A later call, made by UpdateTrash once the model
    /// reports ready, spawns the spent vial.
    /// </summary>
    internal void ReleaseTrash()
    {
        var batch = Save.Batch;
        if (batch == null || batch.Phase != ReGenePhase.Collect || batch.TrashReleased || _disposed ||
            Saving || Busy || Faulted || SonTransactions.StationBlockReason != null ||
            StrainPersistence.Failed || !SonService.Ready) return;
        ReGeneItems.EnsureTrash();
        var manager = NetworkSingleton<TrashManager>.Instance
            ?? throw new InvalidOperationException(
                ModText.T("Native trash system is not ready."));
        // First visit the proportional dispenser and return to interacting.
        // The bare vial appears only after that camera handoff is complete.
        if (!Model.TrashRemovalRequested)
        {
            Model.TrashRemovalRequested = true;
            return;
        }
        if (!Model.TrashRemovalReady) return;
        SonTutorialTrashReleased.Capture(this, out var tutorialBatch);
        Exchange(() =>
        {
            var vial = Model.Node("Seed_Vial_Item");
            if (manager.CreateTrashItem("strainonator.spentseedvial", vial.position,
                    vial.rotation, Station.transform.TransformDirection(
                        ReGeneRegistration.Rotation * new Vector3(0, 0, -0.2f)), "") == null)
                throw new InvalidOperationException(
                    ModText.T("Could not release the empty seed vial."));
            batch.TrashReleased = true;
        }, () => { });
        if (batch.TrashReleased)
            SonTutorialTrashReleased.Completed(tutorialBatch);
    }
    private void UpdateTrash()
    {
        if (Save.Batch?.Phase == ReGenePhase.Collect && !Save.Batch.TrashReleased &&
            Model.TrashRemovalRequested &&
            Model.TrashRemovalReady)
            ReleaseTrash();
        // The prompt shows only until removal is requested, so a second interaction cannot restart
        // the handoff.
        _trashPrompt?.SetState((Save.Batch?.Phase == ReGenePhase.Collect &&
            !Save.Batch.TrashReleased && !Model.TrashRemovalRequested) ?
            InteractionPromptState.Enabled : InteractionPromptState.Hidden);
    }

    // Always preserve adopted booleans. Do not restore the registration
    // snapshot: migration can intentionally change ownership between save loads.
    private void Lock(ItemSlot slot, bool locked, bool output = false)
    {
        if (locked)
        {
            // TryAdd keeps the first recorded flags, so repeated locking never records this
            // runtime's own flags as the original.
            _locks.TryAdd(slot.Pointer, (slot, slot.IsAddLocked, slot.IsRemovalLocked));
            // Input slots always lock adding. The output locks adding only if it was locked
            // before, or while naming, saving or faulted.
            slot.SetIsAddLocked(!output || _locks[slot.Pointer].Add || _naming || Saving || Faulted);
            slot.SetIsRemovalLocked(true);
        }
        else if (_locks.Remove(slot.Pointer, out var original))
        {
            slot.SetIsAddLocked(original.Add);
            slot.SetIsRemovalLocked(original.Remove);
        }
    }
    // Reserved inputs apply add/removal locks together. That closes the race
    // where native UI observes the first generic add lock a slider frame late.
    private void SyncInputLocks()
    {
        // Any block or persistence failure locks every input slot, not only the reserved ones.
        bool faulted = SonTransactions.StationBlockReason != null ||
            StrainPersistence.Failed || !SonService.Ready;
        var inputs = ReGeneStateRules.BeforeProcessing(Save.Batch) ? Save.Batch.Inputs : null;
        for (int i = 0; i < Slots.Length; i++)
            _inputLocks.Set(Slots[i], faulted || (inputs?.Indices.Contains(i) ?? false), faulted);
    }

    /// <summary>
    /// Per-frame step: it advances the batch, writes output, updates visuals and sound, then
    /// resynchronizes every lock.
    /// </summary>
    private void Update(float delta)
    {
        // Preparation is ReGeneStations[Id]; the transient session
        // is a separate current-station view over a copied prepared snapshot.
        // Opening the panel must not freeze the prepared station.
        if (ReGeneSession.Runtime == this) _preparationActive = true;
        if (_cancelPreparation && ReGeneSession.Runtime != this) CancelPreparation();
        var batch = Save.Batch;
        if (batch != null && SonService.Ready && !Faulted &&
            !SonTransactions.Faulted && !SonTransactions.Busy && !Busy &&
            !StrainPersistence.Failed && !Saving)
        {
            var before = batch.Phase;
            // In the processor phase, time advances only once all doors are closed.
            if (batch.Phase != ReGenePhase.Processor || Model.DoorsClosed)
                ReGeneStateRules.Advance(batch, delta,
                    ReGeneStateRules.BeforeProcessing(batch) && (_cancelPreparation ||
                        batch.Inputs != null && !_preparationActive));
            if (before != ReGenePhase.Processing && batch.Phase == ReGenePhase.Processing)
                SonProgression.NotifyStep("machine.processing",
                    StrainPersistence.Data.Strains.Single(s =>
                        s.Key == batch.RecipeKey).Kind);
            // The flag lives on the batch, so the ding plays once per batch.
            if (batch.Phase >= ReGenePhase.Ding && !batch.DingPlayed)
            {
                _sounds?.Complete();
                batch.DingPlayed = true;
            }
            Output();
            // Without this reset, consuming collected output immediately landed
            // in Restart: Collect until the server-synced prototype slot changed.
            // Only the durable view of the completed batch counts. An optional
            // Seed_Vial_Item hierarchy rebuild can briefly disable this probe
            // and must never complete the station after the hidden retry hold.
            if (batch.OutputCommitted && batch.TrashReleased &&
                Station.OutputSlot.Quantity == 0) { Save.Batch = null; batch = null; }
        }
        bool vanillaSeedVial = Slots[0].Quantity > 0;
        // During a cycle the seed slot is already decremented, so the visual follows the batch's
        // input.
        string currentSeed = batch?.InputId ?? Slots[0].ItemInstance?.Definition.ID;
        // The seed assembly is replaced only when the seed identity changes.
        if (_seedId != currentSeed &&
            ReGeneItems.TryPrepared(currentSeed, out StrainRecord preparedSeed))
        {
            // Replaces the complete Seed_A/B/C assembly. The legacy
            // solid/liquid hierarchy names are applied only to its BaseId.
            ReGeneItems.ReplaceSeed(Model.Node("Native_Seed_Assembly"), preparedSeed.BaseId);
            _seedId = currentSeed;
        }
        var active = batch == null ? null : StrainPersistence.Data.Strains.Single(s => s.Key == batch.RecipeKey);
        var donor = active == null ? ReGeneItems.Pink : ReGeneItems.ProductColor(active);
        // Produce/group nameplate and beads follow the current intent preview.
        Model.RenameNameplate(Station.Clock.ScreenText.font);
        Model.Render(batch, vanillaSeedVial, batch == null ? Slots[1].Quantity > 0 :
            Station.OutputSlot.Quantity > 0, _editing, donor, donor, delta);
        // MarryJane starts at a random idle offset, may swell on time after mixing,
        // then dings after a collect handoff or immediate transparent vial
        // cleanup.
        _sounds?.Update(StationSoundRules.MaryJane(batch?.Phase == ReGenePhase.Processor && !Model.DoorsClosed ?
                (ReGenePhase?)null : batch?.Phase), false,
            (vanillaSeedVial ? 1UL : 0) | (Slots[1].Quantity > 0 ? 2UL : 0) |
            (Station.OutputSlot.Quantity > 0 ? 4UL : 0),
            SonTransactions.StationBlockReason != null, Model.LoadingIngredient);
        UpdateTrash();
        SyncInputLocks();
        // Output remains readable after commit. During visual PostDing, the
        // batch is already nulled and the output dock is intentionally the
        // removal owner; the phase guard alone would reclaim it before animation.
        Lock(Station.OutputSlot, Faulted || SonTransactions.Faulted || _naming ||
            Saving || !SonService.Ready || (batch != null && batch.Phase != ReGenePhase.Collect) ||
            !_editing, true);
        // Hide the donor renderers and the vanilla stored-item visuals.
        foreach (var r in _donor) if (r != null) r.enabled = false;
        foreach (var bay in new[] { Station.InputVisuals, Station.OutputVisuals })
            foreach (var visual in bay.activeStoredItems.Values)
                foreach (var stored in visual)
                    if (stored != null)
                        foreach (var r in stored.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        ReGenePanel.Refresh(this);
    }

    /// <summary>
    /// True when a station still holds anything, or when the service is not ready to say otherwise.
    /// </summary>
    internal static bool Occupied(BuildableItem item)
    {
        if (!ReGeneRegistration.IsStation(item)) return false;
        // A destroyed/corrupt service is also unsafe to consume or relocate a machine.
        if (!SonService.Ready) return true;
        // A station with no saved entry is judged only by its native output, product and mixer
        // slots.
        return SonService.Save.ReGeneStations.TryGetValue(item.GUID.ToString(), out var save)
            ? save.Batch != null || save.Slots.Any(s => s.Json != null) ||
              (item.TryCast<MixingStation>() is { } st &&
               (st.OutputSlot.Quantity > 0 || st.ProductSlot.Quantity > 0 ||
                st.MixerSlot.Quantity > 0))
            : item.TryCast<MixingStation>() is { } m && (m.OutputSlot.Quantity > 0 ||
                m.ProductSlot.Quantity > 0 || m.MixerSlot.Quantity > 0);
    }

    internal static void TickAll()
    {
        ReGeneNaming.Tick();
        ReGeneSession.Tick();
        ReGenePackaging.Tick();
        PseudoPackaging.Tick();
        // Copied first because destroyed stations are removed from the map during the loop.
        foreach (var runtime in Stations.Values.ToArray())
        {
            // Destroyed Il2CppObjectBase references can compare as truthy through
            // captured local wrappers even when Unity's MonoBehaviour is gone.
            if (runtime.Station == null || runtime.Station.IsDestroyed)
            { runtime.Dispose(); Stations.Remove(runtime.Id); continue; }
            try { runtime.Update(Time.deltaTime); runtime._failure = null; }
            catch (Exception ex)
            {
                // A repeating failure is logged once until the message changes or an update
                // succeeds.
                if (runtime._failure != ex.Message)
                    BrateVoMod.Log.Error("MarryJane-O-Nator: " + ex);
                runtime._failure = ex.Message;
            }
        }
    }

    /// <summary>
    /// Releases slot ownership and restores the recorded flags. Removal from the station map is
    /// left to the caller.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (ReGeneSession.Runtime == this) ReGeneSession.Clear();
        ReGenePanel.Detach(this);
        // Gain no entitlement: release only addresses still mapped to this
        // station, restore their add/remove pair, then detach local trash.
        foreach (var slot in Slots)
        {
            SlotOwners.Remove(slot.Pointer);
            slot.onItemDataChanged = null;
            slot.onItemInstanceChanged = null;
        }
        foreach (var original in _locks.Values)
        {
            // Each slot restores separately, so one failure does not leave the rest locked.
            try { original.Slot.SetIsAddLocked(original.Add); original.Slot.SetIsRemovalLocked(original.Remove); }
            catch { }
        }
        _locks.Clear();
        _inputLocks.Clear();
        _trashPrompt?.Dispose();
        _sounds?.Dispose();
        Model.Dispose();
    }
    internal static void Clear()
    {
        PseudoPackaging.Unloaded();
        ReGeneNaming.Clear();
        ReGeneSession.Clear();
        ReGenePackaging.Clear();
        foreach (var station in Stations.Values) station.Dispose();
        Stations.Clear();
        SlotOwners.Clear();
        // This is the only place the shared Faulted flag is cleared.
        Faulted = Busy = false;
    }
}
