// Stand-in for Il2CppScheduleOne.Lighting.BlinkingLight: a type of a game namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2CppScheduleOne.Lighting
{
    public class BlinkingLight : UnityEngine.MonoBehaviour
    {
    }
}
