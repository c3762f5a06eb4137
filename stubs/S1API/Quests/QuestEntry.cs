// Stand-in for S1API.Quests.QuestEntry: one step of a quest with its title, state and point of interest, kept on a native entry.
using S1API.Entities;
using S1API.Quests.Constants;
using UnityEngine;

namespace S1API.Quests
{
    public class QuestEntry
    {
        internal QuestEntry(Il2CppScheduleOne.Quests.QuestEntry entry, Vector3? poiPosition)
        {
            S1QuestEntry = entry;
            POIPosition = poiPosition;
        }

        internal Il2CppScheduleOne.Quests.QuestEntry S1QuestEntry { get; }

        public string Title
        {
            get => S1QuestEntry.Title;
            set
            {
                S1QuestEntry.Title = value;
                S1QuestEntry.gameObject.name = value;
            }
        }

        public QuestState State => Quest.ToState(S1QuestEntry.State);
        public Vector3? POIPosition { get; private set; }
        public Transform POITarget { get; private set; }

        public void SetState(QuestState state) => S1QuestEntry.SetState(Quest.ToNative(state));

        public bool SetPOIToNPC(NPC npc)
        {
            if (npc?.gameObject == null) return false;
            POITarget = npc.gameObject.transform;
            POIPosition = null;
            return true;
        }

        public void ClearPOI()
        {
            POITarget = null;
            POIPosition = null;
        }
    }
}
