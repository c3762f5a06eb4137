// Stand-in for Il2CppScheduleOne.Delivery.LoadingDock: a property's dock with its parking lot, item slots and the vehicle occupying it.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Vehicles;

namespace Il2CppScheduleOne.Delivery
{
    public class LoadingDock : Il2CppFishNet.Object.NetworkBehaviour
    {
        public Il2CppScheduleOne.Property.Property ParentProperty;

        public ParkingLot Parking;

        public Il2CppSystem.Collections.Generic.List<ItemSlot> InputSlots = new();

        public Il2CppSystem.Collections.Generic.List<ItemSlot> OutputSlots = new();

        public bool IsAcceptingItems { get; set; } = true;

        public LandVehicle DynamicOccupant { get; private set; }

        public LandVehicle StaticOccupant { get; private set; }

        public void SetStaticOccupant(LandVehicle vehicle)
        {
            StaticOccupant = vehicle;
            SetOccupant(vehicle);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetOccupant(LandVehicle occupant)
        {
            DynamicOccupant = occupant;
            InputSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
            OutputSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
            if (occupant?.Storage != null)
            {
                foreach (var slot in occupant.Storage.ItemSlots)
                {
                    InputSlots.Add(slot);
                    OutputSlots.Add(slot);
                }
            }
        }
    }

    public enum EDeliveryStatus
    {
        InTransit,
        Waiting,
        Completed,
    }

    public class DeliveryInstance : Il2CppSystem.Object
    {
        public string DestinationCode = string.Empty;
        public int LoadingDockIndex;
        public EDeliveryStatus Status;
        public LandVehicle ActiveVehicle;
    }

    public class DeliveryManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<DeliveryManager>
    {
        public Il2CppSystem.Collections.Generic.List<DeliveryInstance> Deliveries = new();
    }
}
