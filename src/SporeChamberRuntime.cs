/*
 * Runs a modded mixing station that turns two matching syringes and a mixing ingredient into a
 * timed batch of output syringes of a derived strain. A static registry keyed by station GUID
 * creates one runtime per station on first use. TickAll updates every registered runtime each
 * frame and disposes those whose station is gone. Plan validates inputs without moving anything.
 * Start names the result, re-plans, registers the strain, and swaps the inputs for a saved batch,
 * with a rollback if the swap fails. Update advances the batch, calls Complete when time is up,
 * and then redraws needles, liquids, sounds, shelf and panel. Busy and Faulted are static, so they
 * are shared by all stations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppFishNet;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using UnityEngine;

namespace BrateVo;

sealed class SporeChamberRuntime
{
    /// <summary>
    /// Keyed by the GUID from GeneticsStations.GuidFor. TickAll removes an entry when its station
    /// is destroyed, and Clear empties the whole map.
    /// </summary>
    static readonly Dictionary<string, SporeChamberRuntime> Stations = new();

    internal readonly MixingStation Station;
    internal readonly string Id;
    /// <summary>
    /// True only while Start's exchange or Complete's output insertion runs. While set, Plan
    /// refuses, Update skips ticking and SyncInputLocks locks the inputs.
    /// </summary>
    internal static bool Busy { get; private set; }
    /// <summary>
    /// Set when a rollback itself throws. Only Clear resets it; until then every chamber refuses to
    /// plan or tick and keeps its inputs locked.
    /// </summary>
    internal static bool Faulted { get; private set; }
    readonly SporeChamberModel _model;
    readonly StationAudio _sounds;
    readonly SporeChamberShelf _shelf;
    readonly Renderer[] _donorRenderers;
    internal readonly SporeChamberIngredientSlot Ingredient;
    /// <summary>
    /// Docking progress of each needle from 0 to 1. Plan requires both to be at least 0.999.
    /// </summary>
    float _leftDock, _rightDock;
    bool _leftCustom, _rightCustom;
    /// <summary>
    /// Last liquid key applied per needle, so ApplyNeedleLiquid recomputes the colour only when the
    /// key changes.
    /// </summary>
    string _leftId, _rightId;
    Color _leftColor, _rightColor;
    /// <summary>
    /// _lastContents is the previous Update's contents signature. _failure is the last logged error
    /// message, which stops TickAll from logging the same error every frame.
    /// </summary>
    string _lastContents, _failure;
    /// <summary>
    /// Locks this runtime placed on the input slots; Dispose releases them.
    /// </summary>
    readonly StationInputLocks _ownedLocks = new();
    /// <summary>
    /// Accepts both stock and custom syringe definitions; a null item gives false.
    /// </summary>
    internal static bool AcceptsSyringe(ItemInstance item) =>
        item != null && (NativeGeneticsMixing.StockSyringe(item.Definition.ID) ||
                         NativeGeneticsMixing.CustomSyringe(item.Definition.ID));

    /// <summary>
    /// The constructor TryAdds this key, so the lookup finds an entry for any runtime made through
    /// Get.
    /// </summary>
    internal SporeChamberSave Save => StrainPersistence.Data.SporeChambers[Id];
    /// <summary>
    /// Throws until strain persistence has loaded. Repeated calls for the same station return the
    /// same runtime.
    /// </summary>
    internal static SporeChamberRuntime Get(MixingStation station)
    {
        if (StrainPersistence.Failed || !StrainPersistence.Ready) throw new InvalidOperationException(ModText.T("Strain save is not ready."));
        string id = GeneticsStations.GuidFor(station);
        if (Stations.TryGetValue(id, out SporeChamberRuntime existing)) return existing;
        var created = new SporeChamberRuntime(station, id); Stations.Add(id, created); return created;
    }

    SporeChamberRuntime(MixingStation station, string id)
    {
        // TryAdd keeps an existing saved entry, so a reloaded station resumes its batch or output.
        Station = station; Id = id; StrainPersistence.Data.SporeChambers.TryAdd(id, new());
        Ingredient = new SporeChamberIngredientSlot(this);
        _donorRenderers = station.GetComponentsInChildren<Renderer>(true).ToArray();
        // Each failed construction step disposes what was already built before rethrowing, so no
        // half-built chamber is left attached.
        try { _model = new(station.transform); } catch { Ingredient.Dispose(); throw; }
        SporeChamberPlacement.ConfigureInteraction(station);
        try { _shelf = new(_model.Root.transform); } catch { Ingredient.Dispose(); _model.Dispose(); throw; }
        // The facility branch owns strain inputs, timing, and the durable output.
        // Hide the donor's input/output trays instead of letting it refill them.
        station.InputVisuals.BlockRefreshes = station.OutputVisuals.BlockRefreshes = true;
        // Culling and outline lists are pointed at the new model instead of the donor meshes.
        station.GameObjectsToCull = new Il2CppReferenceArray<GameObject>([_model.Root]);
        station.MeshesToCull = new(); station.OutlineRenderers = new();
        foreach (MeshRenderer mesh in _model.Root.GetComponentsInChildren<MeshRenderer>(true)) { station.MeshesToCull.Add(mesh); station.OutlineRenderers.Add(mesh.gameObject); }
        _sounds = StationAudio.Attach(_model.Root);
    }
    internal static StrainRecord Source(ItemInstance input) => NativeGeneticsMixing.Source(input.Definition.ID);
    /// <summary>
    /// Each check throws with a player-facing message; CanStart shows that message as its reason.
    /// The order decides which message appears first, and it returns the strain that the left
    /// syringe plus the ingredient would yield.
    /// </summary>
    internal StrainRecord Plan()
    {
        SonTransactions.RequireStationIdle(); InventoryExchange.RequireReady();
        SonService.RequireUnlocked();
        if (Busy || Faulted || Save.Batch != null || Station.CurrentMixOperation != null || Station.NPCUserObject != null) throw new InvalidOperationException(ModText.T("Chamber is busy."));
        if (StrainPersistence.Data.Cultures.ContainsKey(Id)) throw new InvalidOperationException(ModText.T("Collect the saved legacy culture first (F6)."));
        if (Station.OutputSlot.Quantity > 0 || Save.HasOutput) throw new InvalidOperationException(ModText.T("Collect both output syringes first."));
        ItemInstance product = Station.ProductSlot.ItemInstance, mixer = Station.MixerSlot.ItemInstance;
        if (!AcceptsSyringe(product) || Station.ProductSlot.Quantity < 1) throw new InvalidOperationException(ModText.T("Add a full syringe to the left slot."));
        if (!AcceptsSyringe(mixer) || Station.MixerSlot.Quantity < 1) throw new InvalidOperationException(ModText.T("Add a matching full syringe to the right slot."));
        // The two syringes must share a definition ID and be stackable with each other, which the
        // message ties to quality.
        if (product.Definition.ID != mixer.Definition.ID || !product.CanStackWith(mixer, false))
            throw new InvalidOperationException(ModText.T("Both syringes must have the same strain and quality."));
        // The ingredient must be a recognised mixing ingredient, held in at least IngredientCost
        // units.
        if (!GeneticsItems.IsIngredient(Ingredient.Slot.ItemInstance?.Definition) || Ingredient.Slot.Quantity < SporeChamberRules.IngredientCost)
            throw new InvalidOperationException(ModText.T("Add 2 of the same mixing ingredient."));
        if (_leftDock < 0.999f || _rightDock < 0.999f) throw new InvalidOperationException(ModText.T("Wait for both needles to seat."));
        foreach (ItemSlot slot in Inputs()) if (slot.IsLocked || slot.IsRemovalLocked) throw new InvalidOperationException(ModText.T("A chamber input is locked."));
        StrainRecord next = SporeChamberRules.Next(Source(product), Ingredient.Slot.ItemInstance.Definition.ID);
        // A full catalog blocks only a new key; a plan that reproduces an existing strain is still
        // allowed.
        if (StrainPersistence.Data.Strains.Count >= StrainRules.MaxStrains && !StrainPersistence.Data.Strains.Any(s => s.Key == next.Key)) throw new InvalidOperationException(ModText.T("Strain catalog is full."));
        // The output slot must be able to take OutputQuantity syringes within the left syringe's
        // stack limit.
        if (!NativeMixRules.OutputFits(Station.OutputSlot.IsLocked, Station.OutputSlot.IsAddLocked, Station.OutputSlot.Quantity, SporeChamberRules.OutputQuantity, product.Definition.StackLimit, Station.OutputSlot.Quantity == 0))
            throw new InvalidOperationException(ModText.T("Output cannot hold two syringes."));
        return next;
    }
    internal static bool CanStart(MixingStation station, out string reason)
    {
        // While a batch runs, the reason shows the remaining time rounded up: duration 30 with
        // 12.4 elapsed leaves 17.6, shown as "18s". Any exception from Get or Plan becomes the
        // reason.
        try { SporeChamberRuntime runtime = Get(station); SporeChamberBatch current = runtime.Save.Batch; if (current != null) { reason = ModText.F($"Blending: {Math.Ceiling(current.DurationSeconds - current.Elapsed):0}s"); return false; } runtime.Plan(); reason = ""; return true; }
        catch (Exception exception) { reason = exception.Message; return false; }
    }
    internal static void Start(MixingStationInterface panel, string chosenName)
    {
        try
        {
            var runtime = Get(panel.Station); StrainRecord candidate = runtime.Plan();
            StrainRecord planned;
            // With a chosen name the candidate is confirmed directly. Otherwise the naming UI
            // opens and this call returns.
            if (chosenName != null) planned = NativeMixRules.ConfirmName(candidate, chosenName);
            // Readiness opens naming, but no input has moved.
            // Invalid/cancelled names leave ingredients in their slots.
            else if (!NativeMixNaming.Prepare(panel, candidate, out planned)) return;
            // Add returns the record actually stored, which the re-plan below compares by key.
            StrainRecord next = StrainPersistence.Add(planned);
            // Inputs can change between the first Plan and this point, for example while the
            // player was naming.
            if (runtime.Plan().Key != next.Key) throw new InvalidOperationException(ModText.T("Inputs changed. Begin again."));
            // Copies are taken before any quantity changes so that the rollback can restore each
            // slot exactly.
            ItemSlot[] slots = runtime.Inputs(); ItemInstance[] before = slots.Select(slot => slot.ItemInstance.GetCopy()).ToArray();
            Busy = true;
            // The first action takes one from each syringe slot and IngredientCost from the
            // ingredient slot. It then records the batch with the left syringe's quality (Standard
            // when it has none), the custom flag, the input ID and the configured duration. The
            // second action restores and verifies each slot and drops the batch; if that itself
            // throws, Faulted is set.
            try { ReGeneRuntime.Exchange(() => { foreach (ItemSlot slot in slots) slot.ChangeQuantity(slot == runtime.Ingredient.Slot ? -SporeChamberRules.IngredientCost : -1, false); runtime.Save.Batch = new SporeChamberBatch { RecipeKey = next.Key, Quality = (int)(before[0].TryCast<QualityItemInstance>()?.Quality ?? EQuality.Standard), CustomInput = NativeGeneticsMixing.CustomSyringe(before[0].Definition.ID), InputId = before[0].Definition.ID, DurationSeconds = ModConfig.Settings.BlendOSporeProcessingSeconds }; }, () => { try { for (int index = 0; index < slots.Length; index++) { slots[index].SetStoredItem(before[index]); ReGeneRuntime.Verify(slots[index], before[index]); } runtime.Save.Batch = null; runtime.Ingredient.Changed(); } catch { Faulted = true; throw; } }); }
            finally { Busy = false; }
            // Update(0) redraws straight away without advancing the timer.
            SonProgression.NotifyStep("machine.inputs", StrainKind.Spores); SonProgression.NotifyStep("mixing.finished", StrainKind.Spores); SonProgression.NotifyStep("machine.processing", StrainKind.Spores); runtime.Update(0); panel.StationContentsChanged();
        }
        catch (Exception exception) { panel.InstructionLabel.text = exception.Message; BrateVoMod.Log.Warning("Spore chamber start: " + exception); }
    }
    /// <summary>
    /// Order matters: index 0 is the left syringe, which Start reads as before[0].
    /// </summary>
    ItemSlot[] Inputs() => new[] { Station.ProductSlot, Station.MixerSlot, Ingredient.Slot };
    /// <summary>
    /// The key is the ID when present, and otherwise a fixed key for custom or stock. For example,
    /// custom with a null ID gives "legacy-purple" and the purple colour. A hidden needle keeps its
    /// previous colour.
    /// </summary>
    internal static void ApplyNeedleLiquid(bool visible, bool custom, string id, ref string previous, ref Color color)
    {
        // Show the pending or retained input for each independent needle.
        // Custom strains intentionally inherit the donor's purple liquid.
        if (!visible) return;
        string key = id ?? (custom ? "legacy-purple" : "sporesyringe");
        if (previous == key) return;
        color = custom && id == null ? SyringeVisuals.Purple : SyringeVisuals.LiquidColor(id); previous = key;
    }
    internal static void Preview(MixingStationInterface panel)
    {
        // Labels are cleared first, so every early return below leaves an empty preview.
        panel.UnknownOutputIcon.gameObject.SetActive(false); panel.PreviewIcon.gameObject.SetActive(false); panel.PreviewLabel.text = panel.PreviewPropertiesLabel.text = panel.ProductPropertiesLabel.text = "";
        try
        {
            var runtime = Get(panel.Station); SporeChamberBatch batch = runtime.Save.Batch; StrainRecord planned;
            // A running batch is previewed from its stored strain record; otherwise the preview
            // comes from the left syringe and the ingredient.
            if (batch != null) planned = StrainPersistence.Data.Strains.Single(s => s.Key == batch.RecipeKey);
            else
            {
                ItemInstance product = panel.Station.ProductSlot.ItemInstance;
                if (!AcceptsSyringe(product)) return;
                StrainRecord source = Source(product);
                ProductDefinition sourceProduct = NativeGeneticsMixing.Product(source);
                panel.ProductPropertiesLabel.text = panel.GetPropertyListString(sourceProduct.Properties);
                if (!GeneticsItems.IsIngredient(runtime.Ingredient.Slot.ItemInstance?.Definition)) return;
                planned = SporeChamberRules.Next(source, runtime.Ingredient.Slot.ItemInstance.Definition.ID);
                var ingredient = runtime.Ingredient.Slot.ItemInstance.Definition.Cast<PropertyItemDefinition>();
                panel.PreviewPropertiesLabel.text = panel.GetPropertyListString(panel.GetOutputProperties(sourceProduct, ingredient));
            }
            StrainRecord named = StrainPersistence.Data.Strains.FirstOrDefault(s => s.Key == planned.Key);
            // The name falls back from the catalog name, to a name the panel already knows, to
            // "New Mix".
            string name = named?.Name ?? NativeMixNaming.KnownName(panel) ?? "New Mix";
            panel.PreviewIcon.sprite = named != null ? GeneticsItems.Get(named.InputId).Icon : panel.Station.ProductSlot.ItemInstance?.Definition.Icon;
            panel.PreviewLabel.text = StationTextRules.MixPreview(StrainKind.Spores, name, SporeChamberRules.OutputQuantity);
            panel.PreviewIcon.gameObject.SetActive(panel.PreviewIcon.sprite != null);
        }
        catch (Exception exception) { BrateVoMod.Log.Warning("Spore preview: " + exception.Message); }
    }
    /// <summary>
    /// Complete returns quietly until the time is up and the output slot is empty and unlocked, so
    /// Update can call it every frame.
    /// </summary>
    void Complete()
    {
        SporeChamberBatch batch = Save.Batch;
        if (batch == null || batch.Elapsed < batch.DurationSeconds || Station.OutputSlot.Quantity != 0 || Station.OutputSlot.IsLocked || Station.OutputSlot.IsRemovalLocked) return;
        SonTransactions.RequireStationIdle(); InventoryExchange.RequireReady();
        StrainRecord record = StrainPersistence.Data.Strains.Single(s => s.Key == batch.RecipeKey);
        ItemInstance output = GeneticsItems.Get(record.InputId).GetDefaultInstance(SporeChamberRules.OutputQuantity);
        output.TryCast<QualityItemInstance>()?.SetQuality((EQuality)batch.Quality);
        Busy = true;
        // The inserted output is checked after insertion. On a mismatch the slot is cleared and
        // the error rethrown; the batch is kept, so the next tick retries. If clearing fails,
        // Faulted is set.
        try { Station.OutputSlot.SetStoredItem(output); if (Station.OutputSlot.Quantity != SporeChamberRules.OutputQuantity || Station.OutputSlot.ItemInstance?.Definition.ID != record.InputId) throw new InvalidOperationException(ModText.T("Chamber output insertion failed; batch retained.")); Save.HasOutput = true; Save.Batch = null; }
        catch { try { Station.OutputSlot.ClearStoredInstance(); if (Station.OutputSlot.Quantity != 0) throw new InvalidOperationException(ModText.T("Chamber output rollback failed.")); } catch { Faulted = true; throw; } throw; }
        finally { Busy = false; }
        // Runs only after a successful insertion, because each failure path above rethrows.
        SonProgression.NotifyStep("prototype.produced", StrainKind.Spores); ProductCatalog.Refresh(); SporeChamberPanel.ContentsChanged(this);
    }
    // Blocks the inputs that the mod takes over, not every slot in the building.
    bool SyncInputLocks()
    {
        // Both the add lock and the removal lock follow the same flag.
        bool locked = Faulted || Busy || StrainPersistence.Failed || !SonService.Ready || SonTransactions.StationBlockReason != null;
        foreach (ItemSlot slot in Inputs()) _ownedLocks.Set(slot, locked, locked);
        return locked;
    }
    internal void Update(float delta)
    {
        // Called again below, because ticking and Complete can change Busy and the batch.
        SyncInputLocks();
        // Without a batch, HasOutput follows the output slot, so it turns false once the player
        // empties the slot.
        if (Save.Batch == null) Save.HasOutput = Station.OutputSlot.Quantity > 0;
        // Time advances only when this and every other subsystem is ready, not busy and not
        // faulted.
        if (Save.Batch is { } timed && SonService.Ready && !Busy && !StrainPersistence.Failed && !Faulted && !ReGeneRuntime.Faulted && !SonTransactions.Faulted && !ReGeneRuntime.Saving && !ReGeneRuntime.Busy && !SonTransactions.Busy)
        {
            timed.Elapsed = SporeChamberRules.Tick(timed.Elapsed, delta, UnityEngine.Object.FindObjectOfType<SaveManager>()?.IsSaving ?? false, timed.DurationSeconds);
            Complete();
        }
        bool inputLocked = SyncInputLocks();
        SporeChamberBatch processing = Save.Batch;
        // During processing both needles show. With output waiting, the left needle needs at least
        // 1 syringe and the right at least 2. Otherwise each needle needs an accepted syringe in
        // its slot.
        bool leftVisible = processing != null || (Save.HasOutput ? Station.OutputSlot.Quantity > 0 : AcceptsSyringe(Station.ProductSlot.ItemInstance));
        bool rightVisible = processing != null || (Save.HasOutput ? Station.OutputSlot.Quantity > 1 : AcceptsSyringe(Station.MixerSlot.ItemInstance));
        if (leftVisible) _leftCustom = Save.HasOutput || (processing != null ? processing.CustomInput : NativeGeneticsMixing.CustomSyringe(Station.ProductSlot.ItemInstance?.Definition.ID));
        if (rightVisible) _rightCustom = Save.HasOutput || (processing != null ? processing.CustomInput : NativeGeneticsMixing.CustomSyringe(Station.MixerSlot.ItemInstance?.Definition.ID));
        // Every reload/retained result should keep showing the stored strain.
        string processingInputId = processing?.InputId ?? (processing == null ? null : StrainPersistence.Data.Strains.Single(s => s.Key == processing.RecipeKey).BaseId);
        if (processing?.CustomInput == true && processing.InputId == null) processingInputId = null;
        ApplyNeedleLiquid(leftVisible, _leftCustom, Save.HasOutput ? Station.OutputSlot.ItemInstance?.Definition.ID : processing != null ? processingInputId : Station.ProductSlot.ItemInstance?.Definition.ID, ref _leftId, ref _leftColor);
        ApplyNeedleLiquid(rightVisible, _rightCustom, Save.HasOutput ? Station.OutputSlot.ItemInstance?.Definition.ID : processing != null ? processingInputId : Station.MixerSlot.ItemInstance?.Definition.ID, ref _rightId, ref _rightColor);
        Color outputColor = processing != null ? SyringeVisuals.StrainColor(StrainPersistence.Data.Strains.Single(s => s.Key == processing.RecipeKey)) : _leftColor;
        // The dock moves at 1/DockSeconds per second. With DockSeconds 0.5 and a delta of 0.1, the
        // step is 0.2, so five frames take it from 0 to 1. It is pinned at 1 during processing.
        _leftDock = processing != null ? 1f : Mathf.MoveTowards(_leftDock, leftVisible ? 1 : 0, delta / SporeChamberModel.DockSeconds);
        _rightDock = processing != null ? 1f : Mathf.MoveTowards(_rightDock, rightVisible ? 1 : 0, delta / SporeChamberModel.DockSeconds);
        // A needle stays drawn while it is visible or still undocking.
        _model.Render(processing == null ? 0 : SporeChamberRules.Frame(processing.Elapsed, processing.DurationSeconds), leftVisible || _leftDock > 0, rightVisible || _rightDock > 0, _leftCustom, _rightCustom, _leftDock, _rightDock, _leftColor, _rightColor, outputColor);
        // Needle visibility is packed as bit 1 for left and bit 2 for right.
        _sounds?.Update(StationSoundRules.Spores(processing == null ? 0 : SporeChamberRules.Frame(processing.Elapsed, processing.DurationSeconds), processing != null), Save.HasOutput, (leftVisible ? 1UL : 0) | (rightVisible ? 2UL : 0), inputLocked, false);
        _shelf.Refresh(Inputs(), processing != null || Save.HasOutput);
        // Donor renderers are hidden every frame, except those under a FootprintTile.
        foreach (Renderer renderer in _donorRenderers) if (renderer != null && renderer.GetComponentInParent<Il2CppScheduleOne.Tiles.FootprintTile>() == null) renderer.enabled = false;
        foreach (StorageVisualizer tray in new[] { Station.InputVisuals, Station.OutputVisuals })
            foreach (var stack in tray.activeStoredItems.Values)
                foreach (var item in stack)
                    if (item != null)
                        foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
                            renderer.enabled = false;
        // Elapsed is truncated to whole seconds, so a running batch notifies the panel about once
        // per second rather than every frame.
        string contents = $"{Station.ProductSlot.ItemInstance?.Definition.ID}:{Station.ProductSlot.Quantity}|{Station.MixerSlot.ItemInstance?.Definition.ID}:{Station.MixerSlot.Quantity}|{Ingredient.Slot.ItemInstance?.Definition.ID}:{Ingredient.Slot.Quantity}|{Station.OutputSlot.Quantity}|{inputLocked}|{_leftDock >= .999f}|{_rightDock >= .999f}|{(int)(processing?.Elapsed ?? -1)}";
        if (contents != _lastContents) { _lastContents = contents; SporeChamberPanel.ContentsChanged(this); }
        SporeChamberPanel.Flush(this);
    }
    internal static void TickAll()
    {
        // Iterating a copy allows entries to be removed inside the loop.
        foreach (SporeChamberRuntime runtime in Stations.Values.ToArray())
        {
            if (runtime.Station == null || runtime.Station.IsDestroyed) { runtime.Dispose(); Stations.Remove(runtime.Id); continue; }
            // A successful update clears _failure, so a recurring error is logged again after a
            // recovery.
            try { runtime.Update(Time.deltaTime); runtime._failure = null; }
            catch (Exception exception) { if (runtime._failure != exception.Message) BrateVoMod.Log.Error("Spore chamber runtime: " + exception); runtime._failure = exception.Message; }
        }
    }
    void Dispose()
    {
        Ingredient.Dispose(); _shelf.Dispose(); _sounds?.Dispose(); _model.Dispose();
        _ownedLocks.Clear();
    }
    /// <summary>
    /// Disposes every runtime and resets the shared flags, including Faulted.
    /// </summary>
    internal static void Clear() { foreach (SporeChamberRuntime runtime in Stations.Values) runtime.Dispose(); Stations.Clear(); Busy = Faulted = false; }
}
