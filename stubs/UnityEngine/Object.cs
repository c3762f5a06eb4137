// Stand-in for UnityEngine.Object: a named engine object; destroyed objects compare equal to null; Instantiate copies a tree
// with the game's plain data (slots, configurations) of its own, as Unity's serialization does.
using System.Reflection;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        private static readonly System.Collections.Generic.List<Object> Live = new();
        private static int _nextInstanceId;

        private string _name = string.Empty;
        private readonly int _instanceId;

        public Object()
        {
            _instanceId = System.Threading.Interlocked.Increment(ref _nextInstanceId);
            lock (Live)
            {
                Live.Add(this);
            }
        }

        public Object(IntPtr pointer) : base(pointer)
        {
            _instanceId = System.Threading.Interlocked.Increment(ref _nextInstanceId);
            lock (Live)
            {
                Live.Add(this);
            }
        }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        public HideFlags hideFlags { get; set; }

        public bool IsDestroyed { get; private set; }

        public bool KeepAcrossScenes { get; private set; }

        public int GetInstanceID() => _instanceId;

        public override string ToString() => $"{name} ({GetType().Name})";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsDestroyed;

        public override int GetHashCode() => _instanceId;

        public static bool operator ==(Object a, Object b)
        {
            var aNull = a is null || a.IsDestroyed;
            var bNull = b is null || b.IsDestroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o.IsDestroyed;

        internal static System.Collections.Generic.List<Object> LiveObjects()
        {
            lock (Live)
            {
                return new System.Collections.Generic.List<Object>(Live);
            }
        }

        internal virtual void MarkDestroyed()
        {
            if (IsDestroyed)
            {
                return;
            }
            IsDestroyed = true;
            lock (Live)
            {
                Live.Remove(this);
            }
        }

        /// <summary>
        /// The base request marks the object destroyed at once, so it compares equal to null
        /// straight away, whereas Unity's Destroy takes effect only after the current Update loop.
        /// </summary>
        internal virtual void OnDestroyRequested() => MarkDestroyed();

        public static void Destroy(Object obj)
        {
            if (obj)
            {
                obj.OnDestroyRequested();
            }
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            // The root of a child object is kept here, while Unity's DontDestroyOnLoad works only
            // on root objects or components on them and just warns for others.
            if (target is GameObject go)
            {
                go.transform.root.gameObject.KeepAcrossScenes = true;
            }
            else if (target is Component c)
            {
                c.transform.root.gameObject.KeepAcrossScenes = true;
            }
            else if (target != null)
            {
                target.KeepAcrossScenes = true;
            }
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();

        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            new(LiveObjects().OfType<T>().Where(o => includeInactive || IsActiveObject(o)).ToArray());

        internal static bool IsActiveObject(Object o) => o switch
        {
            GameObject go => go.activeInHierarchy,
            Component c => c.gameObject != null && c.gameObject.activeInHierarchy,
            _ => true,
        };

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)CloneObject(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)CloneObject(original, null, false, position, rotation);

        private static Object CloneObject(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!original)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            var map = new System.Collections.Generic.Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            Object result;
            if (original is GameObject go)
            {
                result = CloneTree(go, map);
            }
            else if (original is Component component)
            {
                result = CloneTree(component.gameObject, map).GetComponents<Component>()[component.gameObject.Components.IndexOf(component)];
            }
            else
            {
                result = original.ShallowClone();
                map[original] = result;
            }
            foreach (var clone in map.Values.OfType<Object>().ToList())
            {
                RemapFields(clone, map);
            }
            var root = result switch
            {
                GameObject g => g.transform,
                Component c => c.transform,
                _ => null,
            };
            if (root != null)
            {
                if (parent != null)
                {
                    root.SetParent(parent, worldPositionStays);
                }
                if (position.HasValue)
                {
                    root.position = position.Value;
                }
                if (rotation.HasValue)
                {
                    root.rotation = rotation.Value;
                }
                foreach (var behaviour in root.gameObject.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    behaviour.NotifyAwake();
                }
            }
            result.name = original.name + "(Clone)";
            return result;
        }

        private static GameObject CloneTree(GameObject source, System.Collections.Generic.Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name);
            map[source] = copy;
            copy.SetActiveSilently(source.activeSelf);
            copy.layer = source.layer;
            copy.tag = source.tag;
            copy.hideFlags = source.hideFlags;
            if (source.transform is RectTransform)
            {
                copy.AddComponent<RectTransform>();
            }
            copy.transform.CopyLocalFrom(source.transform);
            map[source.transform] = copy.transform;
            foreach (var component in source.Components.ToList())
            {
                if (component is Transform)
                {
                    continue;
                }
                var clone = (Component)component.ShallowClone();
                copy.AttachClone(clone);
                map[component] = clone;
            }
            foreach (var child in source.transform.Children.ToList())
            {
                var childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.SetParentLocal(copy.transform);
            }
            return copy;
        }

        internal virtual Object ShallowClone()
        {
            // MemberwiseClone copies every field, private and non-serialized ones too, whereas
            // Unity's Instantiate copies only serialized fields and leaves the rest at their
            // initial values.
            var clone = (Object)MemberwiseClone();
            clone.RenewPointer();
            clone.IsDestroyed = false;
            clone.KeepAcrossScenes = false;
            typeof(Object).GetField(nameof(_instanceId), BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(clone, System.Threading.Interlocked.Increment(ref _nextInstanceId));
            lock (Live)
            {
                Live.Add(clone);
            }
            clone.AfterClone();
            return clone;
        }

        internal virtual void AfterClone()
        {
        }

        private static void RemapFields(object clone, System.Collections.Generic.Dictionary<object, object> map, bool plain = false)
        {
            if (clone is Transform || clone is GameObject)
            {
                return;
            }
            for (var type = clone.GetType(); type != null && type != typeof(Object) && type != typeof(Il2CppSystem.Object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly && field.FieldType.IsValueType)
                    {
                        continue;
                    }
                    var value = field.GetValue(clone);
                    var mapped = plain && value is Il2CppSystem.Delegate or System.Delegate ? null : RemapValue(value, map);
                    if (!ReferenceEquals(mapped, value))
                    {
                        field.SetValue(clone, mapped);
                    }
                }
            }
        }

        private static object RemapValue(object value, System.Collections.Generic.Dictionary<object, object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var m) ? m : o;
                case Il2CppSystem.Object plain when plain.GetType().Namespace?.StartsWith("Il2CppScheduleOne", StringComparison.Ordinal) == true:
                    // The game's plain data (an ItemSlot, a configuration and its fields) is copied, each object once;
                    // its callbacks are not (Unity serializes no delegates).
                    if (map.TryGetValue(plain, out var copied))
                    {
                        return copied;
                    }
                    var own = plain.CopyPlain();
                    map[plain] = own;
                    RemapFields(own, map, true);
                    return own;
                // Events come back with no listeners here, while Unity's Instantiate keeps
                // listeners set up persistently through serialization and drops only those added
                // at runtime.
                case Events.UnityEventBase e:
                    return e.CloneEmpty();
                case Array array when !array.GetType().GetElementType().IsValueType:
                    var copy = (Array)array.Clone();
                    for (var i = 0; i < copy.Length; i++)
                    {
                        copy.SetValue(RemapValue(copy.GetValue(i), map), i);
                    }
                    return copy;
                case Il2CppSystem.Object when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(Il2CppSystem.Collections.Generic.Dictionary<,>):
                    return Activator.CreateInstance(value.GetType());
                case System.Collections.IEnumerable list when IsListType(value.GetType()):
                    var newList = Activator.CreateInstance(value.GetType());
                    var add = value.GetType().GetMethod("Add", new[] { value.GetType().GetGenericArguments()[0] });
                    foreach (var item in list)
                    {
                        add.Invoke(newList, new[] { RemapValue(item, map) });
                    }
                    return newList;
                case Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase wrapped when IsArrayWrapper(wrapped.GetType()):
                    var items = (Array)wrapped.GetType().GetMethod("ToArray").Invoke(wrapped, null);
                    for (var i = 0; i < items.Length; i++)
                    {
                        items.SetValue(RemapValue(items.GetValue(i), map), i);
                    }
                    return Activator.CreateInstance(wrapped.GetType(), new object[] { items });
                default:
                    return value;
            }
        }

        private static bool IsArrayWrapper(System.Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<>))
                {
                    return type.GetConstructor(new[] { t.GetGenericArguments()[0].MakeArrayType() }) != null;
                }
            }
            return false;
        }

        private static bool IsListType(System.Type type)
        {
            if (!type.IsGenericType)
            {
                return false;
            }
            var definition = type.GetGenericTypeDefinition();
            return definition == typeof(System.Collections.Generic.List<>) || definition == typeof(Il2CppSystem.Collections.Generic.List<>);
        }
    }

    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }
}
