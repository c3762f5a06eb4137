// Stand-in for Il2CppScheduleOne.DevUtilities.PersistentSingleton<T>: a singleton that survives scene loads.
namespace Il2CppScheduleOne.DevUtilities
{
    public class PersistentSingleton<T> : Singleton<T> where T : class
    {
    }
}
