// Stand-in for UnityEngine.Audio (AudioMixer, AudioMixerGroup): mixer groups and exposed float parameters, stored.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }

    public class AudioMixer : Object
    {
        private readonly System.Collections.Generic.Dictionary<string, float> _floats = new();

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool SetFloat(string name, float value)
        {
            _floats[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => _floats.TryGetValue(name, out value);
    }
}
