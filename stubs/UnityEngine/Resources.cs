// Stand-in for UnityEngine.Resources, ScriptableObject, TextAsset and Random: nothing is registered under a path, so Load finds nothing; objects of a type come from what exists.
namespace UnityEngine
{
    public static class Resources
    {
        private static readonly System.Collections.Generic.Dictionary<string, Object> Registered = new(StringComparer.Ordinal);

        public static T Load<T>(string path) where T : Object => Load(path) as T;

        /// <summary>
        /// Nothing is added to Registered, so this gives null for every path, unlike Unity, which
        /// loads from Resources folders.
        /// </summary>
        public static Object Load(string path) => Registered.TryGetValue(path, out var asset) && asset ? asset : null;

        /// <summary>
        /// Unity also returns loaded assets here; this stub searches only existing objects.
        /// </summary>
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject()
        {
        }

        public ScriptableObject(IntPtr pointer) : base(pointer)
        {
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(System.Type type)
        {
            var ctor = type.GetConstructor(System.Type.EmptyTypes);
            var instance = ctor != null ? (ScriptableObject)ctor.Invoke(null) : (ScriptableObject)Activator.CreateInstance(type, IntPtr.Zero);
            instance.name = string.Empty;
            return instance;
        }
    }

    public class TextAsset : Object
    {
        private readonly byte[] _bytes;

        public TextAsset() : this(string.Empty)
        {
        }

        public TextAsset(string text)
        {
            _bytes = System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty);
        }

        public string text => System.Text.Encoding.UTF8.GetString(_bytes);

        public override string ToString() => text;
    }

    public static class Random
    {
        private static System.Random _random = new();

        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);
    }
}
