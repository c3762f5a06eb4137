// Stand-in for Il2CppScheduleOne.Core.Audio.EAudioType: the mixer channel a game sound belongs to.
namespace Il2CppScheduleOne.Core.Audio
{
    public enum EAudioType
    {
        FX,
        Ambient,
        Music,
        Voice,
        UI,
        SFX,
    }
}
