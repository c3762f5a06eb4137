// Stand-in for Il2CppScheduleOne.Police.PoliceStation: a type of a game namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2CppScheduleOne.Police
{
    public class PoliceStation : UnityEngine.MonoBehaviour
    {
    }
}
