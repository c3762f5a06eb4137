// Stand-in for S1API.Quests.QuestManager: creates mod quests and keeps the list of them.
namespace S1API.Quests
{
    public static class QuestManager
    {
        private static readonly List<Quest> Quests = new();

        public static Quest CreateQuest<T>(string guid = null) where T : Quest => CreateQuest(typeof(T), guid);

        public static Quest CreateQuest(Type questType, string guid = null)
        {
            if (questType == null || !typeof(Quest).IsAssignableFrom(questType) || questType.IsAbstract)
                throw new ArgumentException("Not a concrete quest type: " + questType, nameof(questType));
            var quest = (Quest)Activator.CreateInstance(questType, true);
            Quests.Add(quest);
            quest.Create(guid);
            return quest;
        }

        public static Quest GetQuestByName(string questName) => Quests.FirstOrDefault(q => q.QuestTitle == questName);

        internal static void Clear()
        {
            foreach (Quest quest in Quests)
                if (quest.S1Quest != null) UnityEngine.Object.Destroy(quest.S1Quest.gameObject);
            Quests.Clear();
        }
    }
}
