/*
 * Places and tracks leftover cargo boxes stored in the save, spawning each beside a property's
 * loading docks once a flat, unobstructed spot is found. Update drives the flow: it drops runtimes
 * whose object is gone or whose save entry was pruned, then every five seconds tries to place each
 * saved box that has no runtime and writes the chosen position back into the save. TryPlace builds
 * keep-out zones around dock parking spots, reuses a stored spot if it still passes the ground
 * checks, and otherwise searches rings of candidates around those zones. Clear resets all runtime
 * state.
 */
using MelonLoader;
using S1API.Items;
using S1API.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrateVo
{
    internal static class SonLeftoverBoxes
    {
        /// <summary>
        /// Runtimes keyed by save box id; a key here means that box is spawned in the current
        /// scene.
        /// </summary>
        private static readonly Dictionary<Guid, SonLeftoverBoxRuntime> Live = new();
        private static readonly Vector3 ParcelSize = new(0.78f, 0.60f, 0.68f);
        /// <summary>
        /// Unscaled time before which no new placement is tried; zero lets the next Update try at
        /// once.
        /// </summary>
        private static float _nextRetry;

        internal static void Update()
        {
            SonLeftoverBoxMenu.Update();
            // Skips pruning, cleanup and spawning while a transaction, save or shipping fault is
            // active.
            if (SonTransactions.Busy || SonTransactions.Saving || SonShipping.Faulted) return;
            var save = SonService.Save;
            SonLeftoverBoxRules.Prune(save);
            // Keys are copied with ToArray because Live cannot be modified while it is enumerated.
            foreach (var id in Live.Keys.Where(id => Live[id].Root == null || !save.LeftoverBoxes.Any(b => b.Id == id)).ToArray())
            { Live[id].Dispose(); Live.Remove(id); }
            // Unscaled time keeps the five-second retry running even when game time is paused.
            if (Time.unscaledTime < _nextRetry) return;
            _nextRetry = Time.unscaledTime + 5f;
            foreach (var box in save.LeftoverBoxes.Where(b => !Live.ContainsKey(b.Id)).ToArray())
            {
                // A failure on one box is caught so the rest are still tried; the warning is
                // logged only when ReportError returns true.
                try
                {
                    var property = Il2CppScheduleOne.Property.PropertyManager.Instance?.GetProperty(box.PropertyId);
                    // A box whose property or spot is not found stays saved but unspawned and is
                    // tried again on the next retry.
                    if (property == null) continue;
                    if (!TryPlace(property, box, out var updated)) continue;
                    var runtime = new SonLeftoverBoxRuntime(updated);
                    Live.Add(box.Id, runtime);
                    // The save entry is replaced with the placed record so later placements reuse
                    // its position and yaw.
                    save.LeftoverBoxes[save.LeftoverBoxes.FindIndex(b => b.Id == box.Id)] = updated;
                }
                catch (Exception ex)
                { if (SonShippingContact.ReportError(ex.Message)) BrateVoMod.Log.Warning($"Leftover cargo box: {ex.Message}"); }
            }
        }

        internal static bool Exists(Guid id) => Live.TryGetValue(id, out var r) && r.Root != null;
        /// <summary>
        /// Throws if the id is not in Live, so callers should check Exists first.
        /// </summary>
        internal static Vector3 Position(Guid id) => Live[id].Root.transform.position;

        private static bool TryPlace(Il2CppScheduleOne.Property.Property property,
            SonLeftoverBoxSave box, out SonLeftoverBoxSave result)
        {
            result = box;
            // Each stall is sized from the veeper prefab; without it no keep-out zone exists and
            // placement fails.
            var veeper = Il2CppScheduleOne.Vehicles.VehicleManager.Instance?.VehiclePrefabs.ToArray()
                .FirstOrDefault(v => string.Equals(v.VehicleCode, "veeper", StringComparison.OrdinalIgnoreCase));
            if (veeper == null || property.LoadingDocks == null) return false;
            var forbidden = new List<Bounds>();
            foreach (var dock in property.LoadingDocks)
            {
                if (dock?.Parking?.ParkingSpots == null) continue;
                foreach (var spot in dock.Parking.ParkingSpots)
                {
                    if (spot?.AlignmentPoint == null) continue;
                    var t = veeper.GetAlignmentTransform(spot.AlignmentPoint, spot.Alignment);
                    var b = SonVanParking.BoundsAt(veeper, t.Item1, t.Item2);
                    // Expand grows the size, so each zone gains 0.75 on every side.
                    b.Expand(1.5f); forbidden.Add(b);
                }
            }
            if (forbidden.Count == 0) return false;
            // Syncs transforms so the raycasts and overlap tests below see current positions.
            Physics.SyncTransforms();
            // A placed box keeps its spot if the ground there still passes and lies within 0.08 of
            // the stored point; its coordinates snap to the new hit.
            if (box.Placed && Grounded(new Vector3(box.X, box.Y, box.Z), box.Yaw, out var existing)
                && Vector3.Distance(existing, new(box.X, box.Y, box.Z)) < 0.08f)
            { result = box with { X = existing.x, Y = existing.y, Z = existing.z }; return true; }
            // Four sides, five depths and five offsets give 100 candidates per stall, nearest
            // depth first; for extents.x 2, side 0 sits 2.65 left of center at depth 0 and 5.25 at
            // depth 4, with offsets 0.8 apart.
            foreach (var stall in forbidden) for (var depth = 0; depth < 5; depth++) for (var side = 0; side < 4; side++)
                for (var offset = -2; offset <= 2; offset++)
                {
                    var c = stall.center + (side < 2 ?
                        new Vector3((side == 0 ? -1 : 1) * (stall.extents.x + .65f + depth * .65f), 0, offset * .8f) :
                        new Vector3(offset * .8f, 0, (side == 2 ? -1 : 1) * (stall.extents.z + .65f + depth * .65f)));
                    c.y = stall.min.y;
                    var d = stall.center - c; d.y = 0;
                    // Looking along -d turns the box's forward away from the stall center.
                    var yaw = Quaternion.LookRotation(-d, Vector3.up).eulerAngles.y;
                    if (Grounded(c, yaw, out var p)) { result = box with { Placed = true, X = p.x, Y = p.y, Z = p.z, Yaw = yaw }; return true; }
                }
            return false;

            bool Grounded(Vector3 candidate, float yaw, out Vector3 position)
            {
                position = default;
                // The surface must be near flat, not a vehicle, found from 2 above to 2 below the
                // candidate, and within 0.45 of the NavMesh and 0.18 of its height.
                if (!Physics.Raycast(candidate + Vector3.up * 2f, Vector3.down, out var hit, 4f, ~0, QueryTriggerInteraction.Ignore)
                    || hit.normal.y < .95f || hit.collider.GetComponentInParent<Il2CppScheduleOne.Vehicles.LandVehicle>() != null
                    || !UnityEngine.AI.NavMesh.SamplePosition(hit.point, out var nav, .45f, ~0)
                    || Math.Abs(nav.position.y - hit.point.y) > .18f) return false;
                position = hit.point + Vector3.up * .012f;
                var rotation = Quaternion.Euler(0, yaw, 0);
                // Each rotated corner of a 0.72 by 0.60 footprint must also hit flat floor within
                // 0.045 of the center hit.
                foreach (var corner in new[] { new Vector3(-.36f, 0, -.30f), new Vector3(.36f, 0, -.30f), new Vector3(-.36f, 0, .30f), new Vector3(.36f, 0, .30f) })
                    if (!Physics.Raycast(position + rotation * corner + Vector3.up * .25f, Vector3.down, out var floor, .50f, ~0, QueryTriggerInteraction.Ignore)
                        || floor.normal.y < .95f || Math.Abs(floor.point.y - hit.point.y) > .045f) return false;
                return Clear(position, yaw);
            }

            bool Clear(Vector3 position, float yaw)
            {
                var occupied = ParcelBounds(position, yaw);
                if (forbidden.Any(bounds => bounds.Intersects(occupied))) return false;
                // Saved placements of other boxes block a spot even before those boxes spawn.
                if (SonService.Save.LeftoverBoxes.Any(other => other.Id != box.Id && other.Placed
                    && ParcelBounds(new(other.X, other.Y, other.Z), other.Yaw).Intersects(occupied))) return false;
                foreach (var pair in SonLeftoverBoxes.Live)
                {
                    if (pair.Key == box.Id || pair.Value.Root == null) continue;
                    var root = pair.Value.Root;
                    var other = ParcelBounds(root.transform.position, root.transform.eulerAngles.y);
                    // Spawned boxes are widened to cover their enabled renderers and colliders.
                    foreach (var renderer in root.GetComponentsInChildren<Renderer>()) if (renderer.enabled) other.Encapsulate(renderer.bounds);
                    foreach (var collider in root.GetComponentsInChildren<Collider>()) if (collider.enabled) other.Encapsulate(collider.bounds);
                    if (other.Intersects(occupied)) return false;
                }
                // Any non-trigger collider inside the rotated parcel volume rejects the spot.
                return Physics.OverlapBox(occupied.center, ParcelSize * .5f,
                    Quaternion.Euler(0, yaw, 0), ~0, QueryTriggerInteraction.Ignore).Length == 0;
            }
        }

        /// <summary>
        /// Returns the axis-aligned box around the rotated footprint: at yaw 90 the size is 0.68 by
        /// 0.78, at yaw 45 about 1.03 on both axes.
        /// </summary>
        private static Bounds ParcelBounds(Vector3 position, float yaw)
        {
            var r = Quaternion.Euler(0, yaw, 0);
            var half = r * new Vector3(ParcelSize.x * .5f, 0, 0);
            var side = r * new Vector3(0, 0, ParcelSize.z * .5f);
            return new Bounds(position + Vector3.up * .31f,
                new Vector3(2 * (Math.Abs(half.x) + Math.Abs(side.x)), ParcelSize.y, 2 * (Math.Abs(half.z) + Math.Abs(side.z))));
        }

        internal static void Clear()
        {
            SonLeftoverBoxMenu.Close();
            SonLeftoverBoxNote.Clear();
            foreach (var box in Live.Values) box.Dispose();
            // Resetting the retry time lets the next Update place boxes immediately.
            Live.Clear(); SonDeliveryNotePaper.Clear(); _nextRetry = 0;
        }
    }
}
