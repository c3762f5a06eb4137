// Stand-in for Il2CppScheduleOne.ObjectScripts.Cauldron: a placed cauldron: coca leaf and gasoline inputs, a cook begun by the player that
// counts down its game minutes to FinishCookOperation, and an output slot.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppScheduleOne.ItemFramework;

namespace Il2CppScheduleOne.ObjectScripts;

public class Cauldron : Il2CppScheduleOne.EntityFramework.GridItem, IItemSlotOwner
{
    public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; set; } = new Il2CppSystem.Collections.Generic.List<ItemSlot>();

    public const int COCA_LEAF_REQUIRED = 20;

    public ItemSlot[] IngredientSlots = { new ItemSlot(), new ItemSlot(), new ItemSlot(), new ItemSlot() };
    public ItemSlot LiquidSlot = new ItemSlot();
    public ItemSlot OutputSlot = new ItemSlot();
    public QualityItemDefinition CocaineBaseDefinition;
    public int CookTime = 360;
    public int RemainingCookTime;
    public EQuality InputQuality = EQuality.Standard;
    public bool isCooking;

    public Cauldron()
    {
        AddSlot(IngredientSlots[0]);
        AddSlot(IngredientSlots[1]);
        AddSlot(IngredientSlots[2]);
        AddSlot(IngredientSlots[3]);
        AddSlot(LiquidSlot);
        AddSlot(OutputSlot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetMainInputs(out ItemInstance primaryItem, out int primaryItemQuantity, out ItemInstance secondaryItem, out int secondaryItemQuantity)
    {
        primaryItem = null;
        primaryItemQuantity = 0;
        secondaryItem = null;
        secondaryItemQuantity = 0;
        foreach (var slot in IngredientSlots)
        {
            if (slot.ItemInstance == null)
            {
                continue;
            }
            if (primaryItem == null || primaryItem.CanStackWith(slot.ItemInstance, false))
            {
                primaryItem ??= slot.ItemInstance;
                primaryItemQuantity += slot.Quantity;
            }
            else if (secondaryItem == null || secondaryItem.CanStackWith(slot.ItemInstance, false))
            {
                secondaryItem ??= slot.ItemInstance;
                secondaryItemQuantity += slot.Quantity;
            }
        }
        primaryItemQuantity = Math.Min(primaryItemQuantity, COCA_LEAF_REQUIRED);
        secondaryItemQuantity = Math.Min(secondaryItemQuantity, COCA_LEAF_REQUIRED - primaryItemQuantity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasIngredients()
    {
        var total = 0;
        foreach (var slot in IngredientSlots)
        {
            total += slot.Quantity;
        }
        return total >= COCA_LEAF_REQUIRED && LiquidSlot.Quantity > 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasOutputSpace()
    {
        if (OutputSlot.ItemInstance == null)
        {
            return true;
        }
        return OutputSlot.ItemInstance.Definition.ID == CocaineBaseDefinition?.ID
            && OutputSlot.Quantity < OutputSlot.ItemInstance.Definition.StackLimit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public EQuality RemoveIngredients()
    {
        GetMainInputs(out var primary, out var primaryQuantity, out _, out var secondaryQuantity);
        var quality = primary?.TryCast<QualityItemInstance>()?.Quality ?? EQuality.Standard;
        var remaining = primaryQuantity + secondaryQuantity;
        foreach (var slot in IngredientSlots)
        {
            var take = Math.Min(remaining, slot.Quantity);
            if (take > 0)
            {
                slot.ChangeQuantity(-take, false);
                remaining -= take;
            }
        }
        LiquidSlot.ChangeQuantity(-1, false);
        return quality;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartCookOperation(NetworkConnection conn, int remainingCookTime, EQuality quality)
    {
        isCooking = true;
        RemainingCookTime = remainingCookTime;
        InputQuality = quality;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Use() => Il2CppScheduleOne.UI.Stations.CauldronCanvas.Instance?.Open(this);

    // The cauldron's Begin: with the leaves, the gasoline and room for the base, the ingredients go in and the cook starts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Begin()
    {
        if (isCooking || !HasIngredients() || !HasOutputSpace())
        {
            return;
        }
        StartCookOperation(null, CookTime, RemoveIngredients());
    }

    private int _lastMinute = -1;

    private void Awake() => Il2CppScheduleOne.GameTime.MinutePass.Since(ref _lastMinute);

    private void Update() => Il2CppScheduleOne.GameTime.MinutePass.Run(ref _lastMinute, OnMinPass);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMinPass()
    {
        if (!isCooking)
        {
            return;
        }
        RemainingCookTime--;
        if (RemainingCookTime <= 0)
        {
            FinishCookOperation();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishCookOperation() => RpcReader___Observers_FinishCookOperation_2166136261();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcReader___Observers_FinishCookOperation_2166136261()
    {
        RpcLogic___FinishCookOperation_2166136261();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___FinishCookOperation_2166136261()
    {
        isCooking = false;
        RemainingCookTime = 0;
        var product = CocaineBaseDefinition?.GetDefaultInstance(10);
        if (product == null)
        {
            return;
        }
        product.TryCast<QualityItemInstance>()?.SetQuality(InputQuality);
        if (OutputSlot.ItemInstance == null)
        {
            OutputSlot.SetStoredItem(product, false);
        }
        else
        {
            OutputSlot.ChangeQuantity(product.Quantity, false);
        }
    }

    private void AddSlot(ItemSlot slot)
    {
        ItemSlots.Add(slot);
        slot.SetSlotOwner(this);
    }
}
