// Stand-in for Il2CppScheduleOne.NPCs.CharacterClasses.Phil: the supplier character Phil.
namespace Il2CppScheduleOne.NPCs.CharacterClasses
{
    public class Phil : Il2CppScheduleOne.Economy.Supplier
    {
    }
}
