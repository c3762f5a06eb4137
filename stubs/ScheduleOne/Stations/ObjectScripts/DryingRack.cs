// Stand-in for Il2CppScheduleOne.ObjectScripts.DryingRack: a placed drying rack with input and output slots.
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.ObjectScripts;

public class DryingRack : Il2CppScheduleOne.EntityFramework.GridItem, IItemSlotOwner
{
    public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; set; } = new Il2CppSystem.Collections.Generic.List<ItemSlot>();

    public ItemSlot InputSlot = new ItemSlot();
    public ItemSlot OutputSlot = new ItemSlot();

    public DryingRack()
    {
        AddSlot(InputSlot);
        AddSlot(OutputSlot);
    }

    private void AddSlot(ItemSlot slot)
    {
        ItemSlots.Add(slot);
        slot.SetSlotOwner(this);
    }
}
