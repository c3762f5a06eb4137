// Stand-in for Il2CppScheduleOne.Law.LawController: a type of a game namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2CppScheduleOne.Law
{
    public class LawController : Il2CppScheduleOne.DevUtilities.Singleton<LawController>
    {
    }
}
