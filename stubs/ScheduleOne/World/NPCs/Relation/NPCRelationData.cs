// Stand-in for Il2CppScheduleOne.NPCs.Relation.NPCRelationData: an NPC's relationship with the player (its friendship value, whether and how it was unlocked, its connections).
namespace Il2CppScheduleOne.NPCs.Relation
{
    public class NPCRelationData : Il2CppSystem.Object
    {
        public enum EUnlockType
        {
            Recommendation,
            DirectApproach,
        }

        public const float MAX_REL_DELTA = 5f;

        public float RelationDelta { get; protected set; } = 2f;

        public Il2CppSystem.Collections.Generic.List<NPC> Connections = new();

        public bool Unlocked { get; protected set; }

        public void SetRelationship(float delta) => RelationDelta = Math.Clamp(delta, 0f, MAX_REL_DELTA);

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
