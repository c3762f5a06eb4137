// Stand-in for S1API.Entities.NPC: a mod or base-game character backed by a native NPC component, found by class.
using S1API.Internal.Utils;
using S1API.Messaging;
using UnityEngine;

namespace S1API.Entities
{
    public abstract class NPC
    {
        private static readonly List<NPC> All = new();
        private readonly bool _custom;
        private static readonly Dictionary<Type, string> BaseGameIds = new()
        {
            [typeof(NPCs.MannyOakfield)] = "manny_oakfield"
        };

        protected NPC()
        {
            var builder = new NPCPrefabBuilder();
            ConfigurePrefab(builder);
            Prefab = builder;
            gameObject = new GameObject(builder.Id ?? GetType().Name);
            _custom = true;
            S1NPC = gameObject.AddComponent<Il2CppScheduleOne.NPCs.NPC>();
            // In this stub only the builder's id and names reach the native NPC. The appearance
            // defaults gathered in Prefab are never applied here, unlike S1API, which builds the
            // NPC's look from them.
            S1NPC.ID = builder.Id ?? GetType().Name;
            S1NPC.FirstName = builder.FirstName ?? "";
            S1NPC.LastName = builder.LastName ?? "";
            S1NPC.hasLastName = !string.IsNullOrEmpty(S1NPC.LastName);
            Relationship = new NPCRelationship(S1NPC);
            All.Add(this);
            OnCreated();
        }

        internal NPC(Il2CppScheduleOne.NPCs.NPC native)
        {
            S1NPC = native;
            gameObject = native.gameObject;
            Relationship = new NPCRelationship(native);
            All.Add(this);
        }

        internal Il2CppScheduleOne.NPCs.NPC S1NPC { get; }
        public GameObject gameObject { get; }
        public NPCPrefabBuilder Prefab { get; }
        public NPCRelationship Relationship { get; }
        public virtual bool IsPhysical => true;

        protected virtual void ConfigurePrefab(NPCPrefabBuilder builder)
        {
        }

        protected virtual void OnCreated()
        {
        }

        protected virtual void OnLoaded()
        {
        }

        protected virtual void OnResponseLoaded(Response response)
        {
        }

        public void SendTextMessage(string message)
        {
            if (S1NPC.MSGConversation == null) S1NPC.CreateAndAssignDefaultMessageConversation();
            var text = new Il2CppScheduleOne.Messaging.Message(message, Il2CppScheduleOne.Messaging.Message.ESenderType.Other, true, UnityEngine.Random.Range(int.MinValue, int.MaxValue));
            S1NPC.MSGConversation.SendMessage(text, true, true);
        }

        public static NPC Get<T>() where T : NPC
        {
            All.RemoveAll(npc => npc.gameObject == null);
            NPC found = All.FirstOrDefault(npc => npc is T);
            if (found != null || !BaseGameIds.TryGetValue(typeof(T), out string id)) return found;
            var native = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry.ToArray().FirstOrDefault(n => n != null && n.ID == id);
            return native == null ? null : (NPC)Activator.CreateInstance(typeof(T), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new object[] { native }, null);
        }

        internal static void CreateCustomNPCs()
        {
            foreach (Type type in ReflectionUtils.GetDerivedClasses<NPC>())
            {
                NPC existing = All.FirstOrDefault(npc => npc.GetType() == type && npc.gameObject != null);
                if (existing != null)
                {
                    ReflectionUtils.Safely("Loading NPC " + type.Name, existing.Load);
                    continue;
                }
                ReflectionUtils.Safely("Creating NPC " + type.Name, () => Activator.CreateInstance(type, true));
            }
        }

        private void Load()
        {
            OnLoaded();
            var conversation = S1NPC.MSGConversation;
            if (conversation?.currentResponses == null) return;
            foreach (var response in conversation.currentResponses.ToArray())
                if (response != null) OnResponseLoaded(new Response(response));
        }

        internal static void Clear()
        {
            foreach (NPC npc in All)
                if (npc._custom && npc.gameObject != null) UnityEngine.Object.Destroy(npc.gameObject);
            All.Clear();
        }
    }
}
