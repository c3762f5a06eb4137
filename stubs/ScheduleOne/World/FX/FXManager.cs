// Stand-in for Il2CppScheduleOne.FX.FXManager: a type of a game namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2CppScheduleOne.FX
{
    public class FXManager : Il2CppScheduleOne.DevUtilities.Singleton<FXManager>
    {
    }
}
