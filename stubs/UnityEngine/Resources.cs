// Stand-in for UnityEngine.Resources, ScriptableObject, TextAsset, PlayerPrefs and Random: loaded objects come from what exists or was registered by the host; prefs kept in memory.
namespace UnityEngine
{
    public static class Resources
    {
        private static readonly System.Collections.Generic.Dictionary<string, Object> Registered = new(StringComparer.Ordinal);

        public static void Register(string path, Object asset) => Registered[path] = asset;

        public static T Load<T>(string path) where T : Object => Load(path) as T;

        public static Object Load(string path) => Registered.TryGetValue(path, out var asset) && asset ? asset : null;

        public static Object Load(string path, Il2CppSystem.Type systemTypeInstance) =>
            Load(path) is { } asset && systemTypeInstance.Managed.IsInstanceOfType(asset) ? asset : null;

        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);

        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            Object.LiveObjects().Where(type.Managed.IsInstanceOfType).ToArray();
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

        public static ScriptableObject CreateInstance(Il2CppSystem.Type type) => CreateInstance(type.Managed);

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

        public byte[] bytes => (byte[])_bytes.Clone();

        public override string ToString() => text;
    }

    public static class PlayerPrefs
    {
        private static readonly System.Collections.Generic.Dictionary<string, object> Values = new();

        public static void SetInt(string key, int value) => Values[key] = value;

        public static int GetInt(string key) => GetInt(key, 0);

        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;

        public static void SetFloat(string key, float value) => Values[key] = value;

        public static float GetFloat(string key) => GetFloat(key, 0f);

        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;

        public static string GetString(string key) => GetString(key, string.Empty);

        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;

        public static void Save()
        {
        }
    }

    public static class Random
    {
        private static System.Random _random = new();

        public static float value => (float)_random.NextDouble();

        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_random.NextDouble() * (maxInclusive - minInclusive);

        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);
    }
}
