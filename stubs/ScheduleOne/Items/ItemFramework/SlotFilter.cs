// Stand-in for Il2CppScheduleOne.ItemFramework.SlotFilter: the player's whitelist or blacklist of item IDs for a slot.
namespace Il2CppScheduleOne.ItemFramework
{
    public class SlotFilter : Il2CppSystem.Object
    {
        public enum EType
        {
            None,
            Whitelist,
            Blacklist
        }

        public EType Type { get; set; }

        public Il2CppSystem.Collections.Generic.List<string> ItemIDs { get; set; } = new();

        public bool DoesItemMatchFilter(ItemInstance item)
        {
            if (Type == EType.None || item?.Definition == null)
            {
                return true;
            }
            var listed = ItemIDs.Contains(item.Definition.ID);
            return Type == EType.Whitelist ? listed : !listed;
        }
    }
}
