/*
 * Builds a custom placeable station from the game's mixing station and lays out how players use
 * it. EnsurePrefab clones the item's mixing-station template once and replaces its footprint with
 * a grid of tiles sized by RefineryRules. It then refits the placement bounding collider around
 * the model box and applies the arrow and interaction setup before assigning the clone as the
 * item's built object. ConfigureInteraction positions access points, cameras and the one active
 * button relative to ModelOffset, then rebuilds body collision. Later EnsurePrefab calls reuse the
 * cached clone.
 */
using System;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ObjectScripts;
using UnityEngine;

namespace BrateVo {
    internal static class RefineryPlacement {
        /// <summary>
        /// Used as the body collider's height; the collider's center Y (0.49187803) is half of it,
        /// so the box spans local y 0 up to the table top.
        /// </summary>
        internal const float TableHeight = 0.98375607f;
        /// <summary>
        /// Local shift of the visible model from the station origin; every layout point below is
        /// ModelOffset plus a further offset, so changing it moves them together.
        /// </summary>
        internal static readonly Vector3 ModelOffset = new Vector3(0.75f, 0f, 0.25f);
        private static MixingStation _prefab;

        /// <summary>
        /// The arrow sits 0.7 in front of the model (negative z), raised 0.01.
        /// </summary>
        internal static void ConfigureArrow(Transform root, bool show = false) {
            GeneticsStations.ConfigurePlacementArrow(
                root,
                ModelOffset + new Vector3(0f, 0.01f, -0.7f),
                reversed: true,
                show: show);
        }

        internal static void ConfigureInteraction(MixingStation station) {
            // Sets the station's maximum mix quantity to 1.
            station.MaxMixQuantity = 1;
            var root = station.transform;
            foreach (var point in station.accessPoints) {
                point.position = root.TransformPoint(
                    ModelOffset + new Vector3(0f, 0f, -0.85f));
                point.rotation = root.rotation;
            }

            var target = root.TransformPoint(ModelOffset + new Vector3(0f, 1.16f, 0f));
            // All three camera poses share one position and aim; any that is null is skipped.
            foreach (var camera in new[] {
                station.CameraPosition,
                station.CameraPosition_CombineIngredients,
                station.CameraPosition_StartMachine
            }) {
                if (camera == null) continue;
                camera.position = root.TransformPoint(
                    ModelOffset + new Vector3(0f, 1.65f, -1.15f));
                // Aims each camera at target, the point 1.16 above the model origin, which also
                // becomes the UI point.
                camera.rotation = Quaternion.LookRotation(target - camera.position, Vector3.up);
            }

            var button = station.IntObj;
            button.transform.position = root.TransformPoint(
                ModelOffset + new Vector3(0f, 1.04f, -0.4f));
            button.transform.rotation = root.rotation;
            button.LimitInteractionAngle = false;
            button.MaxInteractionRange = 2.5f;
            button.message = "Heisenberg-O-Nator";
            // Reuses an existing BoxCollider so repeated calls do not stack colliders on the
            // button.
            var surface = button.GetComponent<BoxCollider>()
                ?? button.gameObject.AddComponent<BoxCollider>();
            surface.center = Vector3.zero;
            surface.size = new Vector3(1.75f, 0.6f, 0.15f);
            surface.isTrigger = true;
            button.displayLocationPoint = button.transform;
            button.displayLocationCollider = surface;

            // Searches inactive children too, so every interactable except the button is disabled
            // and the station exposes a single interaction.
            foreach (var extra in station.GetComponentsInChildren<InteractableObject>(true)) {
                if (extra != button) extra.enabled = false;
            }
            station.uiPoint.position = target;
            ConfigureBodyCollision(station);
        }

        /// <summary>
        /// Turns off the solid colliders of the listed model parts and replaces them with one box.
        /// Triggers, the bounding collider, footprint tiles and the button's own colliders are kept
        /// because placement and interaction depend on them.
        /// </summary>
        private static void ConfigureBodyCollision(MixingStation station) {
            foreach (var childName in new[] {
                "2x1 Metal Table", "Stand mixer", "Digital Alarm", "Mortar",
                "metal table rack", "Tray"
            }) {
                var child = station.transform.Find(childName);
                if (child == null) continue;
                foreach (var collider in child.GetComponentsInChildren<Collider>(true)) {
                    if (collider.isTrigger || collider == station.BoundingCollider) continue;
                    if (collider.GetComponentInParent<Il2CppScheduleOne.Tiles.FootprintTile>() != null)
                        continue;
                    if (collider.GetComponentInParent<InteractableObject>() == station.IntObj)
                        continue;
                    collider.enabled = false;
                }
            }

            // Finds the body object by name before creating it, so reconfiguring the same station
            // does not add a second one.
            var body = station.transform.Find("Refinery_BodyCollision");
            if (body == null) {
                body = new GameObject("Refinery_BodyCollision").transform;
                body.SetParent(station.transform, false);
            }
            body.localPosition = ModelOffset;
            body.localRotation = Quaternion.identity;
            body.localScale = Vector3.one;
            var collision = body.GetComponent<BoxCollider>()
                ?? body.gameObject.AddComponent<BoxCollider>();
            collision.center = new Vector3(0f, 0.49187803f, RefineryRules.BodyCollisionCenterZ);
            collision.size = new Vector3(RefineryRules.BodyCollisionWidth, TableHeight, RefineryRules.BodyCollisionDepth);
            collision.isTrigger = false;
            collision.enabled = true;
        }

        internal static void EnsurePrefab() {
            var item = GeneticsItems.Get("strainonator.filter")
                .Cast<Il2CppScheduleOne.ItemFramework.BuildableItemDefinition>();
            // Cached clone: only the item link is restored and nothing is rebuilt.
            if (_prefab != null) {
                item.BuiltItem = _prefab;
                return;
            }
            var template = item.BuiltItem.Cast<MixingStation>();
            var result = UnityEngine.Object.Instantiate(
                template, GeneticsItems.Root, false);
            try {
            result.name = "Strain-o-nator_ChemicalRefinery";
            // Snapshot of the template's tile pairs, taken before the list is replaced; its first
            // tile serves as the prototype for the new grid.
            var coordinates = result.CoordinateFootprintTilePairs.ToArray();
            if (coordinates.Length == 0)
                throw new InvalidOperationException("Mixing station has no native footprint template.");
            var footprint = new GameObject("Refinery_Footprint");
            footprint.transform.SetParent(result.transform, false);
            var rows = new Il2CppSystem.Collections.Generic.List<
                Il2CppScheduleOne.Tiles.CoordinateFootprintTilePair>();
            // Tiles are spaced 0.5 apart; with width 4 and depth 2 this gives 8 tiles at local x 0
            // to 1.5 and z 0 to 0.5.
            for (var x = 0; x < RefineryRules.FootprintWidth; x++)
                for (var y = 0; y < RefineryRules.FootprintDepth; y++) {
                    var tile = UnityEngine.Object.Instantiate(
                        coordinates[0].footprintTile, footprint.transform, false);
                    tile.X = x;
                    tile.Y = y;
                    tile.name = $"RefineryTile_{x}_{y}";
                    tile.transform.localPosition = new Vector3(x * 0.5f, 0f, y * 0.5f);
                    tile.transform.localRotation = Quaternion.identity;
                    tile.gameObject.SetActive(true);
                    rows.Add(new Il2CppScheduleOne.Tiles.CoordinateFootprintTilePair {
                        coord = new Il2CppScheduleOne.Tiles.Coordinate(x, y),
                        footprintTile = tile
                    });
                }
            // The original tiles are hidden, not destroyed.
            foreach (var row in coordinates) row.footprintTile.gameObject.SetActive(false);
            result.CoordinateFootprintTilePairs = rows;
            var collider = result.BoundingCollider;
            if (collider == null)
                throw new InvalidOperationException(
                    "Mixing station has no placement bounding collider.");
            // Box around the visible model in station-local space, shifted by ModelOffset like the
            // other layout points.
            var modelBounds = new Bounds(
                ModelOffset + new Vector3(0f, 0.965f, -0.0025f),
                new Vector3(1.902f, 1.93f, 0.857f));
            // Starts as a zero-size box at the min corner, converted into the collider's own local
            // space, since that transform may be moved, rotated or scaled relative to the station.
            var localBounds = new Bounds(
                collider.transform.InverseTransformPoint(result.transform.TransformPoint(modelBounds.min)),
                Vector3.zero);
            // Each bit of i picks the sign on one axis, so i runs over all 8 corners; for example
            // i = 5 (binary 101) gives (+x, -y, +z). Encapsulating them yields the collider-local
            // box that contains the model box.
            for (var i = 0; i < 8; i++) {
                var corner = modelBounds.center + Vector3.Scale(modelBounds.extents, new Vector3(
                    (i & 1) == 0 ? -1f : 1f,
                    (i & 2) == 0 ? -1f : 1f,
                    (i & 4) == 0 ? -1f : 1f));
                localBounds.Encapsulate(
                    collider.transform.InverseTransformPoint(result.transform.TransformPoint(corner)));
            }
            collider.center = localBounds.center;
            collider.size = localBounds.size;
            ConfigureArrow(result.transform, false);
            ConfigureInteraction(result);
            result.gameObject.SetActive(true);
            item.BuiltItem = result;
            _prefab = result;
            } catch {
                // Removes the partial clone and rethrows; _prefab and BuiltItem are assigned only
                // at the end of a successful run, so they stay unchanged.
                UnityEngine.Object.Destroy(result.gameObject);
                throw;
            }
        }
    }
}
