// Stand-in for Il2CppScheduleOne.Quests.Quest: a mission with a state, entries and lifecycle events; all live quests are listed; completing the warehouse mission unlocks the dark market.
using UnityEngine.Events;

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState
    {
        Inactive,
        Active,
        Completed,
        Failed,
        Expired,
        Cancelled,
    }

    public class Quest : UnityEngine.MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Quest> Quests = new();

        public string title = string.Empty;

        public string Description = string.Empty;

        public EQuestState State { get; protected set; }

        public bool IsTracked { get; protected set; }

        public bool AutoCompleteOnAllEntriesComplete = true;

        public Il2CppSystem.Collections.Generic.List<QuestEntry> Entries = new();

        public UnityEngine.RectTransform IconPrefab;

        public UnityEngine.GameObject PoIPrefab;

        public UnityEvent onQuestBegin = new();

        public UnityEvent onActiveState = new();

        public UnityEvent onComplete = new();

        public UnityEvent onInitialComplete = new();

        public Quest()
        {
            Quests.Add(this);
        }

        protected virtual void Awake()
        {
            if (!Quests.Contains(this))
            {
                Quests.Add(this);
            }
        }

        public void SetIsTracked(bool tracked) => IsTracked = tracked;

        public void CheckCompletion()
        {
            if (!AutoCompleteOnAllEntriesComplete || State != EQuestState.Active || Entries.Count == 0)
            {
                return;
            }
            foreach (var entry in Entries)
            {
                if (entry != null && entry.State != EQuestState.Completed)
                {
                    return;
                }
            }
            Complete();
        }

        public static Quest GetQuest(string questName)
        {
            foreach (var quest in Quests)
            {
                if (quest != null && string.Equals(quest.title, questName, StringComparison.OrdinalIgnoreCase))
                {
                    return quest;
                }
            }
            return null;
        }

        public virtual void Begin(bool network = true)
        {
            SetQuestState(EQuestState.Active, network);
            onQuestBegin?.Invoke();
        }

        public virtual void Complete(bool network = true)
        {
            var first = State != EQuestState.Completed;
            SetQuestState(EQuestState.Completed, network);
            onComplete?.Invoke();
            if (first)
            {
                onInitialComplete?.Invoke();
            }
        }

        /// <summary>
        /// The network flag is ignored in this stub: the state is only set locally and
        /// onActiveState fires, whereas the game's networked quest also sends the change to other
        /// players when the flag is set.
        /// </summary>
        public virtual void SetQuestState(EQuestState state, bool network = true)
        {
            State = state;
            if (state == EQuestState.Active)
            {
                onActiveState?.Invoke();
            }
        }

        protected virtual void OnDestroy() => Quests.Remove(this);
    }

    public class QuestEntry : UnityEngine.MonoBehaviour
    {
        public string Title = string.Empty;

        public Quest ParentQuest;

        public EQuestState State { get; protected set; }

        public UnityEvent onStart = new();

        public UnityEvent onEnd = new();

        public UnityEvent onComplete = new();

        public UnityEvent onInitialComplete = new();

        public void Begin() => SetState(EQuestState.Active);

        public void SetState(EQuestState state, bool network = true)
        {
            var previous = State;
            State = state;
            if (state == EQuestState.Active && previous != EQuestState.Active)
            {
                onStart?.Invoke();
            }
            if (previous == EQuestState.Active && state != EQuestState.Active)
            {
                onEnd?.Invoke();
            }
            if (state == EQuestState.Completed && previous != EQuestState.Completed)
            {
                onComplete?.Invoke();
                onInitialComplete?.Invoke();
                ParentQuest?.CheckCompletion();
            }
        }
    }

    public class QuestManager : Il2CppScheduleOne.DevUtilities.NetworkSingleton<QuestManager>
    {
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Quest> DefaultQuests = new(0);
    }

    public class Quest_WelcomeToHylandPoint : Quest
    {
        public Il2CppScheduleOne.Property.RV RV;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void BlowupRV()
        {
            RV?.BlowUp();
        }
    }

    public class Quest_WeNeedToCook : Quest
    {
    }

    public class Quest_Warehouse : Quest
    {
        public override void Complete(bool network = true)
        {
            base.Complete(network);
            if (Il2CppScheduleOne.DevUtilities.NetworkSingleton<Il2CppScheduleOne.Map.DarkMarket>.Instance is { } market)
            {
                market.Unlocked = true;
            }
        }
    }
}
