// Stand-in for S1API.Entities.NPCs.MannyOakfield: the base-game NPC Manny Oakfield (native id manny_oakfield).
namespace S1API.Entities.NPCs
{
    public sealed class MannyOakfield : NPC
    {
        internal MannyOakfield(Il2CppScheduleOne.NPCs.NPC native) : base(native)
        {
        }
    }
}
