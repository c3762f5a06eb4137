/*
 * Picks a loading-dock parking spot at a property where a SON van can stand, and reports why none
 * can be used when that fails. Choose walks docks and spots in order and poses the van prefab at
 * each spot's alignment point. It passes the resulting clearance box to Inspect, which gathers
 * occupants, pending native deliveries, other SON vans and physical overlaps into a candidate that
 * SonShippingParkingRules judges. BoundsAt supplies the posed vehicle boxes, and ExitOwnedSpot
 * undoes occupancy the van holds.
 */
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Vehicles;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
namespace BrateVo;

internal static partial class SonVanParking
{
    /// <summary>
    /// Carries one posed placement. The indices are positions in the property's dock array and in
    /// that dock's spot list, and as Choose builds it, Clearance is the van's world box at
    /// Position/Rotation, already widened by the 0.75 margin.
    /// </summary>
    internal sealed record Choice(Property Property, LoadingDock Dock, ParkingSpot Spot, int DockIndex,
        int SpotIndex, Vector3 Position, Quaternion Rotation, Bounds Clearance);

    /// <summary>
    /// Uses the same filters Choose applies before posing a van, so false means Choose would find
    /// no spot to try; it only checks that a slot exists, not that it is free.
    /// </summary>
    internal static bool HasVehicleSlot(Property? property)
    {
        return property != null && property.LoadingDocks != null && property.LoadingDocks.Any(dock =>
            dock != null && dock.Parking != null && dock.Parking.GUID != Il2CppSystem.Guid.Empty &&
            dock.Parking.ParkingSpots != null && dock.Parking.ParkingSpots.ToArray().Any(spot => spot != null && spot.AlignmentPoint != null));
    }

    internal static Choice? Choose(Property property, LandVehicle prefab,
        out SonArrivalBlockReason reason)
    {
        // Stays NativeSetupFailure when the delivery manager or the prefab's bounding box is
        // missing, since no spot can be inspected then.
        reason = SonArrivalBlockReason.NativeSetupFailure;
        if (!Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Delivery.DeliveryManager>.InstanceExists ||
            prefab.boundingBox == null) return null;
        var candidates = new List<SonParkingCandidate>();

        for (int d = 0; d < property.LoadingDocks.Length; d++)
        {
            LoadingDock dock = property.LoadingDocks[d];
            if (dock == null || dock.Parking == null || dock.Parking.GUID == Il2CppSystem.Guid.Empty ||
                dock.Parking.ParkingSpots == null) continue;
            for (int i = 0; i < dock.Parking.ParkingSpots.Count; i++)
            {
                ParkingSpot spot = dock.Parking.ParkingSpots[i];
                if (spot == null || spot.AlignmentPoint == null) continue;
                // Item1 is the world position and Item2 the rotation the prefab would have when
                // aligned to this spot; they become the Choice pose.
                var aligned = prefab.GetAlignmentTransform(
                    spot.AlignmentPoint, spot.Alignment);
                Bounds bounds = BoundsAt(prefab, aligned.Item1, aligned.Item2);
                // Bounds.Expand grows the total size, so 0.75 adds 0.375 on each side of every
                // axis; a 2.0-wide van box becomes 2.75 wide.
                bounds.Expand(0.75f);
                var choice = new Choice(property, dock, spot, d, i, aligned.Item1, aligned.Item2,
                    bounds);
                // With self null, every occupant or overlapping vehicle counts against the spot.
                SonParkingCandidate candidate = Inspect(choice, null);
                candidates.Add(candidate);
                // The first spot the rules accept wins, so earlier docks and lower spot indices
                // are preferred and later spots are never inspected.
                if (SonShippingParkingRules.Available(candidate))
                {
                    reason = SonArrivalBlockReason.None;
                    return choice;
                }
            }
        }
        // Only reached when no spot was accepted; the rules reduce every inspected candidate to
        // one reason.
        reason = SonShippingParkingRules.BlockReason(candidates);
        return null;
    }

    /// <summary>
    /// Re-inspects a single existing choice; passing the van as self keeps its own presence from
    /// blocking it.
    /// </summary>
    internal static SonArrivalBlockReason BlockReason(Choice choice,
        LandVehicle? self = null)
        => SonShippingParkingRules.BlockReason(new[]
        {
            Inspect(choice, self)
        });

    // One dock/spot as SON sees it: occupants, native deliveries heading there, other SON vans and physical clearance.
    // The vehicle being checked (self) never blocks its own spot.
    internal static SonParkingCandidate Inspect(Choice choice, LandVehicle? self)
    {
        // Compares native pointers rather than wrappers, so two managed wrappers of the same
        // vehicle count as one object.
        bool Other(LandVehicle? vehicle) => vehicle != null && (self == null || vehicle.Pointer != self.Pointer);
        LoadingDock dock = choice.Dock;
        bool dockOccupied = Other(dock.StaticOccupant) || Other(dock.DynamicOccupant);
        bool spotOccupied = Other(choice.Spot.OccupantVehicle);
        // Each native delivery becomes a claim of destination code, dock index, completed flag and
        // whether it has an active vehicle; the rules decide which of these reserve this
        // property's dock.
        var claims = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Delivery.DeliveryManager>.Instance.Deliveries
            .ToArray().Where(d => d != null)
            .Select(d => new SonNativeDeliveryClaim(d.DestinationCode, d.LoadingDockIndex,
                d.Status == EDeliveryStatus.Completed, d.ActiveVehicle != null));
        bool deliveryReserved = SonShippingParkingRules.ReservesDock(claims, choice.Property.PropertyCode, choice.DockIndex);
        // Any other SON van at the same property marks the candidate, whatever dock or spot that
        // van uses.
        bool vehicleReserved = SonVanRuntime.All.Any(van => Other(van.Vehicle) && van.PropertyId == choice.Property.PropertyCode);
        Bounds clearance = choice.Clearance;
        // Pushes pending transform changes into the physics scene so the OverlapBox below sees
        // current positions.
        Physics.SyncTransforms();
        // Vehicles without a bounding box fall back to a distance test: sqrMagnitude under 100
        // means their origin lies within 10 units of the clearance centre. The collider pass then
        // catches any other vehicle's part, triggers included, inside the axis-aligned clearance
        // box.
        bool physicallyBlocked = Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Vehicles.VehicleManager>.Instance.AllVehicles
            .ToArray().Any(v => Other(v) && v.gameObject.activeInHierarchy && (v.boundingBox == null
                ? (v.transform.position - clearance.center).sqrMagnitude < 100f
                : clearance.Intersects(BoundsAt(v, v.transform.position, v.transform.rotation))))
            || Physics.OverlapBox(clearance.center, clearance.extents, Quaternion.identity, ~0, QueryTriggerInteraction.Collide)
                .Any(c => c != null && Other(c.GetComponentInParent<LandVehicle>()));
        return new SonParkingCandidate(choice.DockIndex, choice.SpotIndex, true, dockOccupied, spotOccupied,
            deliveryReserved, vehicleReserved, physicallyBlocked);
    }

    // Frees every dock and spot the SON van holds, leaving other occupants alone.
    internal static void ExitOwnedSpot(LandVehicle vehicle)
    {
        if (vehicle == null) return;
        var manager = Il2CppScheduleOne.DevUtilities.Singleton<PropertyManager>.Instance;
        if (manager == null) return;
        // Only properties SonService lists are scanned, resolved through the property manager; ids
        // that resolve to nothing or have no docks are skipped.
        var properties = SonService.Properties().Select(p => manager.GetProperty(p.Id)).Where(p => p?.LoadingDocks != null);
        foreach (LoadingDock dock in properties.SelectMany(p => p.LoadingDocks))
        {
            if (dock == null) continue;
            // Only the static occupant is cleared; the dynamic occupant is not touched here.
            if (dock.StaticOccupant != null && dock.StaticOccupant.Pointer == vehicle.Pointer) dock.SetStaticOccupant(null);
            if (dock.Parking?.ParkingSpots == null) continue;
            // Walks a copy of the spot list while clearing occupants.
            foreach (ParkingSpot spot in dock.Parking.ParkingSpots.ToArray())
                if (spot?.OccupantVehicle != null && spot.OccupantVehicle.Pointer == vehicle.Pointer) spot.SetOccupant(null);
        }
    }

    /// <summary>
    /// Returns the world-space axis-aligned box the vehicle's bounding collider would cover if the
    /// vehicle stood at position and rotation, regardless of where it actually is; it throws
    /// instead of returning a degenerate box.
    /// </summary>
    internal static Bounds BoundsAt(LandVehicle vehicle, Vector3 position,
        Quaternion rotation)
    {
        BoxCollider box = vehicle.boundingBox ??
            throw new InvalidOperationException("Native vehicle bounds unavailable.");
        Bounds bounds = default;
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i pick the sign on x, y and z, so the eight values cover every
            // corner; i = 5 (binary 101) gives (1, -1, 1).
            var corner = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1,
                (i & 4) == 0 ? -1 : 1);
            // Takes the collider corner to world space, then into the vehicle's local space, so
            // any offset of the collider relative to the vehicle root is kept.
            Vector3 local = vehicle.transform.InverseTransformPoint(box.transform.TransformPoint(
                box.center + Vector3.Scale(box.size * .5f, corner)));
            // InverseTransformPoint removed the vehicle's scale, so lossyScale is reapplied before
            // the target rotation and position place the corner.
            Vector3 world = position + rotation * Vector3.Scale(local, vehicle.transform.lossyScale);
            if (!float.IsFinite(world.x) || !float.IsFinite(world.y) || !float.IsFinite(world.z))
                throw new InvalidOperationException("Native vehicle bounds are not finite.");
            // The first corner seeds a zero-size box and the rest grow it, so the default box at
            // the origin is never encapsulated.
            if (i == 0) bounds = new(world, Vector3.zero); else bounds.Encapsulate(world);
        }
        // A collider flat on any axis gives zero size there and is rejected.
        if (bounds.size.x <= 0 || bounds.size.y <= 0 || bounds.size.z <= 0)
            throw new InvalidOperationException("Native vehicle bounds are empty.");
        return bounds;
    }

    /// <summary>
    /// Unlike Inspect, nothing is excused as self: any active vehicle near or overlapping the
    /// widened box, or any collider belonging to a vehicle, makes the pose not clear.
    /// </summary>
    internal static bool VehicleClear(LandVehicle prefab, Vector3 position,
        Quaternion rotation)
    {
        Bounds bounds = BoundsAt(prefab, position, rotation);
        bounds.Expand(0.75f);
        Physics.SyncTransforms();
        if (Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Vehicles.VehicleManager>.Instance.AllVehicles.ToArray().Any(v =>
                v != null && v.gameObject.activeInHierarchy && (v.boundingBox == null
                    ? (v.transform.position - bounds.center).sqrMagnitude < 100f
                    : bounds.Intersects(BoundsAt(v, v.transform.position,
                        v.transform.rotation)))))
            return false;
        // Catches vehicles whose colliders reach the box even when their bounding boxes do not
        // intersect it.
        Collider[] overlaps = Physics.OverlapBox(bounds.center, bounds.extents,
            Quaternion.identity, ~0, QueryTriggerInteraction.Collide);
        return !overlaps.Any(c => c != null && c.GetComponentInParent<LandVehicle>() != null);
    }
}
