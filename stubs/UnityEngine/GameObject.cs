// Stand-in for UnityEngine.GameObject: a named object with an active flag, a Transform and components.
namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly System.Collections.Generic.List<Component> _components = new();
        private bool _activeSelf = true;
        private string _tag = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.gameObject = this;
            _components.Add(t);
            transform = t;
            scene = SceneManagement.SceneManager.GetActiveScene();
        }

        public GameObject(string name, params Il2CppSystem.Type[] components) : this(name)
        {
            foreach (var type in components ?? Array.Empty<Il2CppSystem.Type>())
            {
                AddComponent(type);
            }
        }

        public GameObject(string name, params System.Type[] components) : this(name)
        {
            foreach (var type in components ?? Array.Empty<System.Type>())
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; private set; }

        public GameObject gameObject => this;

        public int layer { get; set; }

        public SceneManagement.Scene scene { get; internal set; }

        /// <summary>
        /// Any string is accepted here, and null or empty becomes "Untagged", unlike Unity, which
        /// throws for a tag not defined in the tag manager.
        /// </summary>
        public string tag
        {
            get => _tag;
            set => _tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => !IsDestroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal System.Collections.Generic.List<Component> Components => _components;

        /// <summary>
        /// A plain string comparison here; Unity instead reports an error when the tag is not
        /// defined.
        /// </summary>
        public bool CompareTag(string tag) => _tag == tag;

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }
            var before = GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.isActiveAndEnabled).ToList();
            _activeSelf = value;
            if (value)
            {
                foreach (var b in GetComponentsInChildren<MonoBehaviour>(false))
                {
                    b.NotifyAwake();
                    if (!before.Contains(b) && b.isActiveAndEnabled)
                    {
                        b.CallMessage("OnEnable");
                    }
                }
            }
            else
            {
                foreach (var b in before)
                {
                    if (!b.isActiveAndEnabled)
                    {
                        b.CallMessage("OnDisable");
                    }
                }
            }
        }

        internal void SetActiveSilently(bool value) => _activeSelf = value;

        public T AddComponent<T>() => (T)(object)AddComponent(typeof(T));

        public Component AddComponent(Il2CppSystem.Type componentType) => AddComponent(componentType.Managed);

        public Component AddComponent(System.Type componentType)
        {
            if (componentType == typeof(Transform))
            {
                return transform;
            }
            if (componentType == typeof(RectTransform))
            {
                return EnsureRectTransform();
            }
            Component component;
            var ctor = componentType.GetConstructor(System.Type.EmptyTypes);
            if (ctor != null)
            {
                component = (Component)ctor.Invoke(null);
            }
            else
            {
                component = (Component)Activator.CreateInstance(componentType, IntPtr.Zero);
            }
            if (component.NeedsRectTransform)
            {
                EnsureRectTransform();
            }
            component.gameObject = this;
            _components.Add(component);
            component.OnAttached();
            if (component is MonoBehaviour mb)
            {
                mb.NotifyAwake();
            }
            return component;
        }

        private RectTransform EnsureRectTransform()
        {
            if (transform is RectTransform rect)
            {
                return rect;
            }
            var old = transform;
            rect = new RectTransform();
            rect.gameObject = this;
            rect.TakeOver(old);
            _components[_components.IndexOf(old)] = rect;
            transform = rect;
            old.MarkDestroyed();
            return rect;
        }

        internal void AttachClone(Component clone)
        {
            clone.gameObject = this;
            _components.Add(clone);
        }

        internal void DetachComponent(Component component) => _components.Remove(component);

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponents<T>() => new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T>(_components.OfType<T>().ToArray());

        private System.Collections.Generic.IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                yield break;
            }
            yield return this;
            foreach (var child in transform.Children.ToList())
            {
                foreach (var go in child.gameObject.SelfAndDescendants(includeInactive))
                {
                    yield return go;
                }
            }
        }

        private System.Collections.Generic.IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    yield return t.gameObject;
                }
            }
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) =>
            new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T>(SelfAndDescendants(includeInactive).SelectMany(g => g._components.OfType<T>()).ToArray());

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> GetComponentsInParent<T>(bool includeInactive) =>
            new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T>(SelfAndAncestors(includeInactive).SelectMany(g => g._components.OfType<T>()).ToArray());

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            var path = name.TrimStart('/');
            var first = path.Split('/')[0];
            foreach (var go in LiveObjects().OfType<GameObject>())
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                if (path.Contains('/'))
                {
                    if (go.transform.parent == null && go.name == first)
                    {
                        var found = path.Length == first.Length ? go.transform : go.transform.Find(path.Substring(first.Length + 1));
                        if (found != null && found.gameObject.activeInHierarchy)
                        {
                            return found.gameObject;
                        }
                    }
                }
                else if (go.name == name)
                {
                    return go;
                }
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Assigns a freshly created Mesh carrying only the type's name, rather than Unity's
            // built-in primitive geometry.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad:
                    go.AddComponent<MeshCollider>();
                    break;
                // Cylinder falls to this BoxCollider in this stub, whereas Unity gives a cylinder
                // primitive a CapsuleCollider.
                default:
                    go.AddComponent<BoxCollider>();
                    break;
            }
            return go;
        }

        internal override void OnDestroyRequested()
        {
            if (IsDestroyed)
            {
                return;
            }
            transform.SetParentLocal(null);
            MarkTreeDestroyed();
        }

        private void MarkTreeDestroyed()
        {
            foreach (var mb in _components.OfType<MonoBehaviour>().ToList())
            {
                if (mb.isActiveAndEnabled)
                {
                    mb.CallMessage("OnDisable");
                }
                mb.CallMessage("OnDestroy");
            }
            foreach (var child in transform.Children.ToList())
            {
                child.gameObject.MarkTreeDestroyed();
            }
            foreach (var c in _components.ToList())
            {
                c.MarkDestroyed();
            }
            MarkDestroyed();
        }
    }

    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad,
    }
}
