// Stand-in for Il2CppScheduleOne.DevUtilities.PlayerSingleton<T>: a component of the local player with one Instance.
namespace Il2CppScheduleOne.DevUtilities
{
    public class PlayerSingleton<T> : UnityEngine.MonoBehaviour where T : class
    {
        private static T _instance;

        public PlayerSingleton()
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
