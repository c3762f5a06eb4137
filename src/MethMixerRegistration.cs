/*
 * Registers the Crank-O-Nator as a buildable cloned from the mixing station and keeps its runtime
 * attached to built stations. Ensure builds the definition, a prefab with a 4×2 footprint,
 * reshaped geometry and the custom model, and an icon, caching each in static fields so they are
 * made once. Build events and Scan call Attach, which creates the runtime through
 * MethMixerRuntime.Get and records failures for retry. Scan calls Ensure again only when the
 * prefab, icon or subscription is missing. Clear removes the event handlers and the failure
 * records but keeps the built assets. Point and FloorPoint map model-space coordinates into
 * station-local space for all geometry.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Equipping;
using S1API.Items;
using S1API.Items.Buildable;
using S1API.Registry;
using S1API.Building;
using UnityEngine;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.EntityFramework;

namespace BrateVo;

internal static partial class MethMixerRegistration
{
    /// <summary>
    /// The model sits at this station-local offset. VisualOffset lifts it by a further 0.151 on y
    /// for the visible mesh.
    /// </summary>
    internal static readonly Vector3 Offset = new(0.75f, 0f, 0.25f);
    internal static readonly Vector3 VisualOffset = Offset + Vector3.up * 0.15099996f;
    /// <summary>
    /// Point and FloorPoint rotate a model-space point 180° around y and then add the offset. For
    /// example, FloorPoint((0, 0, -0.85)) becomes (0, 0, 0.85) + (0.75, 0, 0.25) = (0.75, 0, 1.1).
    /// </summary>
    internal static readonly Quaternion Rotation = Quaternion.Euler(0, 180, 0);
    internal const string PrefabVisual = "MethMixer_PrefabVisual";

    private static S1API.Items.Buildable.BuildableItemDefinition _definition;
    private static MixingStation _prefab;
    private static MethMixerModel _ghost;
    private static Sprite _icon;
    private static bool _subscribed;
    /// <summary>
    /// Identifies the station by its item definition id; a null item or item instance gives false.
    /// </summary>
    internal static bool IsStation(Il2CppScheduleOne.EntityFramework.BuildableItem item) => item?.ItemInstance?.Definition.ID == "strainonator.methmixer";
    internal static Vector3 Point(Vector3 point) => VisualOffset + Rotation * point;
    internal static Vector3 FloorPoint(Vector3 point) => Offset + Rotation * point;
    /// <summary>
    /// Both build events route here, and only the Crank-O-Nator id is passed on to Attach.
    /// </summary>
    private static void Initialized(BuildEventArgs args) { if (args.ItemId == "strainonator.methmixer") Attach(args.GameObject.GetComponent<MixingStation>()); }

    /// <summary>
    /// Maps a Unity instance id to the last error message, so a repeating initialization failure is
    /// logged once per distinct message.
    /// </summary>
    private static readonly Dictionary<int, string> Failures = new();

    private static void Attach(MixingStation station)
    {
        // Ghosts, destroyed objects and stations that are not yet initialized are skipped. A later
        // event or Scan picks them up once they qualify.
        if (!SonService.Ready || station == null || !IsStation(station) || !station.Initialized || station.isGhost || station.IsDestroyed) return;
        var id = station.GetInstanceID();
        // A successful Get clears the station's failure record. A throw is only recorded, and the
        // next Scan tries again.
        try { MethMixerRuntime.Get(station); Failures.Remove(id); }
        catch (Exception ex)
        {
            if (Failures.GetValueOrDefault(id) != ex.Message)
                BrateVoMod.Log.Warning("Crank-O-Nator initialization will retry: " + ex);
            Failures[id] = ex.Message;
        }
    }

    internal static void Configure(MixingStation station)
    {
        if (IsStation(station)) ConfigureGeometry(station);
    }

    private static void ConfigureGeometry(MixingStation station)
    {
        // Restricts the station to a mix quantity of 1.
        station.MaxMixQuantity = 1;
        var root = station.transform;
        // Every access point is moved 0.85 in front of the model at floor level and turned with
        // the model's rotation.
        foreach (var point in station.accessPoints)
        {
            point.position = root.TransformPoint(
                FloorPoint(new Vector3(0, 0, -0.85f)));
            point.rotation = root.rotation * Rotation;
        }
        var stationPoint = root.TransformPoint(Point(new Vector3(0, 1.14f, 0)));
        // All three camera positions share one spot, 1.9 up and 1.6 in front of the model, aimed
        // at the station point 1.14 above its centre.
        foreach (var point in new[] { station.CameraPosition, station.CameraPosition_CombineIngredients,
                station.CameraPosition_StartMachine })
        {
            point.position = root.TransformPoint(Point(new Vector3(0, 1.9f, -1.6f)));
            point.rotation = Quaternion.LookRotation(stationPoint - point.position, Vector3.up);
        }
        station.uiPoint.position = stationPoint;
        var interactable = station.IntObj;
        interactable.message = "Crank-O-Nator";
        interactable.LimitInteractionAngle = false;
        interactable.MaxInteractionRange = 2.5f;
        interactable.transform.position = root.TransformPoint(Point(new Vector3(0, 1.05f, -0.43f)));
        interactable.transform.rotation = root.rotation * Rotation;
        // Reuses an existing box collider so repeated configuration does not stack components; it
        // is sized as a thin trigger across the front panel.
        var interactionBox = interactable.GetComponent<BoxCollider>() ??
            interactable.gameObject.AddComponent<BoxCollider>();
        interactionBox.center = Vector3.zero;
        interactionBox.size = new Vector3(1.75f, 0.6f, 0.15f);
        interactionBox.isTrigger = true;
        interactionBox.enabled = true;
        interactable.displayLocationPoint = interactable.transform;
        interactable.displayLocationCollider = interactionBox;
        // Disables every other interactable in the hierarchy, so only this one responds to the
        // player.
        foreach (var nested in station.GetComponentsInChildren<InteractableObject>(true))
            if (nested != interactable) nested.enabled = false;
        // The bounding collider becomes a trigger. Every other collider is disabled except the
        // interaction box and colliders under footprint tiles.
        foreach (var collider in station.GetComponentsInChildren<Collider>(true))
        {
            if (collider == station.BoundingCollider) collider.isTrigger = true;
            else if (collider != interactionBox && collider.GetComponentInParent<FootprintTile>() == null)
                collider.enabled = false;
        }
        // The solid body collider lives on a named child that is found or created, so running this
        // twice reuses it.
        var fallback = root.Find("MethMixer_Body");
        if (fallback == null) { fallback = new GameObject("MethMixer_Body").transform; fallback.SetParent(root, false); }
        fallback.localPosition = Offset;
        fallback.localRotation = Rotation;
        var body = fallback.GetComponent<BoxCollider>() ?? fallback.gameObject.AddComponent<BoxCollider>();
        body.center = new Vector3(0.003f, 0.4825f, 0f);
        body.size = new Vector3(1.89f, 0.965f, 0.8f);
        body.isTrigger = false;
        body.enabled = true;
        var placement = station.BoundingCollider;
        // The placement centre is converted from the root's space into the bounding collider's own
        // transform, which may not be the root.
        placement.center = placement.transform.InverseTransformPoint(
            root.TransformPoint(FloorPoint(new Vector3(0.003f, 0.8155f, 0f))));
        placement.size = new Vector3(1.89f, 1.631f, 0.8f);
        placement.isTrigger = true;
        GeneticsStations.ConfigurePlacementArrow(root, FloorPoint(new Vector3(0, 0.01f, -0.7f)), false, false);
    }

    /// <summary>
    /// Hides the donor mixing station's renderers, leaving footprint tiles and the bundled
    /// placement arrows visible.
    /// </summary>
    private static void HideDonor(Transform parent)
    {
        foreach (var renderer in parent.GetComponentsInChildren<Renderer>(true))
        {
            // Keep footprint tiles and bundled preview arrows.
            if (renderer.GetComponentInParent<Il2CppScheduleOne.Tiles.FootprintTile>() == null &&
                !GeneticsStations.IsNativePlacementArrow(renderer))
                renderer.enabled = false;
        }
    }

    /// <summary>
    /// Serves as the ghost visual callback. It hides the donor and any prefab model copy, then
    /// places a copy of the shared model, which is created on first use.
    /// </summary>
    private static GameObject CreateGhost(Transform parent)
    {
        HideDonor(parent);
        var visual = parent.Find(PrefabVisual);
        if (visual != null) visual.gameObject.SetActive(false);
        GeneticsStations.ConfigurePlacementArrow(parent, FloorPoint(new Vector3(0, 0.01f, -0.7f)), false, true);
        if (_ghost == null) _ghost = new MethMixerModel(GeneticsItems.Root);
        return UnityEngine.Object.Instantiate(_ghost.Root, parent, false);
    }

    // Registers the Crank-O-Nator buildable: a mixing station clone with the machine's model, footprint and icon.
    internal static void Ensure()
    {
        // Subscribes only once; Clear resets the flag so a later Ensure subscribes again.
        if (!_subscribed)
        {
            BuildEvents.OnBuildableItemInitialized += Initialized;
            BuildEvents.OnGridItemCreated += Initialized;
            _subscribed = true;
        }
        // The definition is built once and reused. The game-side definition is then fetched by id
        // so its prefab and icon can be set.
        _definition ??= BuildableItemCreator.CloneFrom("mixingstation")
            .WithBasicInfo("strainonator.methmixer", "Crank-O-Nator", SonProductDescriptions.Fixed("strainonator.methmixer"), ItemCategory.Furniture)
            .WithPricing(SonService.Settings.MethMixerPrice, 0.5f)
            .WithStackLimit(1)
            .WithGhostVisual(CreateGhost, false)
            .Build();
        GeneticsItems.RetainStation("strainonator.methmixer", _definition);
        var definition = GeneticsItems.Get("strainonator.methmixer").Cast<Il2CppScheduleOne.ItemFramework.BuildableItemDefinition>();
        if (_prefab == null)
        {
            // The prefab is cloned under GeneticsItems.Root. Its built item stays unchanged until
            // the clone succeeds.
            var prefab = UnityEngine.Object.Instantiate(definition.BuiltItem.Cast<MixingStation>(), GeneticsItems.Root, false);
            try
            {
                prefab.name = "CrankONator";
                // The original pairs are copied out first, because the list is replaced below and
                // their tiles are then deactivated.
                var original = prefab.CoordinateFootprintTilePairs.ToArray();
                var coordinates = new Il2CppSystem.Collections.Generic.List<CoordinateFootprintTilePair>();
                var tiles = new GameObject("MethMixer_Footprint");
                tiles.transform.SetParent(prefab.transform, false);
                // Clones the first original tile into a 4×2 grid at 0.5 spacing: x runs 0 to 3
                // (local 0 to 1.5) and y runs 0 to 1 (local 0 to 0.5).
                for (var x = 0; x < 4; x++)
                for (var y = 0; y < 2; y++)
                {
                    var tile = UnityEngine.Object.Instantiate(original[0].footprintTile, tiles.transform, false);
                    tile.X = x;
                    tile.Y = y;
                    tile.transform.localPosition = new Vector3(x * .5f, 0, y * .5f);
                    tile.transform.localRotation = Quaternion.identity;
                    tile.gameObject.SetActive(true);
                    coordinates.Add(new CoordinateFootprintTilePair { coord = new Coordinate(x, y), footprintTile = tile });
                }
                foreach (var old in original) old.footprintTile.gameObject.SetActive(false);
                prefab.CoordinateFootprintTilePairs = coordinates;
                ConfigureGeometry(prefab);
                HideDonor(prefab.transform);
                if (_ghost == null) _ghost = new MethMixerModel(GeneticsItems.Root);
                UnityEngine.Object.Instantiate(_ghost.Root, prefab.transform, false).name = PrefabVisual;
                prefab.gameObject.SetActive(true);
                _prefab = prefab;
            }
            catch
            {
                // The half-built clone is destroyed and the exception rethrown, so _prefab stays
                // null and a later Ensure retries.
                UnityEngine.Object.Destroy(prefab.gameObject);
                throw;
            }
        }
        // Reassigned on every call, so the definition points at the cached prefab even after the
        // game side is rebuilt.
        definition.BuiltItem = _prefab;
        if (_icon == null)
        {
            // The temporary model is disposed after rendering. The icon and its texture survive
            // scene loads; a null icon leaves _icon unset, so Scan calls Ensure again.
            using var preview = new MethMixerModel(GeneticsItems.Root);
            _icon = StationIcon.Generate(preview.Root.transform);
            if (_icon != null)
            {
                UnityEngine.Object.DontDestroyOnLoad(_icon);
                UnityEngine.Object.DontDestroyOnLoad(_icon.texture);
            }
        }
        definition.Icon = _icon;
    }

    // Rebuild only if an asset or subscription disappeared; never rebuild every scan.
    internal static void Scan()
    {
        if (!SonService.Ready) return; if (_prefab == null || _icon == null || !_subscribed) Ensure();
        // Attach skips stations that are not Crank-O-Nators, so scanning every mixing station is
        // harmless.
        foreach (var station in StationRegistry.Items<MixingStation>(false)) Attach(station);
    }

    internal static void Clear()
    {
        if (_subscribed)
        {
            BuildEvents.OnBuildableItemInitialized -= Initialized;
            BuildEvents.OnGridItemCreated -= Initialized;
            _subscribed = false;
        }
        // The definition, prefab, model and icon stay cached, so a later Ensure only resubscribes.
        Failures.Clear();
    }

    internal static bool Occupied(Il2CppScheduleOne.EntityFramework.BuildableItem item)
        => IsStation(item) && MethMixerRuntime.Occupied(item);
}
