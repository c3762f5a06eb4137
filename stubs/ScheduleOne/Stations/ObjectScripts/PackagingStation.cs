// Stand-in for Il2CppScheduleOne.ObjectScripts.PackagingStation: a placed packaging station with packaging, product and output slots; Use opens its screen under an interaction state.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;

namespace Il2CppScheduleOne.ObjectScripts;

public class PackagingStation : Il2CppScheduleOne.EntityFramework.GridItem, IItemSlotOwner
{
    public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; set; } = new Il2CppSystem.Collections.Generic.List<ItemSlot>();

    public enum EMode
    {
        Package,
        Unpackage,
        Packaging = Package
    }

    public enum EState
    {
        CanBegin,
        MissingItems,
        InsufficentProduct,
        OutputSlotFull,
        Mismatch,
        PackageSlotFull,
        ProductSlotFull
    }

    public ItemSlot PackagingSlot = new ItemSlot();
    public ItemSlot ProductSlot = new ItemSlot();
    public ItemSlot OutputSlot = new ItemSlot();
    public Transform CameraPosition_Task;
    public Transform ActivePackagingAlignent;
    public Transform[] ActiveProductAlignments = new Transform[0];
    public NetworkObject PlayerUserObject;
    public NetworkObject NPCUserObject;
    public Il2CppScheduleOne.State.State InteractionState = new() { Properties = { Movement = Il2CppScheduleOne.State.StateProperties.EMovementState.Locked } };
    public bool visualsLocked;

    public PackagingStation()
    {
        AddSlot(PackagingSlot);
        AddSlot(ProductSlot);
        AddSlot(OutputSlot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Use()
    {
        SetPlayerUser(Il2CppScheduleOne.PlayerScripts.Player.Local?.NetworkObject);
        InteractionState.PushToDefaultParent();
        PackagingStationCanvas.Instance?.Open(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerUser(NetworkObject playerObject) => PlayerUserObject = playerObject;

    public void SetVisualsLocked(bool locked) => visualsLocked = locked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public EState GetState(EMode mode)
    {
        if (mode == EMode.Unpackage)
        {
            return OutputSlot.ItemInstance == null ? EState.MissingItems : EState.CanBegin;
        }
        if (PackagingSlot.ItemInstance == null || ProductSlot.ItemInstance == null)
        {
            return EState.MissingItems;
        }
        if (OutputSlot.Quantity > 0 && OutputSlot.ItemInstance != null && OutputSlot.Quantity >= OutputSlot.ItemInstance.Definition.StackLimit)
        {
            return EState.OutputSlotFull;
        }
        return EState.CanBegin;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual Task StartTask()
    {
        var task = new Task { TaskName = "Package product" };
        TaskManager.Instance?.StartTask(task);
        return task;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PackSingleInstance()
    {
        if (GetState(EMode.Packaging) != EState.CanBegin)
        {
            return;
        }
        var packed = ProductSlot.ItemInstance.GetCopy(1);
        ProductSlot.ChangeQuantity(-1, false);
        PackagingSlot.ChangeQuantity(-1, false);
        if (OutputSlot.ItemInstance == null)
        {
            OutputSlot.SetStoredItem(packed, false);
        }
        else
        {
            OutputSlot.ChangeQuantity(1, false);
        }
        UpdateProductVisuals();
        UpdatePackagingVisuals();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Unpack()
    {
        if (OutputSlot.ItemInstance == null)
        {
            return;
        }
        var unpacked = OutputSlot.ItemInstance.GetCopy(1);
        OutputSlot.ChangeQuantity(-1, false);
        if (ProductSlot.ItemInstance == null)
        {
            ProductSlot.SetStoredItem(unpacked, false);
        }
        else
        {
            ProductSlot.ChangeQuantity(1, false);
        }
        UpdateProductVisuals();
        UpdatePackagingVisuals();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateProductVisuals()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePackagingVisuals()
    {
    }

    private void AddSlot(ItemSlot slot)
    {
        ItemSlots.Add(slot);
        slot.SetSlotOwner(this);
    }
}
