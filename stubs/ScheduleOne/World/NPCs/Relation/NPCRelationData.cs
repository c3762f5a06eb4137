// Stand-in for Il2CppScheduleOne.NPCs.Relation.NPCRelationData: an NPC's relationship with the player (whether and how it was unlocked).
namespace Il2CppScheduleOne.NPCs.Relation
{
    public class NPCRelationData : Il2CppSystem.Object
    {
        public enum EUnlockType
        {
            Recommendation,
            DirectApproach,
        }

        public bool Unlocked { get; protected set; }

        public EUnlockType UnlockType { get; protected set; }

        public Action<EUnlockType, bool> onUnlocked;

        public void Unlock(EUnlockType type, bool notify = true)
        {
            if (Unlocked)
            {
                return;
            }
            Unlocked = true;
            UnlockType = type;
            onUnlocked?.Invoke(type, notify);
        }
    }
}
