/*
 * Changes how packaging stations behave for pseudo packaging, manages a read-only output slot that
 * hands back saved empty pseudo packages, and builds a model of an empty blister tray. The
 * dispatch methods check station relevance and send the UI, state and slot-filter questions to the
 * pseudo packaging code. Each basic station with a positive saved count gets an output slot,
 * registered both by station GUID and by slot pointer. Every change to that slot is written into
 * the shared quantity dictionary that Loaded installs. While the canvas is open, the panel shows
 * one extra slot UI beside the native output slot, and Hide undoes that. Loaded must run before
 * Get. Tick handles lock changes, stations that disappear and deferred UI refreshes. BeforeSave
 * checks that every slot still matches its saved quantity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Packaging;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using UnityEngine;
namespace BrateVo;

/// <summary>
/// Each Try method returns false when it leaves the decision to the caller, and true when its out
/// value or UI work should be used.
/// </summary>
internal static class PseudoPackagingDispatch {
    internal static bool TryUpdateUI(PackagingStationCanvas panel) {
        // Runs before the relevance check, so the legacy output panel refreshes for every station,
        // relevant or not.
        PseudoPackagingOutputPanel.Refresh(panel);
        if (!PseudoPackaging.Relevant(panel.Station)) return false;
        PseudoPackaging.UpdateUI(panel);
        return true;
    }
    internal static bool TryBegin(PackagingStationCanvas panel) {
        if (!PseudoPackaging.Relevant(panel.Station)) return false;
        PseudoPackaging.Begin(panel);
        return true;
    }
    internal static bool TryState(PackagingStation station,
            out PackagingStation.EState state) {
        // MissingItems is the default, and it is also what a relevant station reports when
        // CanStart fails.
        state = PackagingStation.EState.MissingItems;
        if (!PseudoPackaging.Relevant(station)) return false;
        if (PseudoPackaging.CanStart(station, out _))
            state = PackagingStation.EState.CanBegin;
        return true;
    }
    internal static bool Owns(PackagingStation station)
        => PseudoPackaging.Relevant(station);
    /// <summary>
    /// Returns true when it has decided the answer in accepts (false unless set), and false to let
    /// normal filtering decide. It handles pseudo output slots, and the input slots of stations
    /// that are relevant or are given pseudo items.
    /// </summary>
    internal static bool TryFilter(ItemSlot slot, ItemInstance item,
            out bool accepts) {
        accepts = false;
        // A legacy output slot takes only empty pseudo packages that also pass every hard filter.
        if (PseudoPackagingOutputSlot.Find(slot, out _)) {
            accepts = item?.Definition.ID == "strainonator.emptypseudopackage"
                && slot.HardFilters.ToArray()
                    .All(f => f.DoesItemMatchFilter(item));
            return true;
        }
        var station = slot.SlotOwner?.TryCast<PackagingStation>();
        if (station == null || item?.Definition == null) return false;
        // The station's own output slot is left to normal filtering.
        if (slot.Pointer == station.OutputSlot.Pointer) return false;
        string id = item.Definition.ID;
        bool basic = PseudoVialItems.TryBase(id, out _);
        // Pseudo bases, pseudo vials and empty pseudo packages are handled even on stations that
        // are not relevant.
        bool outside = basic || PseudoVialItems.TryVial(id, out _)
            || id == "strainonator.emptypseudopackage";
        bool vial = id == "strainonator.emptyseedvial";
        if (!outside && !PseudoPackaging.Relevant(station)) return false;
        // Mk2 stations reject these items, because accepts is still false.
        if (station.TryCast<PackagingStationMk2>() != null) return true;
        // While the service is locked, or the runtime is saving or faulted, every handled item is
        // rejected.
        if (!SonService.Unlocked || ReGeneRuntime.Saving
            || ReGeneRuntime.Faulted || SonTransactions.Faulted) return true;
        bool productSlot = slot.Pointer == station.ProductSlot.Pointer;
        bool packagingSlot = slot.Pointer == station.PackagingSlot.Pointer;
        // Only two pairs can be accepted: a pseudo base in the product slot, or an empty seed vial
        // in the packaging slot. Every other pair is rejected.
        if (!(basic && productSlot) && !(vial && packagingSlot)) return true;
        // Every hard filter must pass, with two exceptions. The unpackaged-product filter is
        // skipped for a base in the product slot. For a vial in the packaging slot, a category
        // filter that lists the baggie category is skipped. For example, a vial that meets only a
        // baggie-category filter is accepted.
        accepts = slot.HardFilters.ToArray().All(f => {
            var unpackaged = f.TryCast<ItemFilter_UnpackagedProduct>();
            if ((!basic || !productSlot) || unpackaged == null) {
                var category = vial && packagingSlot
                    ? f.TryCast<ItemFilter_Category>() : null;
                if (category == null
                    || !category.AcceptedCategories.Contains(
                        GeneticsItems.Get("baggie").Category))
                    return f.DoesItemMatchFilter(item);
            }
            return true;
        });
        return true;
    }
}

internal static class PseudoPackagingModel {
    /// <summary>
    /// Created on first use and kept across scene loads, so every empty tray shares one material.
    /// </summary>
    static Material HiddenPills;
    static Material Hidden {
        get {
            if (HiddenPills != null) return HiddenPills;
            // Fully transparent white, so the capsule bowls draw as invisible.
            HiddenPills = new Material(Shader.Find("Sprites/Default")) {
                name = "Pseudo_EmptyPackage_HiddenPills",
                color = new Color(1, 1, 1, 0)
            };
            // Turning off the shadow pass stops the invisible bowls from casting shadows.
            HiddenPills.SetShaderPassEnabled("ShadowCaster", false);
            UnityEngine.Object.DontDestroyOnLoad(HiddenPills);
            return HiddenPills;
        }
    }
    /// <summary>
    /// Copies the tray renderer found under source into a new root under parent, with the capsule
    /// submesh hidden. It throws when the tray layout does not match.
    /// </summary>
    internal static GameObject Empty(Transform source, Transform parent) {
        // First throws if no renderer is named Tray.
        var tray = source.GetComponentsInChildren<MeshRenderer>(true).ToArray()
            .First(r => r.name == "Tray");
        var mesh = tray.GetComponent<MeshFilter>()?.sharedMesh;
        var materials = tray.sharedMaterials.ToArray();
        int bowl = Array.FindIndex(materials, m => m != null
            && PseudoAppearanceRules.IsCapsuleMaterial(m.name));
        // The layout needs exactly three submeshes, each paired with a material. One must be the
        // capsule material, one the metal material and one the glass material.
        if (mesh == null || mesh.subMeshCount != materials.Length
            || materials.Length != 3 || bowl < 0
            || materials.Count(m => m != null
                && m.name == "round pill pack metal mat") != 1
            || materials.Count(m => m != null
                && m.name == "window_glass_material") != 1)
            throw new InvalidDataException(
                "Native pseudo tray materials no longer identify the empty blister geometry.");
        // materials is a new array from ToArray, so the source tray keeps its own capsule
        // material.
        materials[bowl] = Hidden;
        var root = new GameObject("Pseudo_EmptyPackage_Graphics");
        root.transform.SetParent(parent, false);
        var part = new GameObject("Tray");
        part.transform.SetParent(root.transform, false);
        // Position and rotation are taken relative to source, so the copy keeps the tray's offset
        // inside its new root.
        part.transform.localPosition =
            source.InverseTransformPoint(tray.transform.position);
        part.transform.localRotation =
            Quaternion.Inverse(source.rotation) * tray.transform.rotation;
        // The scale ratio is worked out per axis. For example, a tray with lossy scale 0.5 under a
        // source of 2 gets a local scale of 0.25.
        var scale = tray.transform.lossyScale;
        var parentScale = source.lossyScale;
        part.transform.localScale = new(
            scale.x / parentScale.x, scale.y / parentScale.y,
            scale.z / parentScale.z);
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.AddComponent<MeshRenderer>().sharedMaterials = materials;
        return root;
    }
}

internal static class PseudoPackagingOutputPanel {
    /// <summary>
    /// Holds state for at most one bound canvas at a time.
    /// </summary>
    static PackagingStationCanvas _panel;
    static PseudoPackagingOutputSlot _output;
    static ItemSlotUI _ui;
    static RectTransform _nativeOutput;
    static Vector2 _originalPosition;
    /// <summary>
    /// The last failure message, kept so a repeated error is logged only once.
    /// </summary>
    static string _failure;
    /// <summary>
    /// Set when the canvas needs UpdateUI, which Tick runs once nothing is busy.
    /// </summary>
    static bool _dirty;

    internal static bool Bound(PackagingStationCanvas panel)
        => _panel == panel && _output?.Station == panel.Station && _ui != null;
    internal static void Refresh(PackagingStationCanvas panel) {
        // While the inventory compatibility layer defers, the existing binding is left as it is.
        if (PackagingInventoryCompatibility.Defer(panel)) return;
        try {
            RefreshCore(panel);
            _failure = null;
        } catch (Exception ex) {
            Hide();
            if (_failure != ex.Message)
                BrateVoMod.Log.Warning("Pseudo container output panel: " + ex.Message);
            _failure = ex.Message;
        }
    }

    static void RefreshCore(PackagingStationCanvas panel) {
        // The slot is shown only on an open basic station that has legacy output, and only while
        // the service is ready.
        if (panel.Station == null || !panel.IsOpen
            || panel.Station.TryCast<PackagingStationMk2>() != null
            || !SonService.Ready
            || !PseudoPackagingOutputSlot.HasOutput(panel.Station)) {
            Hide();
            return;
        }
        InventoryExchange.RequireReady();
        var output = PseudoPackagingOutputSlot.Get(panel.Station);
        // If the panel is already bound to this output, it is not rebuilt.
        if (Bound(panel) && _output == output) return;
        // Hiding first puts the native slot back, so _originalPosition captures its real place.
        Hide();
        _panel = panel;
        _output = output;
        var native = panel.OutputSlotUI.GetComponent<RectTransform>();
        _nativeOutput = native;
        _originalPosition = native.anchoredPosition;
        _ui = UnityEngine.Object.Instantiate(
            Singleton<ItemUIManager>.Instance.ItemSlotUIPrefab,
            native.parent, false);
        _ui.name = "PseudoContainerOutput";
        _ui.Rect = _ui.GetComponent<RectTransform>();
        _ui.Rect.anchorMin = native.anchorMin;
        _ui.Rect.anchorMax = native.anchorMax;
        _ui.Rect.pivot = native.pivot;
        _ui.Rect.sizeDelta = native.sizeDelta;
        _ui.Rect.localScale = native.localScale;
        // The native slot moves left and the new slot moves right, by half of the width plus a 16
        // gap. For an 80-wide slot, each moves 48, so their centres end up 96 apart with a 16 gap
        // between them.
        float width = (Math.Max(native.rect.width, 64f) + 16f) * .5f;
        native.anchoredPosition = _originalPosition + Vector2.left * width;
        _ui.Rect.anchoredPosition = _originalPosition + Vector2.right * width;
        // The native label is copied if there is one. Otherwise a centred label is built below the
        // slot.
        var source = native.Find("Label");
        TMP_Text label;
        if (source != null)
            label = UnityEngine.Object.Instantiate(source, _ui.transform, false)
                .GetComponent<TMP_Text>();
        else {
            var labelObject = new GameObject("Label");
            labelObject.transform.SetParent(_ui.transform, false);
            label = labelObject.AddComponent<TextMeshProUGUI>();
            label.font = panel.InstructionLabel.font;
            label.rectTransform.anchorMin =
                label.rectTransform.anchorMax = new(.5f, 0);
            label.rectTransform.anchoredPosition = new(0, -26);
        }
        label.text = ModText.T("Legacy\npackages");
        label.fontSize = 14;
        label.enableAutoSizing = false;
        label.enableWordWrapping = true;
        label.alignment = TextAlignmentOptions.Center;
        label.rectTransform.sizeDelta = new(
            Math.Max(native.rect.width, 64f) + 10f, 42f);
        _ui.AssignSlot(output.Slot);
        _ui.gameObject.SetActive(true);
        var manager = Singleton<ItemUIManager>.Instance;
        // A new list copies the secondary slots and adds the output slot once, so quick move can
        // take items out of it.
        var slots = new Il2CppSystem.Collections.Generic
            .List<ItemSlot>();
        if (manager.SecondarySlots != null)
            foreach (var slot in manager.SecondarySlots) slots.Add(slot);
        if (!slots.Contains(output.Slot)) slots.Add(output.Slot);
        manager.EnableQuickMove(manager.PrimarySlots, slots);
        // Asks Tick to run the native UpdateUI so the station view reflects the new slot.
        _dirty = true;
    }
    internal static void Dirty(PseudoPackagingOutputSlot output) {
        if (_output == output) _dirty = true;
    }
    internal static void Detach(PseudoPackagingOutputSlot output) {
        if (_output == output) Hide();
    }
    /// <summary>
    /// Runs every frame. It hides the slot when the canvas closes, the station changes, the service
    /// stops being ready, or the output empties (unless deferring). It mirrors lock state and runs
    /// the pending UpdateUI once nothing is busy.
    /// </summary>
    internal static void Tick() {
        if (_panel == null) return;
        if (!_panel.IsOpen || _panel.Station != _output?.Station
            || !SonService.Ready) {
            Hide();
            return;
        }
        if (_output.Slot.Quantity == 0
            && !PackagingInventoryCompatibility.Defer(_panel)) {
            Hide();
            return;
        }
        if (_ui != null)
            _ui.SetLockVisible(_output.Slot.IsLocked
                || _output.Slot.IsRemovalLocked);
        if (!_dirty || ReGeneRuntime.Busy || SonTransactions.Busy) return;
        _dirty = false;
        _panel.UpdateUI();
    }
    /// <summary>
    /// Each step is named so Report can log failures by step. The drag ends before the slot UI is
    /// destroyed, and the native position is restored last. The fields are then reset so Bound
    /// returns false.
    /// </summary>
    internal static void Hide() {
        void Report(string step, Exception ex)
            => BrateVoMod.Log.Warning("Pseudo output UI cleanup "
                + step + ": " + ex.Message);
        RefineryRules.Recover(Report,
            ("drag", () => {
                var manager = Singleton<ItemUIManager>.Instance;
                if (_ui != null && manager != null
                    && manager.draggedSlot == _ui) manager.EndDrag();
            }),
            ("quick move", () => {
                if (_output != null)
                    Singleton<ItemUIManager>.Instance?
                        .SecondarySlots?.Remove(_output.Slot);
            }),
            ("binding", () => { if (_ui != null) _ui.ClearSlot(); }),
            ("visual", () => {
                if (_ui != null) {
                    _ui.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(_ui.gameObject);
                }
            }),
            ("position", () => {
                if (_nativeOutput != null)
                    _nativeOutput.anchoredPosition = _originalPosition;
            }));
        _panel = null; _output = null; _ui = null; _nativeOutput = null;
        _dirty = false;
    }
}

/// <summary>
/// Runs after the native Open, so the canvas is open when Refresh checks it.
/// </summary>
[HarmonyPatch(typeof(PackagingStationCanvas), nameof(PackagingStationCanvas.Open))]
internal static class PseudoPackagingOutputOpenPatch {
    [HarmonyPostfix]
    static void Postfix(PackagingStationCanvas __instance)
        => PseudoPackagingOutputPanel.Refresh(__instance);
}

/// <summary>
/// Runs before the native Close, so the extra slot is torn down while the canvas still exists.
/// </summary>
[HarmonyPatch(typeof(PackagingStationCanvas), nameof(PackagingStationCanvas.Close))]
internal static class PseudoPackagingOutputClosePatch {
    [HarmonyPrefix]
    static void Prefix() => PseudoPackagingOutputPanel.Hide();
}

/// <summary>
/// Holds one add-locked slot per basic station, from which players can take saved empty pseudo
/// packages. Every change is written back to the save dictionary.
/// </summary>
internal sealed class PseudoPackagingOutputSlot : IDisposable {
    /// <summary>
    /// Stations is keyed by station GUID string, and Owners by slot pointer so TryFilter can
    /// recognise output slots.
    /// </summary>
    static readonly Dictionary<string, PseudoPackagingOutputSlot>
        Stations = new();
    static readonly Dictionary<IntPtr, PseudoPackagingOutputSlot> Owners = new();
    /// <summary>
    /// The dictionary installed by Loaded. Each instance keeps its own reference in _save, so a
    /// slot from an older load fails ValidateSlot.
    /// </summary>
    static Dictionary<string, int> _outputs;
    readonly Dictionary<string, int> _save;
    internal readonly PackagingStation Station;
    internal readonly string Id;
    internal readonly ItemSlot Slot = new(false);
    bool _disposed;
    /// <summary>
    /// Null while removal is not blocked. While blocked, it holds the removal lock value from
    /// before blocking began.
    /// </summary>
    bool? _previousRemovalLock;

    PseudoPackagingOutputSlot(PackagingStation station, string id,
            Dictionary<string, int> save) {
        Station = station; Id = id; _save = save;
        int saved = save.GetValueOrDefault(id);
        if (saved > 0) {
            var instance = GeneticsItems.Get("strainonator.emptypseudopackage")
                .GetDefaultInstance(saved);
            // A saved count above the stack limit is rejected rather than put into one slot.
            if (saved > instance.Definition.StackLimit)
                throw new InvalidDataException(ModText.T(
                    "Saved pseudo containers exceed their native stack limit."));
            Slot.SetStoredItem(instance, true);
            ReGeneRuntime.Verify(Slot, instance);
        }
        // Add-locking lets players take containers but not put any in. The constructor throws if
        // the lock did not take effect.
        Slot.SetIsAddLocked(true);
        if (!Slot.IsAddLocked) throw new InvalidOperationException(
            ModText.T("Could not make the container output read-only."));
        Owners.Add(Slot.Pointer, this);
        // Both change callbacks go to Changed, so every change is captured.
        Slot.onItemDataChanged = (Il2CppSystem.Action)new Action(Changed);
        Slot.onItemInstanceChanged = (Il2CppSystem.Action)new Action(Changed);
        VerifySaved();
    }
    /// <summary>
    /// Throws away slots from any earlier load before adopting the new dictionary.
    /// </summary>
    internal static void Loaded(Dictionary<string, int> outputs) {
        Clear();
        PseudoPackagingRules.ValidateOutputs(outputs);
        _outputs = outputs;
    }
    internal static PseudoPackagingOutputSlot Get(PackagingStation station) {
        if (_outputs == null) throw new InvalidOperationException(
            ModText.T("Pseudo container output persistence is not ready."));
        if (!SonService.Ready || station == null
            || station.TryCast<PackagingStationMk2>() != null)
            throw new InvalidOperationException(ModText.T(
                "Pseudo containers require a loaded basic Packaging Station."));
        string id = GeneticsStations.GuidFor(station);
        // A GUID already registered to a different station object counts as a duplicate identity.
        if (Stations.TryGetValue(id, out var existing)) {
            if (existing.Station != station) throw new InvalidOperationException(
                ModText.T("Duplicate packaging station identity."));
            return existing;
        }
        // Slots are created only for stations with a positive saved count.
        if (_outputs.GetValueOrDefault(id) <= 0)
            throw new InvalidOperationException(ModText.T(
                "This station has no legacy pseudo packages to collect."));
        InventoryExchange.RequireReady();
        Stations.Add(id, existing = new(station, id, _outputs));
        return existing;
    }
    internal static bool Find(ItemSlot slot,
            out PseudoPackagingOutputSlot owner)
        => Owners.TryGetValue(slot.Pointer, out owner);
    void Changed() {
        if (_disposed) return;
        try {
            Capture();
            PseudoPackagingOutputPanel.Dirty(this);
        } catch (Exception ex) {
            // A capture failure marks the transaction system failed instead of letting the
            // exception escape the callback.
            SonTransactions.Fail(
                "Pseudo container output could not be captured. Quit without saving: "
                + ex.Message);
        }
    }
    internal void Capture() {
        ValidateSlot();
        // An empty slot removes its key, so HasOutput stops reporting this station.
        if (Slot.Quantity == 0) _save.Remove(Id);
        else _save[Id] = Slot.Quantity;
    }
    void ValidateSlot() {
        if (_disposed || _save != _outputs)
            throw new InvalidOperationException(ModText.T(
                "Pseudo output belongs to a different save."));
        int quantity = Slot.Quantity;
        // An empty slot with no item is valid. Otherwise the quantity must be 1 to 20 and the item
        // must match a default empty package, so quantity 0 with an item left in the slot throws.
        if (quantity == 0 && Slot.ItemInstance == null) return;
        if (quantity < 1 || quantity > 20 || !PseudoVialItems.Same(
                Slot.ItemInstance, GeneticsItems.Get("strainonator.emptypseudopackage")
                    .GetDefaultInstance(quantity)))
            throw new InvalidDataException(ModText.T(
                "Unexpected item data in the pseudo container output."));
    }
    internal void VerifySaved() {
        ValidateSlot();
        // A missing key counts as 0, which matches an empty slot.
        if (_save.GetValueOrDefault(Id) != Slot.Quantity)
            throw new InvalidOperationException(ModText.T(
                "Pseudo container output and saved quantity disagree."));
    }
    internal static bool HasOutput(PackagingStation station) {
        if (station == null || station.TryCast<PackagingStationMk2>() != null
            || !station.Initialized) return false;
        // The GUID is rewritten in D format before lookup. A station is occupied if its saved
        // count is positive or a live slot still holds items.
        if (Guid.TryParse(station.GUID.ToString(), out var guid)) {
            string id = guid.ToString("D");
            return _outputs?.GetValueOrDefault(id) > 0
                || Stations.TryGetValue(id, out var slot)
                    && slot.Slot.Quantity > 0;
        }
        return false;
    }
    internal static bool Occupied(BuildableItem item) {
        var station = item.TryCast<PackagingStation>();
        return station != null
            && (HasOutput(station) || PseudoPackaging.Reserved(station));
    }
    void UpdateLocks() {
        // Removal is allowed only on a ready server with at most one client, while nothing is
        // saving, busy or faulted.
        bool host = SonService.Ready && InstanceFinder.IsServer
            && InstanceFinder.ServerManager.Clients.Count <= 1;
        bool blocked = !host || ReGeneRuntime.Saving || ReGeneRuntime.Busy
            || ReGeneRuntime.Faulted || SonTransactions.Busy
            || SonTransactions.Faulted;
        // The first blocked tick saves the earlier lock value and locks removal. Further blocked
        // ticks keep that saved value, and the first unblocked tick restores it.
        if (blocked && _previousRemovalLock == null) {
            _previousRemovalLock = Slot.IsRemovalLocked;
            Slot.SetIsRemovalLocked(true);
        } else if (!blocked && _previousRemovalLock != null) {
            Slot.SetIsRemovalLocked(_previousRemovalLock.Value);
            _previousRemovalLock = null;
        }
    }
    internal static void Tick() {
        // ToArray takes a snapshot, so entries can be removed from Stations inside the loop.
        foreach (var item in Stations.Values.ToArray()) {
            if (item.Station == null || item.Station.IsDestroyed) {
                // If a station disappears while its slot still holds containers, the transaction
                // system is marked failed, because those items would be lost.
                if (item.Slot.Quantity > 0)
                    SonTransactions.Fail(
                        "A packaging station disappeared with uncollected containers. Quit without saving.");
                item.Dispose(); Stations.Remove(item.Id);
                continue;
            }
            item.UpdateLocks();
        }
    }
    internal static void BeforeSave() {
        if (_outputs == null) return;
        foreach (var item in Stations.Values) {
            if (item.Station == null || item.Station.IsDestroyed) {
                // Saving is refused while a missing station still holds containers. Every slot
                // must match its saved quantity.
                if (item.Slot.Quantity > 0) throw new InvalidOperationException(
                    ModText.T("Cannot save uncollected pseudo containers from a missing station."));
            }
            item.VerifySaved();
        }
        PseudoPackagingRules.ValidateOutputs(_outputs);
    }
    /// <summary>
    /// Can be called more than once. It unbinds the panel and unhooks the slot, but the caller must
    /// remove the entry from Stations.
    /// </summary>
    public void Dispose() {
        if (_disposed) return;
        PseudoPackagingOutputPanel.Detach(this);
        Slot.onItemDataChanged = null;
        Slot.onItemInstanceChanged = null;
        Owners.Remove(Slot.Pointer);
        _disposed = true;
    }
    internal static void Clear() {
        PseudoPackagingOutputPanel.Hide();
        foreach (var item in Stations.Values) item.Dispose();
        // Setting _outputs to null makes Get throw until the next Loaded.
        Stations.Clear(); Owners.Clear(); _outputs = null;
    }
}
