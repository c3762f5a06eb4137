// Stand-in for Il2CppScheduleOne.DevUtilities.NetworkSingleton<T>: a networked scene manager with one Instance.
namespace Il2CppScheduleOne.DevUtilities
{
    public class NetworkSingleton<T> : Il2CppFishNet.Object.NetworkBehaviour where T : class
    {
        private static T _instance;

        public NetworkSingleton()
        {
            if (this is T self)
            {
                _instance = self;
            }
        }

        public static T Instance
        {
            get => _instance is UnityEngine.Object o && !o ? null : _instance;
            set => _instance = value;
        }

        public static bool InstanceExists => Instance != null;

        protected virtual void Awake()
        {
            if (this is T self)
            {
                _instance = self;
            }
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnDestroy()
        {
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }
        }
    }
}
