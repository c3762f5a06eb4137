// Stand-in for S1API.Quests.Constants.QuestState: the state of a quest or of one of its entries.
namespace S1API.Quests.Constants
{
    public enum QuestState
    {
        Inactive,
        Active,
        Completed,
        Failed,
        Expired,
        Cancelled
    }
}
