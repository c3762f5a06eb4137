// Stand-in for Il2CppScheduleOne.ObjectScripts.LabOven: a placed lab oven with ingredient and output slots and its cook operation, which
// cooks a game minute at a time.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.ObjectScripts;

public class LabOven : Il2CppScheduleOne.EntityFramework.GridItem, IItemSlotOwner
{
    public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; set; } = new Il2CppSystem.Collections.Generic.List<ItemSlot>();

    public ItemSlot IngredientSlot = new ItemSlot();
    public ItemSlot OutputSlot = new ItemSlot();
    public OvenCookOperation CurrentOperation;
    public MeshRenderer LiquidMesh;
    public MeshRenderer CookedLiquidMesh;
    public float LiquidLevel;

    public LabOven()
    {
        AddSlot(IngredientSlot);
        AddSlot(OutputSlot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Use() => Il2CppScheduleOne.UI.Stations.LabOvenCanvas.Instance?.Open(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendCookOperation(OvenCookOperation operation)
    {
        CurrentOperation = operation;
        UpdateOvenAppearance();
        UpdateLiquid();
    }

    private int _lastMinute = -1;

    private void Awake() => Il2CppScheduleOne.GameTime.MinutePass.Since(ref _lastMinute);

    private void Update() => Il2CppScheduleOne.GameTime.MinutePass.Run(ref _lastMinute, OnMinPass);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMinPass()
    {
        if (CurrentOperation != null && !CurrentOperation.IsComplete())
        {
            CurrentOperation.CookProgress++;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateOvenAppearance()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLiquid()
    {
        LiquidLevel = CurrentOperation == null ? 0f : 1f;
    }

    private void AddSlot(ItemSlot slot)
    {
        ItemSlots.Add(slot);
        slot.SetSlotOwner(this);
    }
}
