/*
 * Immutable record pairing a dock index with a spot index; Known defaults to true and every
 * occupancy, reservation or blocking flag to false.
 */
using S1API.Property;
using UnityEngine;

namespace BrateVo;

public sealed record SonParkingCandidate(int DockIndex, int SpotIndex, bool Known=true,
    bool DockOccupied=false, bool SpotOccupied=false, bool DeliveryReserved=false,
    bool VehicleReserved=false, bool PhysicallyBlocked=false);
