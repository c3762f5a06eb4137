// Stand-in for Il2CppScheduleOne.Vehicles.AI.VehicleAgent: drives a vehicle to a destination; here it moves there and reports the result.
namespace Il2CppScheduleOne.Vehicles.AI
{
    public class NavigationSettings : Il2CppSystem.Object
    {
        public bool endAtRoad = true;
        public bool ensureProximityToGraph = true;
        public bool teleportToGraphIfCalculationFails;
    }

    public class VehicleAgent : UnityEngine.MonoBehaviour
    {
        public enum ENavigationResult
        {
            Failed,
            Complete,
            Stopped,
        }

        public class NavigationCallback : Il2CppSystem.Object
        {
            private readonly Action<ENavigationResult> _action;

            public NavigationCallback(Action<ENavigationResult> action)
            {
                _action = action;
            }

            public void Invoke(ENavigationResult result) => _action?.Invoke(result);

            public static implicit operator NavigationCallback(Action<ENavigationResult> action) => action == null ? null : new NavigationCallback(action);
        }

        public LandVehicle vehicle;

        public bool AutoDriving { get; protected set; }

        public UnityEngine.Vector3 TargetLocation { get; protected set; }

        private NavigationCallback _callback;

        /// <summary>
        /// Unlike the game's agent, which drives over many frames, this moves the body at once,
        /// ignores settings and reports Complete before returning.
        /// </summary>
        public void Navigate(UnityEngine.Vector3 location, NavigationSettings settings = null, NavigationCallback callback = null)
        {
            TargetLocation = location;
            AutoDriving = true;
            _callback = callback;
            var body = vehicle != null ? vehicle.transform : transform;
            if (body != null)
            {
                body.position = location;
            }
            AutoDriving = false;
            _callback = null;
            callback?.Invoke(ENavigationResult.Complete);
        }

        /// <summary>
        /// Navigate has already cleared the callback, so Stopped is never reported for it here.
        /// </summary>
        public void StopNavigating()
        {
            var callback = _callback;
            _callback = null;
            AutoDriving = false;
            callback?.Invoke(ENavigationResult.Stopped);
        }

        public void EndDriving() => AutoDriving = false;
    }
}
