// Stand-in for Il2CppScheduleOne.ItemFramework.IItemSlotOwner: anything that owns a list of item slots.
namespace Il2CppScheduleOne.ItemFramework
{
    public interface IItemSlotOwner
    {
        Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; set; }
    }
}
