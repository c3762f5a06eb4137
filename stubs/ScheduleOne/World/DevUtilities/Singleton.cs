// Stand-in for Il2CppScheduleOne.DevUtilities.Singleton<T>: a scene component with one Instance, set when it is created or awakes, or by the host.
namespace Il2CppScheduleOne.DevUtilities
{
    public class Singleton<T> : UnityEngine.MonoBehaviour where T : class
    {
        private static T _instance;

        public Singleton()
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
