// Stand-in for Il2CppScheduleOne.ObjectScripts.MixingStation: a placed mixing station with product, mixer and output slots and its current mix operation; its button and Use open its screen under an interaction state; the mix runs a game minute at a time and yields the mix's product.
using System.Runtime.CompilerServices;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Stations;
using UnityEngine;

namespace Il2CppScheduleOne.ObjectScripts;

public class MixingStation : Il2CppScheduleOne.EntityFramework.GridItem, IItemSlotOwner
{
    public Il2CppSystem.Collections.Generic.List<ItemSlot> ItemSlots { get; set; } = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
    public ItemSlot ProductSlot = new ItemSlot();
    public ItemSlot MixerSlot = new ItemSlot();
    public ItemSlot OutputSlot = new ItemSlot();
    public Il2CppSystem.Collections.Generic.List<ItemSlot> InputSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
    public Il2CppSystem.Collections.Generic.List<ItemSlot> OutputSlots = new Il2CppSystem.Collections.Generic.List<ItemSlot>();
    public GameObject[] GameObjectsToCull = new GameObject[0];
    public Il2CppSystem.Collections.Generic.List<MeshRenderer> MeshesToCull = new Il2CppSystem.Collections.Generic.List<MeshRenderer>();
    public Il2CppSystem.Collections.Generic.List<GameObject> OutlineRenderers = new Il2CppSystem.Collections.Generic.List<GameObject>();
    public int MaxMixQuantity = 10;
    public int MixTimePerItem = 15;
    public InteractableObject IntObj;
    public Transform CameraPosition;
    public Transform CameraPosition_CombineIngredients;
    public Transform CameraPosition_StartMachine;
    public Transform uiPoint;
    public Transform[] accessPoints = new Transform[0];
    public DigitalAlarm Clock;
    public StorageVisualizer InputVisuals;
    public StorageVisualizer OutputVisuals;
    public MixingStationConfiguration stationConfiguration;
    public MixOperation CurrentMixOperation;
    public int _CurrentMixTime_k__BackingField;
    public NetworkObject PlayerUserObject;
    public NetworkObject NPCUserObject;
    public Il2CppScheduleOne.State.State InteractionState = new() { Properties = { Movement = Il2CppScheduleOne.State.StateProperties.EMovementState.Locked } };

    public MixingStation()
    {
        AddSlot(ProductSlot);
        AddSlot(MixerSlot);
        AddSlot(OutputSlot);
        InputSlots.Add(ProductSlot);
        InputSlots.Add(MixerSlot);
        OutputSlots.Add(OutputSlot);
        stationConfiguration = new MixingStationConfiguration(this);
    }

    public int CurrentMixTime
    {
        get => _CurrentMixTime_k__BackingField;
        set => _CurrentMixTime_k__BackingField = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Use()
    {
        SetPlayerUser(Il2CppScheduleOne.PlayerScripts.Player.Local?.NetworkObject);
        InteractionState.PushToDefaultParent();
        MixingStationInterface.Instance?.Open(this);
    }

    private void Start()
    {
        IntObj?.onInteractStart.AddListener((System.Action)Use);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerUser(NetworkObject playerObject) => PlayerUserObject = playerObject;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ProductDefinition GetProduct() => ProductSlot?.ItemInstance?.Definition?.TryCast<ProductDefinition>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PropertyItemDefinition GetMixer() => MixerSlot?.ItemInstance?.Definition?.TryCast<PropertyItemDefinition>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetMixQuantity()
    {
        if (GetProduct() == null || GetMixer() == null)
        {
            return 0;
        }
        return Math.Min(Math.Min(ProductSlot.Quantity, MixerSlot.Quantity), MaxMixQuantity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanStartMix() => CurrentMixOperation == null && GetMixQuantity() > 0 && OutputSlot.Quantity == 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetMixTimeForCurrentOperation() => CurrentMixOperation == null ? 0 : MixTimePerItem * CurrentMixOperation.Quantity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCurrentMixingOperationComplete() => CurrentMixOperation != null && CurrentMixTime >= GetMixTimeForCurrentOperation();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendMixingOperation(MixOperation operation, int mixTime = 0) => SetMixOperation(null, operation, mixTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMixOperation(NetworkConnection conn, MixOperation operation, int mixTime = 0)
    {
        CurrentMixOperation = operation;
        CurrentMixTime = mixTime;
    }

    private int _lastMinute = -1;

    private void Awake() => Il2CppScheduleOne.GameTime.MinutePass.Since(ref _lastMinute);

    private void Update() => Il2CppScheduleOne.GameTime.MinutePass.Run(ref _lastMinute, OnMinPass);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMinPass()
    {
        if (CurrentMixOperation == null || IsCurrentMixingOperationComplete())
        {
            return;
        }
        CurrentMixTime++;
        if (IsCurrentMixingOperationComplete())
        {
            MixingDone();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MixingDone()
    {
        MixingDone_Networked();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MixingDone_Networked()
    {
        RpcLogic___TryCreateOutputItems_2166136261();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___TryCreateOutputItems_2166136261()
    {
        var operation = CurrentMixOperation;
        if (operation == null || !IsCurrentMixingOperationComplete())
        {
            return;
        }
        // The mix's product: ProductManager's recipe for the two, else the known product with the mix's effects; an unknown
        // mix waits for its name.
        var definition = NetworkSingleton<ProductManager>.Instance?.GetRecipe(operation.ProductID, operation.IngredientID)?.Product?.Item;
        if (definition == null && operation.IsOutputKnown(out var known))
        {
            definition = known;
        }
        if (definition == null)
        {
            return;
        }
        var output = definition.GetDefaultInstance(operation.Quantity);
        output.TryCast<QualityItemInstance>()?.SetQuality(operation.ProductQuality);
        if (OutputSlot.ItemInstance == null)
        {
            OutputSlot.SetStoredItem(output, true);
        }
        else if (OutputSlot.ItemInstance.CanStackWith(output, false))
        {
            OutputSlot.ChangeQuantity(operation.Quantity, true);
        }
        else
        {
            return;
        }
        SetMixOperation(null, null);
    }

    private void AddSlot(ItemSlot slot)
    {
        ItemSlots.Add(slot);
        slot.SetSlotOwner(this);
    }
}
