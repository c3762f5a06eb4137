// Stand-in for UnityEngine.Material, Shader and MaterialPropertyBlock: named property stores; nothing is drawn.
namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly System.Collections.Generic.Dictionary<string, Shader> Known = new();

        public Shader()
        {
        }

        public Shader(IntPtr pointer) : base(pointer)
        {
        }

        public int renderQueue { get; set; } = 2000;

        /// <summary>
        /// Always true in this stub.
        /// </summary>
        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            lock (Known)
            {
                // Any name yields a shader here, created on first request, unlike Unity, which
                // returns null when no shader of that name exists.
                if (!Known.TryGetValue(name, out var shader) || !shader)
                {
                    shader = new Shader { name = name };
                    Known[name] = shader;
                }
                return shader;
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

        /// <summary>
        /// These four names report true even when never set, whatever the shader; Unity instead
        /// checks whether the shader defines the property.
        /// </summary>
        public bool HasProperty(string name) => _properties.ContainsKey(name) || name == "_Color" || name == "_MainTex" || name == "_BaseColor" || name == "_BaseMap";

        private T Get<T>(string name, T fallback) => _properties.TryGetValue(name, out var value) && value is T t ? t : fallback;

        public void SetFloat(string name, float value) => _properties[name] = value;

        public void SetInt(string name, int value) => _properties[name] = (float)value;

        public void SetColor(string name, Color value) => _properties[name] = value;

        public Color GetColor(string name) => Get(name, name == "_Color" || name == "_BaseColor" ? Color.white : default);

        public void SetTexture(string name, Texture value) => _properties[name] = value;

        public Texture GetTexture(string name) => Get<Texture>(name, null);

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
