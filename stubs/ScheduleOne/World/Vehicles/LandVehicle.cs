// Stand-in for Il2CppScheduleOne.Vehicles.LandVehicle: a vehicle with a code, storage, bounds, paint, a driving agent and visibility; the vehicle manager spawns live (active) copies of its prefabs.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Vehicles.AI;

namespace Il2CppScheduleOne.Vehicles
{
    public enum EParkingAlignment
    {
        FrontToKerb,
        RearToKerb,
    }

    public class LandVehicle : Il2CppFishNet.Object.NetworkBehaviour
    {
        public string VehicleCode = string.Empty;

        public UnityEngine.BoxCollider boundingBox;

        public Il2CppScheduleOne.Storage.StorageEntity Storage;

        public VehicleColor Color;

        public VehicleAgent Agent;

        public bool SpawnAsPlayerOwned;

        public bool IsPlayerOwned { get; set; }

        public bool IsVisible { get; protected set; } = true;

        public bool IsOccupied { get; protected set; }

        public void SetVisible(bool visible) => IsVisible = visible;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnStartServer()
        {
            if (SpawnAsPlayerOwned)
            {
                IsPlayerOwned = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interacted()
        {
            IsOccupied = !IsOccupied;
        }

        public Tuple<UnityEngine.Vector3, UnityEngine.Quaternion> GetAlignmentTransform(UnityEngine.Transform target, EParkingAlignment alignment)
        {
            var rotation = target.rotation;
            if (alignment == EParkingAlignment.RearToKerb)
            {
                rotation *= UnityEngine.Quaternion.Euler(0f, 180f, 0f);
            }
            return Tuple.Create(target.position, rotation);
        }

        public void DestroyVehicle()
        {
            var manager = Il2CppScheduleOne.DevUtilities.NetworkSingleton<VehicleManager>.Instance;
            manager?.AllVehicles.Remove(this);
            manager?.PlayerOwnedVehicles.Remove(this);
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public class VehicleManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<VehicleManager>
    {
        public Il2CppSystem.Collections.Generic.List<LandVehicle> VehiclePrefabs = new();

        public Il2CppSystem.Collections.Generic.List<LandVehicle> AllVehicles = new();

        public Il2CppSystem.Collections.Generic.List<LandVehicle> PlayerOwnedVehicles = new();

        public LandVehicle GetVehiclePrefab(string vehicleCode)
        {
            foreach (var prefab in VehiclePrefabs)
            {
                if (prefab != null && string.Equals(prefab.VehicleCode, vehicleCode, StringComparison.OrdinalIgnoreCase))
                {
                    return prefab;
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike the game, which spawns vehicles over the network, this clones the prefab locally
        /// and calls OnStartServer itself; an unknown code, matched ignoring case, gives null.
        /// </summary>
        public LandVehicle SpawnAndReturnVehicle(string vehicleCode, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, bool playerOwned)
        {
            var prefab = GetVehiclePrefab(vehicleCode);
            if (prefab == null)
            {
                return null;
            }
            var vehicle = UnityEngine.Object.Instantiate(prefab, position, rotation);
            vehicle.gameObject.SetActive(true);
            vehicle.IsPlayerOwned = playerOwned;
            AllVehicles.Add(vehicle);
            if (playerOwned)
            {
                PlayerOwnedVehicles.Add(vehicle);
            }
            vehicle.OnStartServer();
            return vehicle;
        }
    }

    public class VehicleColor : UnityEngine.MonoBehaviour
    {
        public class BodyMesh : Il2CppSystem.Object
        {
            public UnityEngine.MeshRenderer Renderer;
            public int MaterialIndex;
        }

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<BodyMesh> BodyMeshes = new(0);

        public bool initialColorApplied;

        public UnityEngine.Color AppliedColor { get; protected set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ApplyColor(UnityEngine.Color color)
        {
            AppliedColor = color;
            initialColorApplied = true;
        }
    }

    public class ParkingLot : UnityEngine.MonoBehaviour
    {
        public Il2CppSystem.Guid GUID;

        public Il2CppSystem.Collections.Generic.List<ParkingSpot> ParkingSpots = new();

        public UnityEngine.Transform HiddenVehicleAccessPoint;
    }

    public class ParkingSpot : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Transform AlignmentPoint;

        public EParkingAlignment Alignment;

        public LandVehicle OccupantVehicle { get; protected set; }

        public void SetOccupant(LandVehicle vehicle) => OccupantVehicle = vehicle;
    }
}
