// Stand-in for Il2CppScheduleOne.VoiceOver.VOEmitter: a type of a game namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2CppScheduleOne.VoiceOver
{
    public class VOEmitter : UnityEngine.MonoBehaviour
    {
    }
}
