// Stand-in for Il2CppScheduleOne.NPCs.CharacterClasses.Salvador: the supplier character Salvador.
namespace Il2CppScheduleOne.NPCs.CharacterClasses
{
    public class Salvador : Il2CppScheduleOne.Economy.Supplier
    {
    }
}
