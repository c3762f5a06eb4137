// Stand-in for S1API.Entities.NPCRelationship: whether the player knows an NPC, over the native relation data.
namespace S1API.Entities
{
    public class NPCRelationship
    {
        private readonly Il2CppScheduleOne.NPCs.NPC _npc;

        internal NPCRelationship(Il2CppScheduleOne.NPCs.NPC npc) => _npc = npc;

        public enum UnlockType
        {
            Recommendation,
            DirectApproach,
            Direct_Approach = DirectApproach
        }

        public bool IsUnlocked => Data.Unlocked;

        public void Unlock(UnlockType type = UnlockType.DirectApproach, bool notify = true) =>
            Data.Unlock(type == UnlockType.Recommendation
                ? Il2CppScheduleOne.NPCs.Relation.NPCRelationData.EUnlockType.Recommendation
                : Il2CppScheduleOne.NPCs.Relation.NPCRelationData.EUnlockType.DirectApproach, notify);

        private Il2CppScheduleOne.NPCs.Relation.NPCRelationData Data => _npc.RelationData;
    }
}
