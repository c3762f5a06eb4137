/*
 * Replaces a mixing station's visuals and behaviour with a refinery that is driven by a persisted
 * RefinerySave record. Get builds one runtime per station GUID and stores it in a static map. Each
 * runtime owns a replacement model, a staged-input display, a receiver prompt, a countdown text
 * and the audio. TickAll calls Update on every live runtime each frame and disposes runtimes whose
 * station is gone. Update syncs the input locks, swaps the model variant, advances the dispenser,
 * starts processing once both pours are done, releases trash and delivers output when the timer
 * ends, then refreshes visuals, prompt text and sounds. The receiver prompt trades beakers or
 * output with the player's inventory through InventoryExchange, which takes commit and rollback
 * actions.
 */
using Il2CppFishNet;
using Il2CppScheduleOne.ItemFramework;
using Il2CppTMPro;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Trash;
using S1API.Interaction;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrateVo;

/// <summary>
/// Holds the per-station refinery state. Static members manage every instance, and instance members
/// drive a single station.
/// </summary>
internal sealed class RefineryRuntime
{
    /// <summary>
    /// Keyed by the GUID from GeneticsStations.GuidFor. Get adds entries, TickAll removes entries
    /// for destroyed stations, and Clear empties it.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, RefineryRuntime> Stations = new();

    internal readonly MixingStation Station;
    internal readonly string Id;
    internal readonly RefineryBeakerSlot BeakerSlot;
    internal readonly RefineryQualityConfiguration Quality;
    /// <summary>
    /// The station's own renderers, captured before the replacement model exists. Update hides them
    /// on every call except native placement arrows. Their enabled states are restored only when
    /// construction fails.
    /// </summary>
    private readonly Renderer[] _donorRenderers;
    private readonly GameObject _inputDisplay;
    /// <summary>
    /// Last product|quality|mixer key that was built. It starts null, so the first
    /// UpdateInputDisplay always builds the display.
    /// </summary>
    private string _displayKey;
    private string _failure;
    private string _receiverError;
    /// <summary>
    /// Unscaled time until which _receiverError replaces the normal prompt message.
    /// ReceiverInteraction sets it 3 seconds ahead.
    /// </summary>
    private float _receiverErrorUntil;
    /// <summary>
    /// While false and the batch carries Inputs, TryBeginProcessing is blocked. CancelPreparation
    /// clears it and PreparationResumed sets it again.
    /// </summary>
    private bool _preparationActive = true;
    /// <summary>
    /// Set while a cancellation is under way. It stays true if the refund throws, so Update retries
    /// CancelPreparation once no pour targets this station.
    /// </summary>
    private bool _cancelPreparation;
    private string _trashFailure;
    /// <summary>
    /// Unscaled time before which bottle release is not attempted again. It is pushed 2 seconds
    /// ahead on each failure.
    /// </summary>
    private float _trashRetryAt;
    private string _beakerTrashFailure;
    private float _beakerTrashRetryAt;
    private bool _premium;
    private readonly StationInputLocks _inputLocks = new();
    internal string PourFailure;
    /// <summary>
    /// False while the constructor runs its first Update, so that call skips
    /// RefineryQualityUI.Refresh.
    /// </summary>
    private bool _constructed;
    private readonly GameObject _receiverTarget;
    private readonly InteractionPrompt _receiverPrompt;
    private TextMeshPro _clockText;
    private StationAudio _sounds;
    /// <summary>
    /// Last drip impact age seen for each of the three vessels, where -1 means none. A new drip is
    /// detected when an age appears or drops below the stored one.
    /// </summary>
    private readonly float[] _dripAges = [-1, -1, -1];
    private readonly System.Collections.Generic.List<Material> _inputMaterials = [];
    internal RefineryModel Model { get; private set; }
    /// <summary>
    /// The constructor creates this entry when it is missing, so later reads find it.
    /// </summary>
    internal RefinerySave Save => StrainPersistence.Data.Refineries[Id];
    /// <summary>
    /// The receiver counts as busy while the dispenser is feeding or still has pending work for
    /// this save.
    /// </summary>
    internal bool ReceiverFeeding => Model.Dispenser.Feeding || Model.Dispenser.Pending(Save);
    internal bool CancellationPending => _cancelPreparation;

    /// <summary>
    /// Returns the first meth strain that has ingredients and whose flask id matches id. The result
    /// is null and false when none matches.
    /// </summary>
    internal static bool TryFlask(string id, out StrainRecord record)
    {
        record = StrainPersistence.Data.Strains.FirstOrDefault(s =>
            s.Kind == StrainKind.Meth && s.Ingredients.Length > 0 &&
            RefineryPourViewRules.IsFlaskId(id, s.Key));
        return record != null;
    }

    /// <summary>
    /// Returns null for a null or unregistered id, and for definitions that are not
    /// LiquidMethDefinition. A quality of 0 or more on a strain flask picks a colour by quality.
    /// Otherwise the definition's own static colour or volume colour is used, so the default
    /// quality of -1 always gives the definition colour.
    /// </summary>
    internal static Color? InputColor(string id, int quality = -1, bool staticLiquid = false)
    {
        if (id is null || !Registry.ItemExists(id) ||
            GeneticsItems.Get(id).TryCast<LiquidMethDefinition>() is not { } liquid) return null;
        return quality >= 0 && TryFlask(id, out _)
            ? RefineryLiquidColors.ForQuality(quality, staticLiquid)
            : staticLiquid ? liquid.StaticLiquidColor : liquid.LiquidVolumeColor;
    }

    /// <summary>
    /// Creates a runtime lazily. If the constructor throws, nothing is added to the map, so the
    /// next call tries again.
    /// </summary>
    internal static RefineryRuntime Get(MixingStation station)
    {
        string id = GeneticsStations.GuidFor(station);
        if (Stations.TryGetValue(id, out var existing)) return existing;
        var created = new RefineryRuntime(station, id);
        Stations.Add(id, created);
        return created;
    }

    /// <summary>
    /// Donor renderers are collected before the model is built, so only the parent's original
    /// renderers are hidden and the new non-premium model stays visible. Footprint tiles and
    /// placement arrows are left enabled.
    /// </summary>
    internal static GameObject CreateGhost(Transform parent)
    {
        var donors = parent.GetComponentsInChildren<Renderer>(true).ToArray();
        var model = new RefineryModel(parent, false);
        foreach (var renderer in donors)
            if (renderer.GetComponentInParent<Il2CppScheduleOne.Tiles.FootprintTile>() is null &&
                !GeneticsStations.IsNativePlacementArrow(renderer))
                renderer.enabled = false;
        RefineryPlacement.ConfigureArrow(parent, true);
        return model.Root;
    }

    /// <summary>
    /// Snapshots every piece of station state it changes before changing it, so the catch block can
    /// undo a partial build and rethrow.
    /// </summary>
    private RefineryRuntime(MixingStation station, string id)
    {
        Station = station;
        Id = id;
        // A station that already holds output starts with both Beaker and HasOutput true. An empty
        // station starts with both false.
        if (!StrainPersistence.Data.Refineries.ContainsKey(id))
            StrainPersistence.Data.Refineries[id] = new RefinerySave
            {
                Beaker = station.OutputSlot.Quantity > 0,
                HasOutput = station.OutputSlot.Quantity > 0
            };
        _donorRenderers = station.GetComponentsInChildren<Renderer>(true).ToArray();
        var donorStates = _donorRenderers.Select(static renderer => renderer.enabled).ToArray();
        var inputBlocked = station.InputVisuals.BlockRefreshes;
        var outputBlocked = station.OutputVisuals.BlockRefreshes;
        var previousObjects = station.GameObjectsToCull;
        var previousMeshes = station.MeshesToCull;
        var previousOutlines = station.OutlineRenderers;
        try
        {
            Quality = new RefineryQualityConfiguration(this);

            RefineryPlacement.ConfigureInteraction(station);
            // Stops the native input and output visualizers from refreshing while the refinery
            // display takes their place.
            station.InputVisuals.BlockRefreshes = true;
            station.OutputVisuals.BlockRefreshes = true;
            _inputDisplay = new GameObject("Refinery_InputDisplay");
            _inputDisplay.transform.SetParent(station.transform, false);
            // The variant is decided before the model is built. Update rebuilds the model later if
            // the desired variant changes.
            _premium = DesiredVariant();
            Model = new RefineryModel(station.transform, _premium);
            _receiverTarget = new GameObject("Refinery_ReceiverInteraction");
            _receiverTarget.transform.SetParent(station.transform, false);
            // A small trigger sphere for the receiver prompt. Update moves it to
            // Model.ReceiverPoint on every call.
            var receiverCollider = _receiverTarget.AddComponent<SphereCollider>();
            receiverCollider.radius = 0.12f;
            receiverCollider.isTrigger = true;
            _receiverPrompt = InteractionPrompt.CreateBuilder(_receiverTarget)
                .WithMessage(ModText.T("Place empty beaker")).WithRange(2.5f).WithPriority(15)
                .OnInteractionStarted(ReceiverInteraction).Build();

            SetupDisplayAndAudio();
            BeakerSlot = new RefineryBeakerSlot(this);
            // With reconcileOutput false, a save that says HasOutput while the output slot is
            // empty is left as it is on this first pass.
            Update(0f, false);
            _constructed = true;
        }
        catch
        {
            // Unwinds in roughly reverse order. Each step runs through Release, so one failing
            // cleanup cannot stop the rest, and the original exception is then rethrown.
            Release(() => Quality?.Dispose());
            Release(() => BeakerSlot?.Dispose());
            Release(_inputLocks.Clear);
            Release(() => _receiverPrompt?.Dispose());
            Release(() => _sounds?.Dispose());
            Release(() => { if (_clockText != null) Object.Destroy(_clockText.gameObject); });
            Release(() => { if (_receiverTarget != null) Object.Destroy(_receiverTarget); });
            Release(ClearInputDisplay);
            Release(() => Model?.Dispose());
            Release(() => { station.GameObjectsToCull = previousObjects; });
            Release(() => { station.MeshesToCull = previousMeshes; });
            Release(() => { station.OutlineRenderers = previousOutlines; });
            Release(() => station.InputVisuals.BlockRefreshes = inputBlocked);
            Release(() => station.OutputVisuals.BlockRefreshes = outputBlocked);
            // Restores each donor renderer's enabled state captured before construction.
            for (var i = 0; i < _donorRenderers.Length; i++)
            {
                var renderer = _donorRenderers[i];
                bool enabled = donorStates[i];
                // The renderer and flag are copied into locals so each closure captures its own
                // pair rather than the loop variable.
                Release(() => { if (renderer != null) renderer.enabled = enabled; });
            }
            throw;
        }

        // Runs a cleanup action and discards any exception it throws.
        void Release(System.Action action) { try { action(); } catch { } }
    }

    /// <summary>
    /// Hides the native stored-item renderers on every call, because the visualizers can spawn new
    /// ones. The staged display is rebuilt only when the product, its quality or the mixer changes.
    /// ShowStagedInputs then decides whether the display is shown at all.
    /// </summary>
    private void UpdateInputDisplay()
    {
        foreach (var visualizer in new[] { Station.InputVisuals, Station.OutputVisuals })
            foreach (var stored in visualizer.activeStoredItems.Values)
                foreach (var item in stored)
                    if (item != null)
                        foreach (var renderer in item.GetComponentsInChildren<Renderer>(true))
                            renderer.enabled = false;

        // Each definition is null when its slot is empty, and AddInputDisplay then adds nothing
        // for it.
        var productDefinition = Station.ProductSlot.Quantity > 0 ? Station.ProductSlot.ItemInstance?.Definition : null;
        var mixerDefinition = Station.MixerSlot.Quantity > 0 ? Station.MixerSlot.ItemInstance?.Definition : null;
        var quality = Station.ProductSlot.ItemInstance is { } sourceInstance &&
                      sourceInstance.TryCast<QualityItemInstance>() is { } qualityItem ? qualityItem.Quality : (EQuality?)null;
        // Quality is part of the key: force a redisplay when only quality changes
        var displayKey = $"{productDefinition?.ID}|{quality}|{mixerDefinition?.ID}";
        if (_displayKey != displayKey)
        {
            // Children are removed last to first. Each child is deactivated before Object.Destroy,
            // because Unity defers destruction to the end of the frame and the old copies would
            // otherwise render beside the new ones.
            for (var i = _inputDisplay.transform.childCount - 1; i >= 0; i--)
            {
                var child = _inputDisplay.transform.GetChild(i).gameObject;
                child.SetActive(false);
                Object.Destroy(child);
            }
            // These are the tinted material clones made by AddInputDisplay. They are owned here
            // and destroyed along with the display.
            foreach (var material in _inputMaterials)
                Object.Destroy(material);
            _inputMaterials.Clear();
            // The meth goes at MethStagingX with its quality as an int, or -1 when the instance
            // has no quality. The reagent goes at ReagentStagingX with no quality.
            AddInputDisplay(productDefinition, RefineryRules.MethStagingX, quality.HasValue ? (int)quality.Value : -1);
            AddInputDisplay(mixerDefinition, RefineryRules.ReagentStagingX);
            _displayKey = displayKey;
        }
        _inputDisplay.SetActive(RefineryRules.ShowStagedInputs(Save, RefineryPour.IsFor(this), Station.OutputSlot.Quantity));
    }

    /// <summary>
    /// Builds a static copy of the item's StoredItem prefab under _inputDisplay at staging offset
    /// x. Definitions that are not storable, or have no stored item, add nothing.
    /// </summary>
    private void AddInputDisplay(ItemDefinition definition, float x, int quality = -1)
    {
        var storedItem = definition?.TryCast<StorableItemDefinition>()?.StoredItem;
        if (storedItem == null) return;

        var display = new GameObject("Input_" + definition.ID);
        display.transform.SetParent(_inputDisplay.transform, false);
        display.transform.localPosition = RefineryPlacement.ModelOffset + new Vector3(x, RefineryRules.TableSurfaceHeight, -0.3f);

        // The static liquid meshes of the prefab's liquid visuals. Copies of these get a tinted
        // material further down.
        var visuals = storedItem.GetComponentsInChildren<LiquidMethVisuals>(true).ToArray();
        var replacedLiquidMeshes = visuals
            .Select(static visual => visual.StaticLiquidMesh)
            .Where(static mesh => mesh != null)
            .ToArray();
        var stagingLiquidCopies = new System.Collections.Generic.List<MeshRenderer>();
        if (definition.TryCast<LiquidMethDefinition>() is { } liquidDefinition)
        {
            // Each visual whose liquid was recreated by RefineryStagedLiquid has its static mesh
            // recorded, so the loop below does not copy it a second time.
            foreach (var visual in visuals)
                if (RefineryStagedLiquid.TryCreate(liquidDefinition, visual,
                        storedItem.transform, display.transform, InputColor(definition.ID, quality) ?? liquidDefinition.LiquidVolumeColor))
                    stagingLiquidCopies.Add(visual.StaticLiquidMesh);
        }

        foreach (var meshRenderer in storedItem.GetComponentsInChildren<MeshRenderer>(true))
        {
            var sharedMesh = meshRenderer.GetComponent<MeshFilter>()?.sharedMesh;
            // Skips disabled, meshless, already-staged and "_LOD"-named renderers, so only one
            // visible mesh per part is copied.
            if (!meshRenderer.enabled || sharedMesh == null ||
                stagingLiquidCopies.Any(r => r == meshRenderer) ||
                meshRenderer.name.Contains("_LOD", StringComparison.OrdinalIgnoreCase))
                continue;
            // Walks from the renderer up to the stored item root. The renderer is skipped if any
            // object on that path is inactive itself.
            bool hiddenAnyAncestor = false;
            for (var current = meshRenderer.transform; current != null && current != storedItem.transform; current = current.parent)
                if (!current.gameObject.activeSelf) { hiddenAnyAncestor = true; break; }
            if (hiddenAnyAncestor)
                continue;
            var copy = new GameObject(meshRenderer.name);
            copy.transform.SetParent(display.transform, false);
            // Places each copy relative to the stored item root, so the layout matches the prefab.
            // Lossy scale becomes the local scale.
            copy.transform.localPosition = storedItem.transform.InverseTransformPoint(meshRenderer.transform.position);
            copy.transform.localRotation = Quaternion.Inverse(storedItem.transform.rotation) * meshRenderer.transform.rotation;
            copy.transform.localScale = meshRenderer.transform.lossyScale;
            copy.AddComponent<MeshFilter>().sharedMesh = sharedMesh;
            var staticRenderer = copy.AddComponent<MeshRenderer>();
            staticRenderer.sharedMaterials = meshRenderer.sharedMaterials;
            // Static liquid meshes get a cloned material tinted with the quality colour. Both
            // _BaseColor and _Color are set when present, so either shader property convention
            // takes the tint.
            if (definition.TryCast<LiquidMethDefinition>() is { } liquid &&
                replacedLiquidMeshes.Any(r => r == meshRenderer) && staticRenderer.sharedMaterial != null)
            {
                var liquidMaterial = new Material(staticRenderer.sharedMaterial);
                _inputMaterials.Add(liquidMaterial);
                var color = InputColor(definition.ID, quality, true) ?? liquid.StaticLiquidColor;
                if (liquidMaterial.HasProperty("_BaseColor")) liquidMaterial.SetColor("_BaseColor", color);
                if (liquidMaterial.HasProperty("_Color")) liquidMaterial.SetColor("_Color", color);
                staticRenderer.sharedMaterial = liquidMaterial;
            }
        }

        // Lifts the display so its lowest bound sits 0.003 above its starting height. For example,
        // a display at y 1.0 whose lowest bound is at 0.95 moves up 0.053, so its bottom ends at
        // 1.003.
        var displayRenderers = display.GetComponentsInChildren<MeshRenderer>();
        if (displayRenderers.Length > 0)
            display.transform.position += Vector3.up * (display.transform.position.y -
                displayRenderers.Min(r => r.bounds.min.y) + 0.003f);
    }

    /// <summary>
    /// The premium model is used when the batch quality value is 4. With no batch, it follows the
    /// product slot when output is empty and the output slot otherwise. Null instances compare
    /// false.
    /// </summary>
    private bool DesiredVariant()
    {
        if (Save.Batch != null) return Save.Batch.Quality == 4;
        if (Station.OutputSlot.Quantity <= 0)
            return Station.ProductSlot.ItemInstance?.TryCast<QualityItemInstance>()?.Quality == EQuality.Premium;
        return Station.OutputSlot.ItemInstance?.TryCast<QualityItemInstance>()?.Quality == EQuality.Heavenly;
    }

    /// <summary>
    /// Points the station's culling and outline lists at the current model's meshes, replacing the
    /// previous lists. It recreates the countdown text and audio and resets the drip ages. It runs
    /// at construction and after every model swap.
    /// </summary>
    private void SetupDisplayAndAudio()
    {
        Station.GameObjectsToCull = new[] { Model.Root };
        Station.MeshesToCull = new Il2CppSystem.Collections.Generic.List<MeshRenderer>();
        Station.OutlineRenderers = new Il2CppSystem.Collections.Generic.List<GameObject>();
        foreach (var mesh in Model.Root.GetComponentsInChildren<MeshRenderer>(true))
        {
            Station.MeshesToCull.Add(mesh);
            Station.OutlineRenderers.Add(mesh.gameObject);
        }
        // The old clock was parented under the previous model's anchor, so it is destroyed and
        // rebuilt on the new one.
        if (_clockText != null) Object.Destroy(_clockText.gameObject);
        _sounds?.Dispose();
        _sounds = StationAudio.Attach(Model.Root, false);
        Array.Fill(_dripAges, -1);

        var clockAnchor = Model.Node("Runtime_Timer_Display_Anchor");
        var countdown = new GameObject("Refinery_Countdown");
        countdown.transform.SetParent(clockAnchor, false);
        countdown.layer = Model.Root.layer;
        var clockText = _clockText = countdown.AddComponent<TextMeshPro>();
        const float clockWidth = 0.105f;
        const float clockHeight = 0.038f;
        clockText.font = Station.Clock.ScreenText.font;
        clockText.color = new Color(0.48f, 1f, 0.26f, 1f);
        clockText.transform.localPosition = new Vector3(0f, 0.0015f, 0f);
        clockText.transform.localRotation = Quaternion.Euler(RefineryRules.TimerTextPitch, 0f, 0f) *
                                            Quaternion.Euler(0f, 0f, RefineryRules.TimerTextRoll);
        clockText.transform.localScale = Vector3.one;
        clockText.rectTransform.sizeDelta = new Vector2(clockWidth, clockHeight);
        // Auto-sizing between 0.1 and 4 fits the text inside the fixed 0.105 by 0.038 rectangle.
        clockText.enableAutoSizing = true;
        clockText.fontSizeMin = 0.1f;
        clockText.fontSizeMax = 4f;
        clockText.fontSize = 4f;
        clockText.alignment = TextAlignmentOptions.Center;
        clockText.enableWordWrapping = false;
        countdown.SetActive(true); clockText.enabled = true;
        clockText.GetComponent<Renderer>().enabled = true;
        // The clock is added to the station's culled meshes so it culls together with the model.
        Station.MeshesToCull.Add(clockText.GetComponent<MeshRenderer>());
        UpdateCountdown();
    }

    /// <summary>
    /// Exceptions from ExchangeReceiver are shown in the prompt for 3 seconds and logged as
    /// warnings instead of propagating.
    /// </summary>
    private void ReceiverInteraction()
    {
        try { ExchangeReceiver(); }
        catch (Exception ex)
        {
            _receiverError = ex.Message;
            _receiverErrorUntil = Time.unscaledTime + 3f;
            _receiverPrompt.SetMessage(ex.Message);
            BrateVoMod.Log.Warning("Refinery receiver: " + ex.Message);
        }
    }

    /// <summary>
    /// Trades between the receiver and the player's inventory in one of four ways: it clears a
    /// stale output flag, collects the output, places an empty beaker, or takes the empty beaker
    /// back. Each exchange passes a commit action and a rollback action to InventoryExchange.Run.
    /// </summary>
    internal void ExchangeReceiver()
    {
        // Tutorial state is captured before any change, and completion is reported only after a
        // successful exchange.
        SonTutorialReceiverInteraction.Capture(this, out var tutorial);
        InventoryExchange.RequireReady();
        if (ReceiverFeeding)
            throw new InvalidOperationException(ModText.T("Wait for the dispenser to finish loading or positioning beakers."));
        if (RefineryPour.Active || Save.Batch != null)
            throw new InvalidOperationException(ModText.T("Finish pouring and processing this batch first."));
        // The save says output exists but the slot is empty, so only the beaker state is cleared.
        // No items move.
        if (Save.HasOutput && Station.OutputSlot.Quantity == 0)
        {
            RefineryRules.RemoveBeaker(Save);
            Update(0f);
            return;
        }
        // Captured for the rollback actions in case InventoryExchange.Run fails after its commit
        // has changed the save.
        var previousBeaker = Save.Beaker;
        var previousSpares = Save.SpareBeakers;
        if (Station.OutputSlot.Quantity > 0)
        {
            // The player receives a copy of the output. The commit then clears the slot and throws
            // if anything is left in it.
            var output = Station.OutputSlot.ItemInstance.GetCopy(-1);
            InventoryExchange.Run(System.Array.Empty<InventoryExchange.Cost>(), new[] { output }, 0f,
                () =>
                {
                    Station.OutputSlot.ClearStoredInstance(true);
                    if (Station.OutputSlot.Quantity != 0)
                        throw new InvalidOperationException(ModText.T("Could not collect receiver."));
                    if (Save.HasOutput) RefineryRules.RemoveBeaker(Save);
                },
                () =>
                {
                    Station.OutputSlot.SetStoredItem(output, true);
                    Save.Beaker = previousBeaker;
                    Save.SpareBeakers = previousSpares;
                    Save.HasOutput = true;
                });
        }
        else if (!Save.Beaker)
        {
            var beakerSlot = InventoryExchange.Find("strainonator.emptybeaker") ??
                throw new InvalidOperationException(ModText.T("Requires an empty beaker ordered through SON."));
            InventoryExchange.Run(new[] { new InventoryExchange.Cost(beakerSlot, 1) },
                System.Array.Empty<ItemInstance>(), 0f,
                () => Save.Beaker = true, () => Save.Beaker = false);
        }
        else
        {
            // An empty beaker is present, so one new empty beaker instance is given to the player
            // and the beaker is removed from the save.
            var beaker = GeneticsItems.Get("strainonator.emptybeaker").GetDefaultInstance(1);
            InventoryExchange.Run(System.Array.Empty<InventoryExchange.Cost>(), new[] { beaker }, 0f,
                () => RefineryRules.RemoveBeaker(Save),
                () => { Save.Beaker = previousBeaker; Save.SpareBeakers = previousSpares; });
        }
        Update(0f);
        SonTutorialReceiverInteraction.Completed(this, tutorial);
    }

    internal void PreparationResumed()
    {
        _preparationActive = true;
        _cancelPreparation = false;
    }

    /// <summary>
    /// Returns false and clears the pending flag when there is no batch or it is already
    /// processing. Batches without Inputs cannot be refunded, so they only report a message.
    /// Otherwise it stops this station's pour and asks NativeFiltration to refund. On an exception
    /// the pending flag stays set, which makes Update retry.
    /// </summary>
    internal bool CancelPreparation()
    {
        var batch = Save.Batch;
        if (batch == null || batch.Processing) { _cancelPreparation = false; return false; }
        if (batch.Inputs == null)
        {
            PourFailure = ModText.T("Older batch: exact refund unavailable. Continue to finish.");
            return false;
        }
        _cancelPreparation = true;
        _preparationActive = false;
        if (RefineryPour.IsFor(this)) RefineryPour.Stop(true);
        try
        {
            NativeFiltration.CancelPreparation(this);
            _cancelPreparation = false;
            PourFailure = null;
            // The released input reservation must reach the slot locks straight away.
            SyncInputLocks();
            RefineryBeakerPanel.ContentsChanged(this);
            return true;
        }
        catch (Exception ex) { PourFailure = ex.Message; return false; }
    }

    /// <summary>
    /// Index 0 is the product slot and index 1 is the mixer slot. Both are locked while any offline
    /// condition holds. Otherwise a slot is locked only when an unprocessed batch reserves its
    /// index. The offline state is also passed as the second flag.
    /// </summary>
    internal void SyncInputLocks()
    {
        var slots = new[] { Station.ProductSlot, Station.MixerSlot };
        var offlineBlock = SonTransactions.StationBlockReason != null ||
                           StrainPersistence.Failed || !SonService.Ready || NativeFiltration.Busy;
        for (var i = 0; i < slots.Length; i++)
        {
            var reservedInput = Save.Batch is { Processing: false, Inputs: { } } batch &&
                               batch.Inputs.Indices.Contains(i);
            _inputLocks.Set(slots[i], offlineBlock || reservedInput, offlineBlock);
        }
    }
    internal bool OwnsInputAddLock(int index) => _inputLocks.OwnsAdd(index == 0 ? Station.ProductSlot : Station.MixerSlot);

    /// <summary>
    /// Does nothing before the retry time or once every bottle for the batch has been released. The
    /// callback treats a GUID as released when trash with that GUID already exists or
    /// CreateTrashItem returns one, so retrying the same GUID does not spawn a duplicate. A failure
    /// waits 2 seconds and is logged only when its message changes.
    /// </summary>
    private void ReleaseCelluratorTrash(RefineryBatch batch)
    {
        if (Time.unscaledTime < _trashRetryAt || batch.TrashBottlesReleased >= batch.Quantity) return;
        try
        {
            RefiningAgent.EnsureTrash();
            var manager = NetworkSingleton<TrashManager>.Instance;
            if (manager == null) { _trashRetryAt = Time.unscaledTime + 2f; return; }
            if (!CelluratorWasteRules.ReleaseOne(batch, guid =>
                    manager._trashItems.ToArray().Any(t => t != null &&
                        string.Equals(t.GUID.ToString(), guid, StringComparison.OrdinalIgnoreCase)) ||
                    manager.CreateTrashItem("strainonator.cellurator.empty",
                        Station.transform.TransformPoint(RefineryPlacement.ModelOffset + new Vector3(0.7f, 1.0837561f, -0.622f)),
                        Station.transform.rotation, Station.transform.TransformDirection(new Vector3(0f, -0.2f, -0.2f)),
                        guid) != null))
                throw new InvalidOperationException(ModText.T("Empty bottle could not be released; retrying shortly."));
            _trashFailure = null;
        }
        catch (Exception ex)
        {
            _trashRetryAt = Time.unscaledTime + 2f;
            if (_trashFailure != ex.Message) BrateVoMod.Log.Warning("Cellurator empty bottle: " + ex.Message);
            _trashFailure = ex.Message;
        }
    }

    /// <summary>
    /// Works like ReleaseCelluratorTrash, with InputVesselWaste as the target count. The vessel
    /// item depends on whether the input was a strain flask. If CreateTrashItem throws, the GUID is
    /// checked again, and the item counts as released if it exists anyway.
    /// </summary>
    private void ReleaseInputBeakerTrash(RefineryBatch batch)
    {
        if (Time.unscaledTime < _beakerTrashRetryAt ||
            batch.TrashBeakersReleased >= RefineryRules.InputVesselWaste(batch)) return;
        try
        {
            var manager = NetworkSingleton<TrashManager>.Instance;
            if (manager == null) { _beakerTrashRetryAt = Time.unscaledTime + 2f; return; }
            if (!RefineryBeakerWaste.ReleaseOne(batch, guid =>
                    {
                        if (manager._trashItems.ToArray().Any(t => t != null &&
                                string.Equals(t.GUID.ToString(), guid, StringComparison.OrdinalIgnoreCase))) return true;
                        var vessel = RefineryBeakerWaste.Ensure(manager, TryFlask(batch.InputId, out _));
                        var point = Station.transform.TransformPoint(RefineryPlacement.ModelOffset +
                            new Vector3(0.4f, 1.0837561f, -0.622f));
                        try
                        {
                            return manager.CreateTrashItem(vessel.ID, point,
                                Station.transform.rotation, Station.transform.TransformDirection(new Vector3(0f, -0.2f, -0.2f)),
                                guid) != null ||
                                manager._trashItems.ToArray().Any(t => t != null &&
                                    string.Equals(t.GUID.ToString(), guid, StringComparison.OrdinalIgnoreCase));
                        }
                        catch
                        {
                            if (manager._trashItems.ToArray().Any(t => t != null &&
                                    string.Equals(t.GUID.ToString(), guid, StringComparison.OrdinalIgnoreCase)))
                                return true;
                            throw;
                        }
                    }))
                throw new InvalidOperationException(ModText.T("Empty input vessel could not be released; retrying shortly."));
            _beakerTrashFailure = null;
        }
        catch (Exception ex)
        {
            _beakerTrashRetryAt = Time.unscaledTime + 2f;
            if (_beakerTrashFailure != ex.Message) BrateVoMod.Log.Warning("Refinery empty input vessel: " + ex.Message);
            _beakerTrashFailure = ex.Message;
        }
    }

    /// <summary>
    /// Runs once per frame for each runtime, and once from the constructor. The order matters:
    /// locks and the model are settled first, processing starts, the timer and delivery advance,
    /// then colours, model state, the prompt and sounds are derived from the save as it stands
    /// after those steps.
    /// </summary>
    internal void Update(float delta, bool reconcileOutput = true)
    {
        if (Station == null || Station.IsDestroyed) return;
        // The generation is read before TryGetTarget, so the UI refresh can tell whether that call
        // changed the quality target.
        int qualityGeneration = Quality.Generation;
        Quality.TryGetTarget(out _);
        if (_constructed) RefineryQualityUI.Refresh(this, Quality.Generation != qualityGeneration);
        // Retries a cancellation that failed earlier, but only while no pour targets this station.
        if (_cancelPreparation && !RefineryPour.IsFor(this)) CancelPreparation();
        SyncInputLocks();
        var save = Save;
        // If the output left the slot by some other route, the beaker state is cleared to match.
        if (reconcileOutput && save.HasOutput && Station.OutputSlot.Quantity == 0)
        {
            RefineryRules.RemoveBeaker(save);
            RefineryBeakerPanel.ContentsChanged(this);
        }
        // The model is swapped only while no pour or dispenser feed is using it.
        if (DesiredVariant() != _premium && !RefineryPour.IsFor(this) && !ReceiverFeeding)
        {
            _premium = DesiredVariant();
            Model.Dispose();
            Model = new RefineryModel(Station.transform, _premium);
            SetupDisplayAndAudio();
        }
        foreach (var renderer in _donorRenderers)
            if (renderer != null && !GeneticsStations.IsNativePlacementArrow(renderer)) renderer.enabled = false;
        UpdateInputDisplay();
        var batch = save.Batch;
        // Automatic work stops while the game is paused, on clients, or while any service, save or
        // transaction is busy, faulted or unavailable.
        var automaticBlocked = Time.timeScale <= 0f || !InstanceFinder.IsServer || !SonService.Ready ||
                               StrainPersistence.Failed || ReGeneRuntime.Saving || ReGeneRuntime.Faulted ||
                               SonTransactions.Faulted || SonTransactions.Busy || ReGeneRuntime.Busy || NativeFiltration.Busy;

        Model.Dispenser.Tick(save, delta, automaticBlocked);
        // Forces the station's start threshold to exactly 1, with min and max both 1. It is
        // reconfigured only when any of the three values differs.
        if (!automaticBlocked && Station.stationConfiguration?.StartThrehold is { } threshold &&
            (threshold.Value != 1f || threshold.MinValue != 1f || threshold.MaxValue != 1f))
        {
            threshold.Configure(1f, 1f, true);
            threshold.SetValue(1f, true);
        }
        // Processing does not start while automation is blocked, the dispenser is feeding, a pour
        // targets this station, a cancellation is pending, or preparation was paused for a batch
        // with Inputs.
        if (RefineryRules.TryBeginProcessing(save, automaticBlocked || ReceiverFeeding ||
                RefineryPour.IsFor(this) || _cancelPreparation || (batch?.Inputs != null && !_preparationActive)))
        {
            SonProgression.NotifyStep("machine.poured", StrainKind.Meth);
            SonProgression.NotifyStep("machine.processing", StrainKind.Meth);
            RefineryBeakerPanel.ContentsChanged(this);
            BrateVoMod.Log.Msg($"Refinery: both pours complete; " +
                                 $"starting {save.Batch.DurationSeconds:0.##}-second refinement automatically.");
        }
        if (batch is { Processing: true })
        {
            if (!automaticBlocked) ReleaseCelluratorTrash(batch);
            if (!automaticBlocked) ReleaseInputBeakerTrash(batch);
            // Output is delivered only when the timer is at zero, the output slot is empty, and
            // every bottle and input vessel has been released as trash.
            batch.RemainingSeconds = RefineryRules.Tick(batch.RemainingSeconds, delta, automaticBlocked);
            if (!automaticBlocked && batch.RemainingSeconds == 0 && Station.OutputSlot.Quantity == 0 &&
                batch.TrashBottlesReleased == batch.Quantity &&
                batch.TrashBeakersReleased == RefineryRules.InputVesselWaste(batch))
            {
                var output = GeneticsItems.Get(batch.OutputId).GetDefaultInstance(batch.Quantity)
                    .Cast<QualityItemInstance>();
                output.SetQuality((EQuality)batch.Quality);
                NativeFiltration.Deliver(this, output);
                RefineryBeakerPanel.ContentsChanged(this);
            }
        }
        SyncInputLocks();
        batch = save.Batch;
        // With no batch, elapsed equals the full duration when output is present and 0 otherwise.
        // For example, a 60-second batch with 15 seconds left gives an elapsed of 45.
        float total = batch?.DurationSeconds ?? ModConfig.Settings.ChemicalRefineryProcessingSeconds;
        float elapsed = batch == null ? save.HasOutput ? total : 0 : total - batch.RemainingSeconds;
        string inputId = batch?.InputId ?? Station.ProductSlot.ItemInstance?.Definition.ID;
        // A batch stores quality one above the colour index, so batch quality 3 gives 2. Without a
        // batch, the product slot's quality is used directly, or -1 when there is none.
        int visualQuality = batch != null ? batch.Quality - 1 :
            (int?)Station.ProductSlot.ItemInstance?.TryCast<QualityItemInstance>()?.Quality ?? -1;
        // When output exists but no input id can be found, the previous input colour is kept.
        if (inputId != null || !save.HasOutput)
            Model.SetInputColor(InputColor(inputId, visualQuality, true));
        int? outputQuality = batch?.Quality ??
            (int?)(Station.OutputSlot.ItemInstance?.TryCast<QualityItemInstance>()?.Quality);
        Model.SetOutputColor(outputQuality.HasValue
            ? RefineryLiquidColors.ForQuality(outputQuality.Value, true) : null);
        Model.SetState(save.Beaker, batch?.Processing ?? false, save.HasOutput, elapsed,
            batch?.MethFraction ?? 0f, batch?.ReagentFraction ?? 0f, RefineryPour.Transferring(this),
            RefineryPour.Transferring(this, true), automaticBlocked, total);
        UpdateCountdown();
        _receiverTarget.transform.position = Model.ReceiverPoint;
        // Message precedence: a recent error, then collectible output, then dispenser feeding,
        // then the batch state, then the beaker state.
        _receiverPrompt.SetMessage(Time.unscaledTime < _receiverErrorUntil ? _receiverError :
            save.HasOutput ? ModText.T("Collect refined meth base") : ReceiverFeeding ?
                (Model.Dispenser.Loading ? ModText.T("Loading beakers") : ModText.T("Positioning the next beaker")) :
            batch != null ? batch.Processing ? ModText.T("Processing: ") + RefineryRules.Countdown(batch.RemainingSeconds, total) :
                RefineryRules.ReadyToProcess(batch) ? ModText.T("Inputs ready - starting refinement") :
                ModText.T("Finish pouring both inputs") :
            save.Beaker ? ModText.T("Remove empty beaker") : ModText.T("Place empty beaker"));
        var soundCues = Model.Dispenser.Sounds;
        if (!automaticBlocked && Model.Dispenser.Clink) _sounds?.Glass();
        // Index 0 is the round flask, 1 the magenta beaker and 2 the conical flask. Each boiling
        // flask adds the boil cue offset by its index.
        for (var i = 0; i < 3; i++)
        {
            var vessel = i switch { 0 => "Round_Flask_Contents", 1 => "Magenta_Beaker_Contents", _ => "Conical_Flask_Contents" };
            if (batch is { Processing: true } && !automaticBlocked &&
                RefineryRules.BubbleWarm(elapsed, i == 2, total) && Model.ContainsLiquid(vessel))
                soundCues |= StationSoundRules.Bit(StationSoundCue.Boil_ProcessActive + i);
            float impact = Model.DripImpactAge(i);
            // Plays a drip when an impact age appears or falls below the last one seen, which
            // means a new drop has landed.
            if (!automaticBlocked && impact >= 0f && (_dripAges[i] < 0f || impact < _dripAges[i])) _sounds?.Drip();
            _dripAges[i] = impact;
        }
        if (batch is { Processing: true } && (Model.ContainsLiquid("Round_Flask_Contents") ||
                                              Model.ContainsLiquid("Conical_Flask_Contents")))
            soundCues |= StationSoundRules.Bit(StationSoundCue.Burner);
        if (batch is { Processing: true } && RefineryRules.CoilActive(elapsed, total))
            soundCues |= StationSoundRules.Bit(StationSoundCue.Pour);
        _sounds?.Update(soundCues, save.HasOutput, 0, automaticBlocked, false);
        BeakerSlot.Sync();
        RefineryBeakerPanel.Flush(this);
    }

    /// <summary>
    /// Shows the full duration when idle with no output and zero when output is waiting. The text
    /// mesh is rebuilt only when the string changes.
    /// </summary>
    private void UpdateCountdown()
    {
        if (_clockText == null) return;
        var save = Save;
        var total = save.Batch?.DurationSeconds ?? ModConfig.Settings.ChemicalRefineryProcessingSeconds;
        var remaining = save.Batch?.RemainingSeconds ?? (save.HasOutput ? 0 : total);
        var time = RefineryRules.Countdown(remaining, total);
        if (_clockText.text == time) return;
        _clockText.text = time;
        _clockText.ForceMeshUpdate();
    }

    /// <summary>
    /// Iterates over a copy because entries are removed during the loop. For a destroyed station,
    /// the save entry is removed only when it holds no beaker, no output and no batch. Update
    /// errors are logged once per distinct message, so a repeating failure does not flood the log.
    /// </summary>
    internal static void TickAll()
    {
        foreach (var runtime in Stations.Values.ToArray())
        {
            if (runtime.Station == null || runtime.Station.IsDestroyed)
            {
                runtime._receiverPrompt.Dispose();
                runtime.Quality.Dispose();
                runtime.BeakerSlot.Dispose();
                runtime.ClearInputDisplay();
                runtime._sounds?.Dispose();
                runtime.Model.Dispose();
                if (StrainPersistence.Data.Refineries.TryGetValue(runtime.Id, out var intentionallyEmpty) &&
                    !intentionallyEmpty.Beaker && !intentionallyEmpty.HasOutput && intentionallyEmpty.Batch == null)
                    StrainPersistence.Data.Refineries.Remove(runtime.Id);
                Stations.Remove(runtime.Id);
                continue;
            }
            try { runtime.Update(Time.deltaTime); runtime._failure = null; }
            catch (Exception ex)
            {
                if (runtime._failure != ex.Message)
                    BrateVoMod.Log.Error("Refinery runtime: " + ex);
                runtime._failure = ex.Message;
            }
        }
    }

    /// <summary>
    /// Stops shared pour, UI and routine state, then disposes every runtime's objects and empties
    /// the map. Persisted save entries are left untouched.
    /// </summary>
    internal static void Clear()
    {
        RefineryQualityUI.Clear();
        RefineryEmployeeRoutine.Clear();
        RefineryPour.Stop(true);
        foreach (var runtime in Stations.Values)
        {
            runtime.Quality.Dispose();
            runtime._inputLocks.Clear();
            runtime._receiverPrompt.Dispose();
            runtime.BeakerSlot.Dispose();
            runtime.ClearInputDisplay();
            runtime._sounds?.Dispose();
            if (runtime._receiverTarget != null) Object.Destroy(runtime._receiverTarget);
            runtime.Model.Dispose();
        }
        Stations.Clear();
    }

    /// <summary>
    /// Destroys the staged display root together with its tinted material clones.
    /// </summary>
    private void ClearInputDisplay()
    {
        if (_inputDisplay != null) Object.Destroy(_inputDisplay);
        foreach (var material in _inputMaterials)
            if (material != null) Object.Destroy(material);
        _inputMaterials.Clear();
    }
}
