// Stand-in for Il2CppScheduleOne.StationFramework.MushroomSpawnStation: a placed spawn station: grain bag and syringe inputs, spawn output.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.StationFramework;

public class MushroomSpawnStation : Il2CppScheduleOne.EntityFramework.GridItem, IItemSlotOwner
{
    public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; set; } = new Il2CppSystem.Collections.Generic.List<ItemSlot>();

    public ItemSlot GrainBagSlot = new ItemSlot();
    public ItemSlot SyringeSlot = new ItemSlot();
    public ItemSlot OutputSlot = new ItemSlot();
    public Il2CppReferenceArray<SporeSyringeDefinition> _validSporeSyringeDefinitions = new Il2CppReferenceArray<SporeSyringeDefinition>(0);

    public MushroomSpawnStation()
    {
        AddSlot(GrainBagSlot);
        AddSlot(SyringeSlot);
        AddSlot(OutputSlot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DoesStationContainRequiredItems()
    {
        if (GrainBagSlot.Quantity <= 0 || SyringeSlot.ItemInstance == null)
        {
            return false;
        }
        foreach (var definition in _validSporeSyringeDefinitions)
        {
            if (definition?.ID == SyringeSlot.ItemInstance.Definition.ID)
            {
                return true;
            }
        }
        return false;
    }

    private void AddSlot(ItemSlot slot)
    {
        ItemSlots.Add(slot);
        slot.SetSlotOwner(this);
    }
}
