// Stand-in for Il2CppScheduleOne.Persistence.Delta: the persistence layer's change record; the mod only names it.
namespace Il2CppScheduleOne.Persistence
{
    public class Delta : Il2CppSystem.Object
    {
    }
}
