// Stand-in for Il2CppScheduleOne.Taxation.LaunderingInterface: a type of a game namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2CppScheduleOne.Taxation
{
    public class LaunderingInterface : UnityEngine.MonoBehaviour
    {
    }
}
