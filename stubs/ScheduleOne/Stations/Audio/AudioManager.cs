// Stand-in for Il2CppScheduleOne.Audio.AudioManager: the game's audio settings and the mixer group game sounds play through.
using UnityEngine.Audio;

namespace Il2CppScheduleOne.Audio;

public class AudioManager : Il2CppScheduleOne.DevUtilities.Singleton<AudioManager>
{
    public AudioMixerGroup MainGameMixer;
}
