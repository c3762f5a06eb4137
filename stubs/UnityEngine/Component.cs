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

        public string tag
        {
            get => gameObject?.tag;
            set => gameObject.tag = value;
        }

        internal virtual bool NeedsRectTransform => false;

        internal virtual void OnAttached()
        {
        }

        public bool CompareTag(string tag) => gameObject != null && gameObject.CompareTag(tag);

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Il2CppSystem.Type type) => gameObject.GetComponent(type);

        public Component GetComponent(string type) => gameObject.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        public Component GetComponentInChildren(Il2CppSystem.Type type) => gameObject.GetComponentInChildren(type);

        public Component GetComponentInChildren(Il2CppSystem.Type type, bool includeInactive) => gameObject.GetComponentInChildren(type, includeInactive);

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);

        public Component GetComponentInParent(Il2CppSystem.Type type) => gameObject.GetComponentInParent(type);

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive) => gameObject.GetComponentsInParent<T>(includeInactive);

        public void SendMessage(string methodName) => gameObject?.SendMessage(methodName);

        public void SendMessage(string methodName, object value) => gameObject?.SendMessage(methodName, value);

        internal override void OnDestroyRequested()
        {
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
