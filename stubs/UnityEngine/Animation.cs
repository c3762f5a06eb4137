// Stand-in for UnityEngine's animation pieces (Animator, Animation, AnimationClip, AnimationCurve, Keyframe, LODGroup, Gradient): parameters and curves are stored and curves evaluate; nothing is animated.
namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private readonly System.Collections.Generic.Dictionary<string, object> _parameters = new();

        public float speed { get; set; } = 1f;

        public void SetBool(string name, bool value) => _parameters[name] = value;

        public bool GetBool(string name) => _parameters.TryGetValue(name, out var v) && v is bool b && b;

        public void SetFloat(string name, float value) => _parameters[name] = value;

        public float GetFloat(string name) => _parameters.TryGetValue(name, out var v) && v is float f ? f : 0f;

        public void SetInteger(string name, int value) => _parameters[name] = value;

        public int GetInteger(string name) => _parameters.TryGetValue(name, out var v) && v is int i ? i : 0;

        public void Play(string stateName) => CurrentState = stateName;

        public void Play(string stateName, int layer) => CurrentState = stateName;

        public void Play(string stateName, int layer, float normalizedTime) => CurrentState = stateName;

        public string CurrentState { get; private set; }

        public void Rebind()
        {
        }

        public void Update(float deltaTime)
        {
        }
    }

    public sealed class Animation : Behaviour
    {
        private readonly System.Collections.Generic.Dictionary<string, AnimationClip> _clips = new();

        public AnimationClip clip { get; set; }

        public bool isPlaying { get; private set; }

        public WrapMode wrapMode { get; set; }

        public bool Play() => isPlaying = clip != null;

        public bool Play(string animation) => isPlaying = _clips.ContainsKey(animation);

        public void Stop() => isPlaying = false;
    }

    public enum WrapMode
    {
        Default = 0,
        Once = 1,
        Clamp = 1,
        Loop = 2,
        PingPong = 4,
        ClampForever = 8,
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }

        public bool legacy { get; set; }

        public WrapMode wrapMode { get; set; }
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }

        public float value { get; set; }

        public float inTangent { get; set; }

        public float outTangent { get; set; }
    }

    public class AnimationCurve : Il2CppSystem.Object
    {
        private System.Collections.Generic.List<Keyframe> _keys = new();

        public AnimationCurve()
        {
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            _keys = keys.OrderBy(k => k.time).ToList();
        }

        public Keyframe[] keys
        {
            get => _keys.ToArray();
            set => _keys = (value ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToList();
        }

        public int length => _keys.Count;

        public Keyframe this[int index] => _keys[index];

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int AddKey(Keyframe key)
        {
            _keys.Add(key);
            _keys = _keys.OrderBy(k => k.time).ToList();
            return _keys.IndexOf(key);
        }

        public float Evaluate(float time)
        {
            if (_keys.Count == 0)
            {
                return 0f;
            }
            if (time <= _keys[0].time)
            {
                return _keys[0].value;
            }
            for (var i = 1; i < _keys.Count; i++)
            {
                var a = _keys[i - 1];
                var b = _keys[i];
                if (time <= b.time)
                {
                    var dt = b.time - a.time;
                    if (dt <= 0f)
                    {
                        return b.value;
                    }
                    var t = (time - a.time) / dt;
                    var t2 = t * t;
                    var t3 = t2 * t;
                    return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * a.outTangent * dt
                        + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * b.inTangent * dt;
                }
            }
            return _keys[^1].value;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            var slope = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }
    }

    public sealed class LODGroup : Component
    {
        private LOD[] _lods = Array.Empty<LOD>();

        public bool enabled { get; set; } = true;

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<LOD> GetLODs() => _lods.ToArray();

        public void RecalculateBounds()
        {
        }
    }

    public sealed class LOD : Il2CppSystem.Object
    {
        public LOD()
        {
        }

        public LOD(float screenRelativeTransitionHeight, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Renderer> renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }

        public float screenRelativeTransitionHeight { get; set; }

        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Renderer> renderers { get; set; } = new(0);
    }

    public class Gradient : Il2CppSystem.Object
    {
        public GradientColorKey[] colorKeys { get; set; } = { new(Color.white, 0f), new(Color.white, 1f) };

        public GradientAlphaKey[] alphaKeys { get; set; } = { new(1f, 0f), new(1f, 1f) };

        public Color Evaluate(float time)
        {
            var c = Sample(colorKeys.Select(k => (k.time, (Vector4)k.color)).ToArray(), time);
            var a = Sample(alphaKeys.Select(k => (k.time, new Vector4(k.alpha, 0f, 0f, 0f))).ToArray(), time);
            return new Color(c.x, c.y, c.z, a.x);
        }

        private static Vector4 Sample((float time, Vector4 value)[] keys, float time)
        {
            if (keys.Length == 0)
            {
                return Vector4.one;
            }
            var ordered = keys.OrderBy(k => k.time).ToArray();
            if (time <= ordered[0].time)
            {
                return ordered[0].value;
            }
            for (var i = 1; i < ordered.Length; i++)
            {
                if (time <= ordered[i].time)
                {
                    var span = ordered[i].time - ordered[i - 1].time;
                    return Vector4.Lerp(ordered[i - 1].value, ordered[i].value, span <= 0f ? 1f : (time - ordered[i - 1].time) / span);
                }
            }
            return ordered[^1].value;
        }
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }

        public Color color { get; set; }

        public float time { get; set; }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }

        public float alpha { get; set; }

        public float time { get; set; }
    }
}
