// Stand-in for Il2CppScheduleOne.Networking.Lobby: a type of a game namespace the mod imports without using its members (the import needs one type to resolve).
namespace Il2CppScheduleOne.Networking
{
    public class Lobby : Il2CppScheduleOne.DevUtilities.PersistentSingleton<Lobby>
    {
    }
}
