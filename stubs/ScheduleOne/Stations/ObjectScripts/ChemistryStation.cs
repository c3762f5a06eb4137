// Stand-in for Il2CppScheduleOne.ObjectScripts.ChemistryStation: a placed chemistry station with ingredient slots, an output slot and its cook
// operation, which cooks a game minute at a time and then puts the recipe's product in the output slot.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;

namespace Il2CppScheduleOne.ObjectScripts;

public class ChemistryStation : Il2CppScheduleOne.EntityFramework.GridItem, IItemSlotOwner
{
    public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; set; } = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
    public ItemSlot[] IngredientSlots = { new ItemSlot(), new ItemSlot(), new ItemSlot() };
    public ItemSlot OutputSlot = new ItemSlot();
    public GameObject BeakerPrefab;
    public ChemistryCookOperation CurrentCookOperation;
    public ChemistryStationConfiguration stationConfiguration;

    public ChemistryStation()
    {
        AddSlot(IngredientSlots[0]);
        AddSlot(IngredientSlots[1]);
        AddSlot(IngredientSlots[2]);
        AddSlot(OutputSlot);
        stationConfiguration = new ChemistryStationConfiguration(this);
    }

    public Il2CppSystem.Collections.Generic.List<ItemInstance> GetIngredients()
    {
        var result = new Il2CppSystem.Collections.Generic.List<ItemInstance>();
        foreach (var slot in IngredientSlots)
        {
            if (slot.ItemInstance != null)
            {
                result.Add(slot.ItemInstance);
            }
        }
        return result;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DoesOutputHaveSpace(StationRecipe recipe)
    {
        var output = recipe?.GetProductInstance(GetIngredients());
        if (output == null)
        {
            return false;
        }
        if (OutputSlot.ItemInstance == null)
        {
            return true;
        }
        return OutputSlot.ItemInstance.CanStackWith(output, false)
            && OutputSlot.Quantity + output.Quantity <= output.Definition.StackLimit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Use() => Il2CppScheduleOne.UI.Stations.ChemistryStationInterface.Instance?.Open(this);

    // Takes the recipe's ingredients from the slots and starts its cook (for the player's task or a chemist); returns what it took.
    internal ItemInstance[] StartCook(StationRecipe recipe)
    {
        var used = new Il2CppSystem.Collections.Generic.List<ItemInstance>();
        foreach (var group in recipe.Ingredients)
        {
            var needed = group.Quantity;
            foreach (var slot in IngredientSlots)
            {
                if (needed > 0 && slot.ItemInstance != null && group.Items.ToArray().Any(i => i?.ID == slot.ItemInstance.Definition.ID))
                {
                    var take = Math.Min(needed, slot.Quantity);
                    used.Add(slot.ItemInstance.GetCopy(take));
                    slot.ChangeQuantity(-take, false);
                    needed -= take;
                }
            }
        }
        SendCookOperation(new ChemistryCookOperation(recipe, recipe.CalculateQuality(used), Color.white, 1f));
        return used.ToArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendCookOperation(ChemistryCookOperation operation) => CurrentCookOperation = operation;

    private int _lastMinute = -1;

    private void Awake() => Il2CppScheduleOne.GameTime.MinutePass.Since(ref _lastMinute);

    private void Update() => Il2CppScheduleOne.GameTime.MinutePass.Run(ref _lastMinute, OnMinPass);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMinPass()
    {
        if (CurrentCookOperation == null)
        {
            return;
        }
        CurrentCookOperation.CurrentTime++;
        if (CurrentCookOperation.IsComplete())
        {
            RpcLogic___FinalizeOperation_2166136261();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___FinalizeOperation_2166136261()
    {
        var operation = CurrentCookOperation;
        if (operation == null || !operation.IsComplete())
        {
            return;
        }
        var output = operation.Recipe.GetProductInstance(operation.ProductQuality);
        if (output != null)
        {
            if (OutputSlot.ItemInstance == null)
            {
                OutputSlot.SetStoredItem(output, false);
            }
            else
            {
                OutputSlot.ChangeQuantity(output.Quantity, false);
            }
        }
        CurrentCookOperation = null;
    }

    private void AddSlot(ItemSlot slot)
    {
        ItemSlots.Add(slot);
        slot.SetSlotOwner(this);
    }
}
