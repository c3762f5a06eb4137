/*
 * Turns a native mixing station into a spore chamber, for both its station panel and its placed
 * object. SporeChamberPanel adds a second ingredient slot and plus sign to the open mixing-station
 * panel and shifts the native widgets to make room. It remembers their original positions so Hide
 * can restore them, and a Harmony prefix calls Hide whenever the native panel closes.
 * SporeChamberSave, SporeChamberBatch and SporeChamberRules hold persisted chamber state, check it
 * on load and compute input checks, timing and animation values. SporeChamberPlacement builds one
 * cached prefab clone with its own footprint, bounds, camera and interaction points, plus a
 * placement ghost and a generated icon.
 */
using System.Collections;
using System.Linq;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Stations;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrateVo;
using Il2CppSystem.Collections.Generic;

/// <summary>
/// Runs before every MixingStationInterface.Close, so the added widgets are gone and native
/// positions are restored before the panel closes.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(MixingStationInterface), nameof(MixingStationInterface.Close))]
static class SporeChamberPanelClosePatch
{
    [HarmonyLib.HarmonyPrefix]
    static void Prefix() => SporeChamberPanel.Hide();
}

static class SporeChamberPanel
{
    /// <summary>
    /// Panel that currently carries the added widgets; null whenever nothing is added.
    /// </summary>
    static MixingStationInterface _panel;
    static SporeChamberIngredientSlot _ingredient;
    static ItemSlotUI _ui;
    static RectTransform _plus;
    /// <summary>
    /// Original anchored position of each native widget that Move shifted, recorded once per rect
    /// so Hide can put it back.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<RectTransform, Vector2> Positions = new();
    /// <summary>
    /// Set when a new slot is added or the chamber contents change; Flush consumes it.
    /// </summary>
    static bool _refreshPending;
    /// <summary>
    /// Message of the last Refresh failure, so the same error repeated on later calls is logged
    /// only once.
    /// </summary>
    static string _failure;

    /// <summary>
    /// Rebuilds the added widgets only when the panel, the ingredient or the slot UI changed;
    /// otherwise it only reapplies the shifted positions and the lock icon.
    /// </summary>
    internal static void Refresh(MixingStationInterface panel)
    {
        // A station that is not a chamber gets any leftover widgets removed.
        if (!NativeGeneticsMixing.Chamber(panel.Station))
        {
            Hide();
            return;
        }

        try
        {
            var ingredient = SporeChamberRuntime.Get(panel.Station).Ingredient;
            if (_panel != panel || _ingredient != ingredient || _ui == null)
            {
                // Hide runs before building, so widgets from an earlier panel or ingredient are
                // destroyed and native positions restored first.
                Hide();
                _panel = panel;
                _ingredient = ingredient;
                var template = panel.ProductSlotUI.GetComponent<RectTransform>();
                _ui = Object.Instantiate(ItemUIManager.Instance.ItemSlotUIPrefab, panel.MainSlotContainer, false);
                _ui.name = "SporeChamberIngredientSlot";
                _ui.Rect = _ui.GetComponent<RectTransform>();
                _ui.Rect.anchorMin = template.anchorMin;
                _ui.Rect.anchorMax = template.anchorMax;
                _ui.Rect.pivot = template.pivot;
                _ui.Rect.sizeDelta = template.sizeDelta;
                _ui.Rect.localScale = template.localScale;
                // Final row layout: product at -180, native ingredient at -60, this slot at 60,
                // preview at 250.
                _ui.Rect.anchoredPosition = new Vector2(60f, template.anchoredPosition.y);
                var label = Object.Instantiate(panel.ProductSlotUI.transform.Find("Label"), _ui.transform, false)
                    .GetComponent<TMP_Text>();
                label.text = ModText.T("Mixer (2)");
                label.fontSize = StationTextRules.BodySize;
                label.enableAutoSizing = false;
                label.enableWordWrapping = true;
                label.alignment = TextAlignmentOptions.Center;
                label.overflowMode = TextOverflowModes.Ellipsis;
                label.rectTransform.sizeDelta = new Vector2(StationTextRules.SlotWidth, 44f);
                _ui.AssignSlot(ingredient.Slot);
                _ui.gameObject.SetActive(true);
                var plusTemplate = panel.MainSlotContainer.Find("Plus").Cast<RectTransform>();
                _plus = Object.Instantiate(plusTemplate, panel.MainSlotContainer, false);
                _plus.name = "SporeChamberIngredientPlus";
                // The native plus moves to -120, between product and ingredient; this copy sits at
                // 0, between the two ingredient slots.
                _plus.anchoredPosition = new Vector2(0f, plusTemplate.anchoredPosition.y);
                var ui = ItemUIManager.Instance;
                // Copies the current secondary slots into a new list and appends the chamber slot
                // once, so quick-move can also target it.
                var secondary = new List<ItemSlot>();
                if (ui.SecondarySlots is not null)
                {
                    var slots = ui.SecondarySlots.GetEnumerator();
                    while (slots.MoveNext()) secondary.Add(slots.Current);
                }
                if (!secondary.Contains(ingredient.Slot)) secondary.Add(ingredient.Slot);
                ui.EnableQuickMove(ui.PrimarySlots, secondary);
                // Makes the next Flush recompute the native panel with the new slot in place.
                _refreshPending = true;
            }

            // Runs on every Refresh; Move keeps the first recorded position, so repeated shifts
            // never replace the true original.
            Move(panel.ProductSlotUI.Rect, -180f);
            Move(panel.IngredientSlotUI.Rect, -60f);
            Move(panel.PreviewSlotUI.Rect, 250f);
            Move(panel.MainSlotContainer.Find("Plus").Cast<RectTransform>(), -120f);
            Move(panel.MainSlotContainer.Find("Arrow").Cast<RectTransform>(), 155f);
            // The lock icon shows when adding or removing is locked.
            _ui.SetLockVisible(ingredient.Slot.IsAddLocked || ingredient.Slot.IsRemovalLocked);
            // Clearing the failure lets the same error be logged again if it comes back after a
            // success.
            _failure = null;
        }
        catch (System.Exception e)
        {
            // Removes any half-built widgets before logging.
            Hide();
            if (_failure != e.Message) BrateVoMod.Log.Error("Spore chamber panel: " + e);
            _failure = e.Message;
        }
    }

    /// <summary>
    /// TryAdd keeps the first position seen, so an already moved rect keeps its native value in
    /// Positions; only x changes.
    /// </summary>
    static void Move(RectTransform rect, float x)
    {
        Positions.TryAdd(rect, rect.anchoredPosition);
        rect.anchoredPosition = new Vector2(x, rect.anchoredPosition.y);
    }

    /// <summary>
    /// Only marks the panel; the native recomputation waits for Flush.
    /// </summary>
    internal static void ContentsChanged(SporeChamberRuntime runtime)
    {
        if (_ingredient?.Runtime == runtime) _refreshPending = true;
    }

    /// <summary>
    /// Acts only when a refresh is pending and the open panel still shows this runtime's station
    /// and ingredient, and NativeMixNaming.Owns is false for it.
    /// </summary>
    internal static void Flush(SporeChamberRuntime runtime)
    {
        if (!_refreshPending || _panel == null || !_panel.IsOpen || NativeMixNaming.Owns(_panel)
            || _panel.Station != runtime.Station || _ingredient?.Runtime != runtime) return;
        // Cleared before the native calls; if one throws, the catch sets it again and rethrows, so
        // a later Flush retries.
        _refreshPending = false;
        try
        {
            _ui?.SetLockVisible(_ingredient.Slot.IsAddLocked || _ingredient.Slot.IsRemovalLocked);
            _panel.StationContentsChanged();
            _panel.UpdateInstruction();
            _panel.UpdateBeginButton();
            _panel.UpdatePreview();
        }
        catch
        {
            _refreshPending = true;
            throw;
        }
    }

    internal static void Detach(SporeChamberIngredientSlot ingredient)
    {
        // Hides only if the detached ingredient is the one shown.
        if (_ingredient == ingredient) Hide();
    }

    /// <summary>
    /// Each cleanup step goes to RefineryRules.Recover with a label and Report, which logs a
    /// warning naming the step and the exception message.
    /// </summary>
    internal static void Hide()
    {
        static void Report(string step, System.Exception ex) =>
            BrateVoMod.Log.Warning("Chamber UI cleanup " + step + ": " + ex.Message);
        RefineryRules.Recover(Report,
            ("drag", () =>
            {
                var ui = ItemUIManager.Instance;
                // A drag that started from the added slot is ended before that slot is cleared and
                // destroyed.
                if (_ui != null && ui != null && ui.draggedSlot == _ui) ui.EndDrag();
            }),
            ("quick move", () =>
            {
                // Takes the chamber slot back out of the quick-move secondary list added in
                // Refresh.
                if (_ingredient != null) ItemUIManager.Instance?.SecondarySlots?.Remove(_ingredient.Slot);
            }),
            ("slot", () =>
            {
                if (_ui != null) _ui.ClearSlot();
            }),
            ("visual", () =>
            {
                if (_ui != null)
                {
                    // Deactivated first because Object.Destroy only takes effect at the end of the
                    // frame.
                    _ui.gameObject.SetActive(false);
                    Object.Destroy(_ui.gameObject);
                }
            }),
            ("plus", () =>
            {
                if (_plus != null)
                {
                    _plus.gameObject.SetActive(false);
                    Object.Destroy(_plus.gameObject);
                }
            }));
        // Each position is restored in its own Recover call; the null check skips rects that Unity
        // has already destroyed.
        foreach (var position in Positions)
            RefineryRules.Recover(Report, ("position", () =>
            {
                if (position.Key != null) position.Key.anchoredPosition = position.Value;
            }));
#pragma warning disable RCS1210
        // Emptying the map lets the next Move record fresh originals.
        Positions.Clear();
#pragma warning restore RCS1210
        // All references are reset, but _failure is kept so a repeated error stays unlogged.
        _panel = null;
        _ingredient = null;
        _ui = null;
        _plus = null;
        _refreshPending = false;
    }
}

/// <summary>
/// Validate requires IngredientType and IngredientJson to be both null or both set.
/// </summary>
public sealed class SporeChamberSave
{
    public string IngredientType { get; set; }
    public string IngredientJson { get; set; }
    /// <summary>
    /// Validate rejects a batch together with HasOutput.
    /// </summary>
    public SporeChamberBatch Batch { get; set; }
    public bool HasOutput { get; set; }
}

public sealed class SporeChamberBatch
{
    public string RecipeKey { get; set; } = "";
    public int Quality { get; set; }
    public bool CustomInput { get; set; }
    public string InputId { get; set; }
    public float DurationSeconds { get; set; } = SporeChamberRules.Duration;
    public float Elapsed { get; set; }
}

public static class SporeChamberRules
{
    public const int IngredientCost = 2;
    public const int OutputQuantity = 2;
    public const float Duration = 20f;
    public const float DockDuration = 1.125f;
    public const float PurchasePrice = 2312.5f;

    public static bool ValidDuration(float duration)
        => float.IsFinite(duration) && duration >= 1f && duration <= 3599f;
    /// <summary>
    /// Example: same non-empty item on both sides with 1 each and 2 ingredients passes; 1
    /// ingredient fails because of IngredientCost.
    /// </summary>
    public static bool CompleteInputs(string left, int leftQuantity, string right, int rightQuantity, int ingredientQuantity)
        => !string.IsNullOrEmpty(left) && left == right && leftQuantity >= 1 && rightQuantity >= 1 &&
           ingredientQuantity >= IngredientCost;
    /// <summary>
    /// A syringe that is neither reserved nor output drops one from the count, floored at zero:
    /// quantity 3 gives 2, 0 stays 0.
    /// </summary>
    public static int ShelfQuantity(int quantity, bool syringe, bool reservedOrOutput)
        => System.Math.Max(0, quantity - (syringe && !reservedOrOutput ? 1 : 0));
    /// <summary>
    /// Maps frames 112 to 328 onto 0 to 1, so frame 220 gives (220-112)/216 = 0.5; non-finite
    /// frames give 0.
    /// </summary>
    public static float ColorProgress(float frame)
        => float.IsFinite(frame) ? System.Math.Clamp((frame - 112f) / 216f, 0f, 1f) : 0f;
    /// <summary>
    /// Maps progress onto frames 40 to 480: elapsed 10 of 20 gives 40+440*0.5 = 260.
    /// </summary>
    public static float Frame(float elapsed, float duration = Duration)
        => 40f + 440f * System.Math.Clamp(elapsed / duration, 0f, 1f);
    /// <summary>
    /// A paused tick keeps elapsed as it is; zero, negative or non-finite deltas add nothing; the
    /// result is capped at duration, so 19.5 plus 1 gives 20.
    /// </summary>
    public static float Tick(float elapsed, float delta, bool paused, float duration = Duration)
        => paused ? elapsed : System.Math.Min(duration, elapsed + (float.IsFinite(delta) && delta > 0f ? delta : 0f));

    public static StrainRecord Next(StrainRecord source, string ingredient)
    {
        // Only spore strains can advance; others throw with a localized message.
        if (source.Kind != StrainKind.Spores)
            throw new System.InvalidOperationException(ModText.T("Requires spore syringes."));
        return StrainRules.Append(source, ingredient, null);
    }

    /// <summary>
    /// Throws InvalidDataException for any bad field; strains supply the keys a batch recipe may
    /// use.
    /// </summary>
    public static void Validate(SporeChamberSave save, System.Collections.Generic.IEnumerable<StrainRecord> strains)
    {
        if (save == null || (save.IngredientType == null) != (save.IngredientJson == null))
            throw new System.IO.InvalidDataException(ModText.T("Invalid spore chamber ingredient."));
        if (save.IngredientJson != null)
        {
            // Size limits are checked before the JSON is parsed.
            if (save.IngredientJson.Length > 16384 || string.IsNullOrWhiteSpace(save.IngredientType) ||
                save.IngredientType.Length > 128)
                throw new System.IO.InvalidDataException(ModText.T("Invalid chamber item data."));
            // Malformed JSON, missing properties or wrong value kinds throw the System.Text.Json
            // or KeyNotFound exceptions, not InvalidDataException.
            using var document = System.Text.Json.JsonDocument.Parse(save.IngredientJson);
            var root = document.RootElement;
            if (root.GetProperty("DataType").GetString() != save.IngredientType ||
                string.IsNullOrWhiteSpace(root.GetProperty("ID").GetString()) ||
                root.GetProperty("Quantity").GetInt32() is < 1 or > 10000)
                throw new System.IO.InvalidDataException(ModText.T("Invalid chamber ingredient quantity or type."));
        }
        var batch = save.Batch;
        // A batch needs no output, a valid duration, elapsed between 0 and duration, quality 0 to
        // 5 and a recipe key that names a spore strain. A null InputId passes because null
        // compared with 256 is false.
        if (batch != null && (save.HasOutput || !ValidDuration(batch.DurationSeconds) || !float.IsFinite(batch.Elapsed) ||
            batch.Elapsed < 0f || batch.Elapsed > batch.DurationSeconds || batch.Quality is < 0 or > 5 ||
            batch.InputId?.Length > 256 || !strains.Any(s => s.Key == batch.RecipeKey && s.Kind == StrainKind.Spores)))
            throw new System.IO.InvalidDataException(ModText.T("Invalid chamber batch."));
    }
}

static class SporeChamberPlacement
{
    static MixingStation _prefab;
    static SporeChamberModel _ghost;
    static Sprite _icon;
    static bool _iconWarning;
    internal static readonly Vector3 ModelOffset = new Vector3(0.75f, 0f, 0.25f);
    /// <summary>
    /// Same as ModelOffset, raised by ExtraRaise.
    /// </summary>
    internal static readonly Vector3 VisualOffset = ModelOffset + Vector3.up * ExtraRaise;
    internal const float TableRaise = 0.075f;
    internal const float ExtraRaise = 0.07599996f;
    internal static readonly Quaternion ModelRotation = Quaternion.Euler(0f, 180f, 0f);

    /// <summary>
    /// Rotates a model-space point 180° about Y, so (x, y, z) becomes (-x, y, -z), then offsets it;
    /// FloorPoint skips the raise. The arrow point (0, 0.01, -0.70) becomes (0.75, 0.01, 0.95).
    /// </summary>
    internal static Vector3 ModelPoint(Vector3 point) => VisualOffset + ModelRotation * point;
    internal static Vector3 FloorPoint(Vector3 point) => ModelOffset + ModelRotation * point;

    static void ConfigureArrow(Transform root, bool show = false) =>
        GeneticsStations.ConfigurePlacementArrow(root,
            FloorPoint(new Vector3(0f, 0.01f, -0.70f)), false, show);

    /// <summary>
    /// Builds the prefab clone once and caches it; every call reassigns BuiltItem and retries the
    /// icon.
    /// </summary>
    internal static void EnsurePrefab()
    {
        var definition = GeneticsItems.Get("strainonator.sporechamber").Cast<BuildableItemDefinition>();
        if (_prefab == null)
        {
            var source = definition.BuiltItem.Cast<MixingStation>();
            var prefab = Object.Instantiate(source, GeneticsItems.Root, false);
            try
            {
                prefab.name = "Strain-o-nator_SporeChamber";
                // The native footprint only supplies a tile template; it must have at least one
                // pair.
                var native = prefab.CoordinateFootprintTilePairs.ToArray();
                if (native.Length == 0)
                    throw new System.InvalidOperationException("Mixing station has no native footprint template.");
                var footprintRoot = new GameObject("SporeChamber_Footprint");
                footprintRoot.transform.SetParent(prefab.transform, false);
                var footprint = new List<CoordinateFootprintTilePair>();
                // Lays out 8 tiles, coordinates (0,0) to (3,1), at 0.5 spacing.
                for (var x = 0; x < 4; x++)
                {
                    for (var y = 0; y < 2; y++)
                    {
                        var tile = Object.Instantiate(native[0].footprintTile, footprintRoot.transform, false);
                        tile.X = x;
                        tile.Y = y;
                        tile.name = $"SporeChamberTile_{x}_{y}";
                        tile.transform.localPosition = new Vector3(x * 0.5f, 0f, y * 0.5f);
                        tile.transform.localRotation = Quaternion.identity;
                        tile.gameObject.SetActive(true);
                        footprint.Add(new CoordinateFootprintTilePair { coord = new Coordinate(x, y), footprintTile = tile });
                    }
                }
                // Native tiles are hidden and replaced in the footprint list.
                foreach (var nativeTile in native) nativeTile.footprintTile.gameObject.SetActive(false);
                prefab.CoordinateFootprintTilePairs = footprint;

                var collider = prefab.BoundingCollider ??
                    throw new System.InvalidOperationException("Mixing station has no placement bounds.");
                // The chamber box is given in prefab space. Seeding with its min corner and zero
                // size, rather than a default Bounds at the origin, keeps the origin out of the
                // result.
                var localBounds = new Bounds(FloorPoint(new Vector3(0.003f, 0.92550004f, 0f)), new Vector3(1.89f, 1.8510001f, 0.8f));
                var bounds = new Bounds(collider.transform.InverseTransformPoint(
                    prefab.transform.TransformPoint(localBounds.min)), Vector3.zero);
                for (var i = 0; i < 8; i++)
                {
                    // Bits of i pick each corner's signs: i = 5 (binary 101) gives (+x, -y, +z);
                    // all 8 corners land in collider space.
                    var point = localBounds.center + Vector3.Scale(localBounds.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    bounds.Encapsulate(collider.transform.InverseTransformPoint(prefab.transform.TransformPoint(point)));
                }
                collider.center = bounds.center;
                collider.size = bounds.size;

                ConfigureArrow(prefab.transform);
                ConfigureInteraction(prefab);
                prefab.gameObject.SetActive(true);
                _prefab = prefab;
            }
            catch
            {
                // A failed build destroys the partial clone and leaves _prefab null, so the next
                // call starts over.
                Object.Destroy(prefab.gameObject);
                throw;
            }
        }
        definition.BuiltItem = _prefab;
        EnsureIcon(definition);
    }

    internal static void ConfigureInteraction(MixingStation station)
    {
        // Limits the station to one mix unit per run.
        station.MaxMixQuantity = 1;
        var transform = station.transform;
        foreach (var access in station.accessPoints)
        {
            access.position = transform.TransformPoint(FloorPoint(new Vector3(0f, 0f, -0.85f)));
            access.rotation = transform.rotation * ModelRotation;
        }
        var uiTarget = transform.TransformPoint(ModelPoint(new Vector3(0.055f, 1.195f, 0.12f)));
        // Each non-null camera sits behind and above the panel and looks at uiTarget, the same
        // point used for uiPoint.
        foreach (var camera in new[] { station.CameraPosition, station.CameraPosition_CombineIngredients,
            station.CameraPosition_StartMachine })
        {
            if (camera == null) continue;
            camera.position = transform.TransformPoint(ModelPoint(new Vector3(0.055f, 1.725f, -1.05f)));
            camera.rotation = Quaternion.LookRotation(uiTarget - camera.position, Vector3.up);
        }
        var interactable = station.IntObj;
        interactable.transform.position = transform.TransformPoint(ModelPoint(new Vector3(0.055f, 1.125f, -0.4f)));
        interactable.transform.rotation = transform.rotation * ModelRotation;
        interactable.LimitInteractionAngle = false;
        interactable.MaxInteractionRange = 2.5f;
        interactable.message = "Spore-O-Nator";
        // Reuses an existing BoxCollider, or adds one, as a thin trigger in front of the chamber.
        var interactionBox = interactable.GetComponent<BoxCollider>() ??
            interactable.gameObject.AddComponent<BoxCollider>();
        interactionBox.center = Vector3.zero;
        interactionBox.size = new Vector3(1.75f, 0.6f, 0.15f);
        interactionBox.isTrigger = true;
        interactionBox.enabled = true;
        interactable.displayLocationPoint = interactable.transform;
        interactable.displayLocationCollider = interactionBox;
        // Only the chamber's own interactable stays enabled.
        foreach (var component in station.GetComponentsInChildren<InteractableObject>(true))
            if (component != interactable) component.enabled = false;
        station.uiPoint.position = uiTarget;

        foreach (var renderer in station.GetComponentsInChildren<Renderer>(true))
        {
            // Hides native renderers except footprint tiles, the placement arrow and anything
            // under a SporeChamber_Imported object.
            if (renderer.GetComponentInParent<FootprintTile>() == null && !GeneticsStations.IsNativePlacementArrow(renderer) &&
                !IsChamberVisual(renderer.transform, transform))
                renderer.enabled = false;
        }
        foreach (var collider in station.GetComponentsInChildren<Collider>(true))
        {
            // The bounding collider becomes a trigger; all other colliders except the interaction
            // box and footprint tiles are disabled, and the body box below supplies solid
            // collision.
            if (collider == station.BoundingCollider) collider.isTrigger = true;
            else if (collider != interactionBox && collider.GetComponentInParent<FootprintTile>() == null)
                collider.enabled = false;
        }

        // Reuses an existing body object, so repeated calls on one station add no duplicates.
        var body = transform.Find("SporeChamber_BodyCollision");
        if (body == null)
        {
            body = new GameObject("SporeChamber_BodyCollision").transform;
            body.SetParent(transform, false);
        }
        body.localPosition = ModelOffset;
        body.localRotation = ModelRotation;
        body.localScale = Vector3.one;
        var bodyCollider = body.GetComponent<BoxCollider>() ?? body.gameObject.AddComponent<BoxCollider>();
        // A center y of 0.4825 is half the 0.965 height, so the box rises from the model floor.
        bodyCollider.center = new Vector3(0.003f, 0.4825f, 0f);
        bodyCollider.size = new Vector3(1.89f, 0.965f, 0.8f);
        bodyCollider.isTrigger = false;
        bodyCollider.enabled = true;
    }

    static bool IsChamberVisual(Transform current, Transform root)
    {
        // Walks up the parents, stopping before root.
        for (; current != null && current != root; current = current.parent)
            if (current.name.StartsWith("SporeChamber_Imported", System.StringComparison.Ordinal)) return true;
        return false;
    }

    internal static GameObject CreateGhost(Transform parent)
    {
        // Hides the parent's own renderers, keeping footprint tiles and the arrow, then adds a
        // copy of the cached model.
        foreach (var renderer in parent.GetComponentsInChildren<Renderer>(true))
            if (renderer.GetComponentInParent<FootprintTile>() == null && !GeneticsStations.IsNativePlacementArrow(renderer))
                renderer.enabled = false;
        ConfigureArrow(parent, true);
        if (_ghost == null) _ghost = new SporeChamberModel(GeneticsItems.Root);
        return Object.Instantiate(_ghost.Root, parent, false);
    }

    static void EnsureIcon(BuildableItemDefinition definition)
    {
        if (_icon != null)
        {
            definition.Icon = _icon;
            return;
        }
        // The icon stays null while generation is pending or has failed; _icon stays null on
        // failure, so the next call retries.
        definition.Icon = null;
        try
        {
            using var model = new SporeChamberModel(GeneticsItems.Root);
            var icon = StationIcon.Generate(model.Root.transform, true);
            if (icon == null)
                throw new System.InvalidOperationException("The native icon renderer is not ready.");
            // Both icon and texture survive scene loads because the sprite is cached for later
            // definitions.
            Object.DontDestroyOnLoad(icon);
            Object.DontDestroyOnLoad(icon.texture);
            _icon = icon;
            definition.Icon = icon;
            S1API.Shops.ShopManager.RefreshItemIcon("strainonator.sporechamber");
        }
        catch (System.Exception e)
        {
            // The retry warning is logged only for the first failure.
            if (!_iconWarning) BrateVoMod.Log.Warning("Spore chamber icon generation will retry: " + e.Message);
            _iconWarning = true;
        }
    }
}
