// Stand-in for Il2CppScheduleOne.Schedule.NPCScheduleManager: a type of a game namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2CppScheduleOne.Schedule
{
    public class NPCScheduleManager : UnityEngine.MonoBehaviour
    {
    }
}
