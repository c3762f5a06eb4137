// Stand-in for Il2CppScheduleOne.ObjectScripts.DryingRack (and its DryingOperation): a placed drying rack with input and output
// slots; begun, what lies in the input dries for DRY_TIME game minutes and comes out one quality level up.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.ObjectScripts;

public class DryingRack : Il2CppScheduleOne.EntityFramework.GridItem, IItemSlotOwner
{
    public const int DRY_TIME = 720;

    public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; set; } = new Il2CppSystem.Collections.Generic.List<ItemSlot>();

    public ItemSlot InputSlot = new ItemSlot();
    public ItemSlot OutputSlot = new ItemSlot();
    public Il2CppSystem.Collections.Generic.List<DryingOperation> DryingOperations = new Il2CppSystem.Collections.Generic.List<DryingOperation>();

    public DryingRack()
    {
        AddSlot(InputSlot);
        AddSlot(OutputSlot);
        InputSlot.HardFilters.Add(new ItemFilter_Dryable());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Use() => Il2CppScheduleOne.UI.Stations.DryingRackCanvas.Instance?.Open(this);

    // The rack's Begin: what lies in the input starts drying.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartOperation()
    {
        var item = InputSlot.ItemInstance?.TryCast<QualityItemInstance>();
        if (item == null || !ItemFilter_Dryable.IsItemDryable(item))
        {
            return;
        }
        DryingOperations.Add(new DryingOperation { ItemID = item.Definition.ID, Quantity = item.Quantity, StartQuality = item.Quality });
        InputSlot.ClearStoredInstance(false);
    }

    private int _lastMinute = -1;

    private void Awake() => Il2CppScheduleOne.GameTime.MinutePass.Since(ref _lastMinute);

    private void Update() => Il2CppScheduleOne.GameTime.MinutePass.Run(ref _lastMinute, OnMinPass);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMinPass()
    {
        foreach (var operation in DryingOperations.ToArray())
        {
            if (++operation.Time < DRY_TIME)
            {
                continue;
            }
            var dried = Il2CppScheduleOne.Registry.GetItem(operation.ItemID)?.GetDefaultInstance(operation.Quantity);
            dried?.TryCast<QualityItemInstance>()?.SetQuality((EQuality)Math.Min((int)operation.StartQuality + 1, (int)EQuality.Heavenly));
            if (dried == null || (OutputSlot.ItemInstance != null && !OutputSlot.ItemInstance.CanStackWith(dried, false)))
            {
                continue;
            }
            OutputSlot.AddItem(dried, false);
            DryingOperations.Remove(operation);
        }
    }

    private void AddSlot(ItemSlot slot)
    {
        ItemSlots.Add(slot);
        slot.SetSlotOwner(this);
    }
}

public class DryingOperation : Il2CppSystem.Object
{
    public string ItemID;
    public int Quantity;
    public EQuality StartQuality;
    public int Time;
}
