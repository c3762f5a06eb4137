// Stand-in for Il2CppScheduleOne.Audio.AudioSourceController: wraps an audio source with its channel, base volume and pitch multipliers.
using Il2CppScheduleOne.Core.Audio;
using UnityEngine;

namespace Il2CppScheduleOne.Audio;

public class AudioSourceController : MonoBehaviour
{
    public AudioSource _audioSource;
    public EAudioType _audioType = EAudioType.FX;
    public float _volumeMultiplier = 1f;
    public float _pitchMultiplier = 1f;
    public float _basePitch = 1f;
    public float _defaultBasePitch = 1f;
    public float _baseVolume = 1f;

    public void SetBaseVolume(float volume)
    {
        _baseVolume = volume;
        ApplyVolume();
    }

    private void ApplyVolume()
    {
        if (_audioSource != null)
        {
            _audioSource.volume = _baseVolume * _volumeMultiplier;
        }
    }
}
