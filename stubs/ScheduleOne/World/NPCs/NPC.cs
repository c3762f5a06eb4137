// Stand-in for Il2CppScheduleOne.NPCs.NPC and NPCManager: a character with id, names, relationship, dialogue, health, behaviour and phone conversation; all NPCs are registered.
namespace Il2CppScheduleOne.NPCs
{
    public class NPC : Il2CppFishNet.Object.NetworkBehaviour
    {
        public string ID = string.Empty;

        public string FirstName = string.Empty;

        public string LastName = string.Empty;

        public bool hasLastName = true;

        public Il2CppScheduleOne.NPCs.Relation.NPCRelationData RelationData = new();

        public Il2CppScheduleOne.Dialogue.DialogueHandler DialogueHandler;

        public NPCBehaviour Behaviour;

        public NPCHealth Health = new();

        public Il2CppScheduleOne.AvatarFramework.Avatar Avatar;

        public Il2CppScheduleOne.Messaging.MSGConversation MSGConversation { get; protected set; }

        public NPC()
        {
            NPCManager.NPCRegistry.Add(this);
        }

        protected virtual void Awake()
        {
            if (!NPCManager.NPCRegistry.Contains(this))
            {
                NPCManager.NPCRegistry.Add(this);
            }
        }

        public string fullName => hasLastName && !string.IsNullOrEmpty(LastName) ? FirstName + " " + LastName : FirstName;

        public string FullName => fullName;

        public void CreateAndAssignDefaultMessageConversation()
        {
            MSGConversation = new Il2CppScheduleOne.Messaging.MSGConversation(this, fullName);
            OnMessageConversationAssigned();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void OnMessageConversationAssigned()
        {
        }

        protected virtual void OnDestroy() => NPCManager.NPCRegistry.Remove(this);
    }

    public class NPCHealth : UnityEngine.MonoBehaviour
    {
        public float Health { get; set; } = 100f;

        public bool IsDead => Health <= 0f;
    }

    public class NPCManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<NPCManager>
    {
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry = new();
    }

    public class NPCBehaviour : UnityEngine.MonoBehaviour
    {
        public Il2CppScheduleOne.Combat.CombatBehaviour CombatBehaviour;
    }
}
