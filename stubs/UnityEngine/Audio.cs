// Stand-in for UnityEngine.AudioSource and AudioClip (and UnityEngine.Audio.AudioMixerGroup): clips keep their samples, sources keep their settings and play state; nothing is heard.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _data = Array.Empty<float>();

        public int samples { get; private set; }

        public int channels { get; private set; }

        public int frequency { get; private set; }

        public float length => frequency == 0 ? 0f : (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new()
        {
            name = name,
            samples = lengthSamples,
            channels = channels,
            frequency = frequency,
            _data = new float[Math.Max(0, lengthSamples * channels)],
        };

        public bool SetData(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0)
            {
                return false;
            }
            var start = offsetSamples * channels;
            var count = Math.Min(data.Length, _data.Length - start);
            for (var i = 0; i < count; i++)
            {
                _data[start + i] = data[i];
            }
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private float _time;

        public AudioClip clip { get; set; }

        public bool isPlaying { get; private set; }

        public bool playOnAwake { get; set; } = true;

        public bool loop { get; set; }

        public float volume { get; set; } = 1f;

        public float spatialBlend { get; set; }

        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        public float dopplerLevel { get; set; } = 1f;

        public int priority { get; set; } = 128;

        public float reverbZoneMix { get; set; } = 1f;

        public AudioRolloffMode rolloffMode { get; set; }

        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public float time
        {
            get => _time;
            set => _time = clip == null ? 0f : Mathf.Clamp(value, 0f, clip.length);
        }

        /// <summary>
        /// Only raises the isPlaying flag: nothing advances time or clears the flag when the clip
        /// ends, whereas Unity stops a non-looping source at the clip's end.
        /// </summary>
        public void Play()
        {
            if (clip != null)
            {
                isPlaying = true;
            }
        }

        public void Stop()
        {
            isPlaying = false;
            _time = 0f;
        }
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom,
    }
}
