// Stand-in for Il2CppScheduleOne.Cartel.Cartel: a type of a game namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2CppScheduleOne.Cartel
{
    public class Cartel : Il2CppScheduleOne.DevUtilities.NetworkSingleton<Cartel>
    {
    }
}
