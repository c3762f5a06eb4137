// Stand-in for UnityEngine's animation pieces (AnimationClip, AnimationCurve, Keyframe, LODGroup, gradient keys): plain values; nothing is animated.
namespace UnityEngine
{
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

    public sealed class LODGroup : Component
    {
        private LOD[] _lods = Array.Empty<LOD>();

        public bool enabled { get; set; } = true;

        /// <summary>
        /// Always empty here, since nothing ever fills _lods, whereas Unity returns the LODs set on
        /// the group.
        /// </summary>
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<LOD> GetLODs() => _lods.ToArray();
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
