// Stand-in for UnityEngine.Audio.AudioMixerGroup: a mixer group, held by reference.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
