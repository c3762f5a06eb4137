// Stand-in for UnityEngine.Component: something attached to a GameObject; lookups go through its GameObject.
namespace UnityEngine
{
    public class Component : Object
    {
        public Component()
        {
        }

        public Component(IntPtr pointer) : base(pointer)
        {
        }

        private GameObject _gameObject;

        public GameObject gameObject
        {
            get
            {
                // A component made with new gets its own GameObject the first time this is read,
                // whereas in Unity such a component has no GameObject.
                if (_gameObject is null && !IsDestroyed && this is not Transform)
                {
                    var host = new GameObject(GetType().Name);
                    host.AttachClone(this);
                    if (NeedsRectTransform)
                    {
                        host.AddComponent<RectTransform>();
                    }
                    OnAttached();
                }
                return _gameObject;
            }
            internal set => _gameObject = value;
        }

        public Transform transform => gameObject?.transform;

        public override string name
        {
            get => _gameObject != null ? _gameObject.name : base.name;
            set
            {
                if (_gameObject != null)
                {
                    _gameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        internal virtual bool NeedsRectTransform => false;

        internal virtual void OnAttached()
        {
        }

        public bool CompareTag(string tag) => gameObject != null && gameObject.CompareTag(tag);

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void OnDestroyRequested()
        {
            // Destroying a Transform destroys its whole GameObject here, whereas Unity refuses to
            // destroy a Transform and logs an error.
            if (this is Transform)
            {
                gameObject?.OnDestroyRequested();
                return;
            }
            _gameObject?.DetachComponent(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public Behaviour()
        {
        }

        public Behaviour(IntPtr pointer) : base(pointer)
        {
        }

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy)
                {
                    mb.CallMessage(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }
}
