// Stand-in for Il2CppScheduleOne.DevUtilities.PlayerSingleton<T>: a component of the local player with one Instance, kept as Singleton<T> keeps it.
namespace Il2CppScheduleOne.DevUtilities
{
    public class PlayerSingleton<T> : Singleton<T> where T : class
    {
    }
}
