// Stand-in for Il2CppScheduleOne.ItemFramework.ItemFilter: a rule that accepts or rejects an item stack.
namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemFilter : Il2CppSystem.Object
    {
        public virtual bool DoesItemMatchFilter(ItemInstance instance) => true;
    }
}
