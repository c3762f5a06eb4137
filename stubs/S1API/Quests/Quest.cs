// Stand-in for S1API.Quests.Quest: a mod quest with a title, entries and a state, kept on a native quest object.
using S1API.Quests.Constants;
using UnityEngine;
using NativeQuest = Il2CppScheduleOne.Quests.Quest;
using NativeState = Il2CppScheduleOne.Quests.EQuestState;

namespace S1API.Quests
{
    public abstract class Quest
    {
        internal NativeQuest S1Quest;
        internal string GUID;

        protected abstract string Title { get; }
        protected abstract string Description { get; }
        protected virtual bool AutoBegin => true;
        protected virtual Sprite QuestIcon => null;

        public List<QuestEntry> QuestEntries { get; } = new();
        public QuestState QuestState => S1Quest == null ? QuestState.Inactive : ToState(S1Quest.State);
        public event Action OnComplete;

        internal string QuestTitle => Title;

        internal void Create(string guid)
        {
            GUID = string.IsNullOrEmpty(guid) ? Guid.NewGuid().ToString() : guid;
            var gameObject = new GameObject(Title);
            S1Quest = gameObject.AddComponent<NativeQuest>();
            S1Quest.title = Title;
            S1Quest.Description = Description;
            S1Quest.onComplete.AddListener(new UnityEngine.Events.UnityAction(() => OnComplete?.Invoke()));
            OnCreated();
            if (AutoBegin) Begin();
        }

        protected virtual void OnCreated()
        {
        }

        protected QuestEntry AddEntry(string title, Vector3? poiPosition = null)
        {
            var entryObject = new GameObject(title);
            entryObject.transform.SetParent(S1Quest.transform, false);
            var native = entryObject.AddComponent<Il2CppScheduleOne.Quests.QuestEntry>();
            native.Title = title;
            native.ParentQuest = S1Quest;
            S1Quest.Entries.Add(native);
            var entry = new QuestEntry(native, poiPosition);
            QuestEntries.Add(entry);
            if (QuestState == QuestState.Active && QuestEntries.Count == 1) entry.SetState(QuestState.Active);
            return entry;
        }

        public void Begin()
        {
            S1Quest.Begin();
            if (QuestEntries.Count > 0 && QuestEntries[0].State == QuestState.Inactive) QuestEntries[0].SetState(QuestState.Active);
        }

        public void Complete()
        {
            if (QuestState != QuestState.Completed) S1Quest.Complete();
        }

        public void Cancel() => S1Quest.SetQuestState(NativeState.Cancelled);

        internal static QuestState ToState(NativeState state) => Enum.Parse<QuestState>(state.ToString());

        internal static NativeState ToNative(QuestState state) => Enum.Parse<NativeState>(state.ToString());
    }
}
