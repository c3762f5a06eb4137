// Stand-in for UnityEngine.Material, Shader and MaterialPropertyBlock: named property stores; nothing is drawn.
namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly System.Collections.Generic.Dictionary<string, Shader> Known = new();
        private static readonly System.Collections.Generic.Dictionary<string, int> PropertyIds = new();

        public Shader()
        {
        }

        public Shader(IntPtr pointer) : base(pointer)
        {
        }

        public int renderQueue { get; set; } = 2000;

        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            lock (Known)
            {
                if (!Known.TryGetValue(name, out var shader) || !shader)
                {
                    shader = new Shader { name = name };
                    Known[name] = shader;
                }
                return shader;
            }
        }

        internal static string NameOf(int id)
        {
            lock (PropertyIds)
            {
                return PropertyIds.FirstOrDefault(p => p.Value == id).Key ?? "#" + id;
            }
        }
    }

    public class Material : Object
    {
        private System.Collections.Generic.Dictionary<string, object> _properties = new();
        private System.Collections.Generic.HashSet<string> _keywords = new();
        private System.Collections.Generic.Dictionary<string, string> _tags = new();
        private System.Collections.Generic.HashSet<string> _disabledPasses = new();
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = string.Empty;
        }

        public Material(Material source)
        {
            if (source != null)
            {
                shader = source.shader;
                name = source.name;
                _properties = new(source._properties);
                _keywords = new(source._keywords);
                _tags = new(source._tags);
                _disabledPasses = new(source._disabledPasses);
                _renderQueue = source._renderQueue;
            }
        }

        public Material(IntPtr pointer) : base(pointer)
        {
        }

        public Shader shader { get; set; }

        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : shader?.renderQueue ?? 2000;
            set => _renderQueue = value;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string name) => _properties.ContainsKey(name) || name == "_Color" || name == "_MainTex" || name == "_BaseColor" || name == "_BaseMap";

        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        private T Get<T>(string name, T fallback) => _properties.TryGetValue(name, out var value) && value is T t ? t : fallback;

        public void SetFloat(string name, float value) => _properties[name] = value;

        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);

        public float GetFloat(string name) => Get(name, 0f);

        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));

        public void SetInt(string name, int value) => _properties[name] = (float)value;

        public void SetInt(int nameID, int value) => SetInt(Shader.NameOf(nameID), value);

        public void SetInteger(string name, int value) => SetInt(name, value);

        public int GetInt(string name) => (int)GetFloat(name);

        public int GetInteger(string name) => GetInt(name);

        public void SetColor(string name, Color value) => _properties[name] = value;

        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);

        public Color GetColor(string name) => Get(name, name == "_Color" || name == "_BaseColor" ? Color.white : default);

        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));

        public void SetVector(string name, Vector4 value) => _properties[name] = value;

        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.NameOf(nameID), value);

        public void SetTexture(string name, Texture value) => _properties[name] = value;

        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);

        public Texture GetTexture(string name) => Get<Texture>(name, null);

        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));

        public void SetTextureScale(string name, Vector2 value) => _properties[name + "_ST_Scale"] = value;

        public void SetTextureOffset(string name, Vector2 value) => _properties[name + "_ST_Offset"] = value;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);

        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled)
            {
                _disabledPasses.Remove(passName);
            }
            else
            {
                _disabledPasses.Add(passName);
            }
        }

        public void SetOverrideTag(string tag, string val) => _tags[tag] = val;

        public string GetTag(string tag, bool searchFallbacks) => _tags.TryGetValue(tag, out var v) ? v : string.Empty;

        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => _tags.TryGetValue(tag, out var v) ? v : defaultValue;

        internal override Object ShallowClone()
        {
            var copy = (Material)base.ShallowClone();
            copy._properties = new(_properties);
            copy._keywords = new(_keywords);
            copy._tags = new(_tags);
            copy._disabledPasses = new(_disabledPasses);
            return copy;
        }
    }

    public sealed class MaterialPropertyBlock : Il2CppSystem.Object
    {
        private readonly System.Collections.Generic.Dictionary<string, object> _properties = new();

        public bool isEmpty => _properties.Count == 0;

        public void Clear() => _properties.Clear();

        public void SetFloat(string name, float value) => _properties[name] = value;

        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);

        public float GetFloat(string name) => _properties.TryGetValue(name, out var v) && v is float f ? f : 0f;

        public void SetColor(string name, Color value) => _properties[name] = value;

        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);

        public Color GetColor(string name) => _properties.TryGetValue(name, out var v) && v is Color c ? c : default;

        public void SetVector(string name, Vector4 value) => _properties[name] = value;

        public void SetTexture(string name, Texture value) => _properties[name] = value;

        public void SetInt(string name, int value) => _properties[name] = (float)value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            _properties.Clear();
            foreach (var pair in other._properties)
            {
                _properties[pair.Key] = pair.Value;
            }
        }
    }
}
