// Stand-in for Il2CppScheduleOne.UI.Stations.MixingStationInterface: the mixing station screen: slots, preview, instruction and begin button; closing ends the station's interaction state; while open it refreshes whenever the station's slots change; an unknown mix opens the naming screen, and its name makes the new product.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Stations;

public class MixingStationInterface : Il2CppScheduleOne.DevUtilities.Singleton<MixingStationInterface>
{
    public MixingStation Station;
    public bool IsOpen;
    public RectTransform _container;
    public RectTransform MainSlotContainer;
    public ItemSlotUI ProductSlotUI;
    public ItemSlotUI IngredientSlotUI;
    public ItemSlotUI PreviewSlotUI;
    public ItemSlotUI OutputSlotUI;
    public Button BeginButton;
    public TextMeshProUGUI InstructionLabel;
    public Image PreviewIcon;
    public RectTransform UnknownOutputIcon;
    public TextMeshProUGUI PreviewLabel;
    public TextMeshProUGUI PreviewPropertiesLabel;
    public TextMeshProUGUI ProductPropertiesLabel;
    public string LastMixName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open(MixingStation station)
    {
        Follow(false);
        Station = station;
        IsOpen = true;
        ProductSlotUI?.AssignSlot(station?.ProductSlot);
        IngredientSlotUI?.AssignSlot(station?.MixerSlot);
        OutputSlotUI?.AssignSlot(station?.OutputSlot);
        Follow(true);
        gameObject?.SetActive(true);
        StationContentsChanged();
        UpdateDisplayMode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close(bool enablePlayerControl = true)
    {
        IsOpen = false;
        Follow(false);
        if (Station != null)
        {
            Station.InteractionState.RemoveFromDefaultParent();
            Station.SetPlayerUser(null);
        }
        ProductSlotUI?.ClearSlot();
        IngredientSlotUI?.ClearSlot();
        OutputSlotUI?.ClearSlot();
        Station = null;
        gameObject?.SetActive(false);
    }

    // Follows (or stops following) the open station's slots.
    private void Follow(bool follow)
    {
        foreach (var slot in new[] { Station?.ProductSlot, Station?.MixerSlot, Station?.OutputSlot })
        {
            if (slot == null)
            {
                continue;
            }
            slot.onItemDataChanged -= (System.Action)StationContentsChanged;
            if (follow)
            {
                slot.onItemDataChanged += (System.Action)StationContentsChanged;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StationContentsChanged()
    {
        UpdateInput();
        UpdatePreview();
        UpdateInstruction();
        UpdateBeginButton();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDisplayMode()
    {
        var mixing = Station?.CurrentMixOperation != null;
        if (OutputSlotUI != null)
        {
            OutputSlotUI.gameObject.SetActive(!mixing);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInput()
    {
        var product = Station?.GetProduct();
        if (ProductPropertiesLabel != null)
        {
            ProductPropertiesLabel.text = product == null ? string.Empty : GetPropertyListString(product.Properties);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePreview()
    {
        var product = Station?.GetProduct();
        var mixer = Station?.GetMixer();
        var ready = product != null && mixer != null;
        if (PreviewIcon != null)
        {
            PreviewIcon.gameObject.SetActive(ready);
            if (ready)
            {
                PreviewIcon.sprite = product.Icon;
            }
        }
        if (PreviewLabel != null)
        {
            PreviewLabel.text = ready ? product.Name : string.Empty;
        }
        if (PreviewPropertiesLabel != null)
        {
            PreviewPropertiesLabel.text = ready ? GetPropertyListString(GetOutputProperties(product, mixer)) : string.Empty;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInstruction()
    {
        if (InstructionLabel == null)
        {
            return;
        }
        if (Station == null)
        {
            InstructionLabel.text = string.Empty;
        }
        else if (Station.CurrentMixOperation != null)
        {
            InstructionLabel.text = "Mixing in progress";
        }
        else if (Station.GetProduct() == null)
        {
            InstructionLabel.text = "Insert a product";
        }
        else if (Station.GetMixer() == null)
        {
            InstructionLabel.text = "Insert a mixing ingredient";
        }
        else
        {
            InstructionLabel.text = string.Empty;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBeginButton()
    {
        if (BeginButton != null)
        {
            BeginButton.interactable = Station != null && Station.CanStartMix();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginButtonPressed()
    {
        if (Station == null || !Station.CanStartMix())
        {
            return;
        }
        BeginTask();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginTask()
    {
        CheckForUnknownMix();
        BeginMix();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginMix()
    {
        if (Station == null || !Station.CanStartMix())
        {
            return;
        }
        var product = Station.ProductSlot.ItemInstance;
        var quantity = Station.GetMixQuantity();
        var quality = product.TryCast<Il2CppScheduleOne.ItemFramework.QualityItemInstance>()?.Quality ?? Il2CppScheduleOne.ItemFramework.EQuality.Standard;
        var operation = new MixOperation(product.Definition.ID, quality, Station.MixerSlot.ItemInstance.Definition.ID, quantity);
        Station.ProductSlot.ChangeQuantity(-quantity, false);
        Station.MixerSlot.ChangeQuantity(-quantity, false);
        Station.SendMixingOperation(operation, 0);
        StationContentsChanged();
        UpdateDisplayMode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForUnknownMix()
    {
        var product = Station?.GetProduct();
        var mixer = Station?.GetMixer();
        var products = Il2CppScheduleOne.DevUtilities.NetworkSingleton<ProductManager>.Instance;
        var screen = NewMixScreen.Instance;
        if (product == null || mixer == null || products == null || screen == null || products.GetRecipe(product.ID, mixer.ID) != null)
        {
            return;
        }
        var properties = GetOutputProperties(product, mixer);
        if (products.GetKnownProduct(product.DrugType, properties) != null)
        {
            return;
        }
        screen.onMixNamed += (System.Action<string>)MixNamed;
        screen.Open(properties, product.DrugType, ProductManager.CalculateProductValue(product.BasePrice, properties));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MixNamed(string mixName)
    {
        LastMixName = mixName;
        if (NewMixScreen.Instance != null)
        {
            NewMixScreen.Instance.onMixNamed -= (System.Action<string>)MixNamed;
        }
        var operation = Station?.CurrentMixOperation;
        if (operation == null)
        {
            return;
        }
        Il2CppScheduleOne.DevUtilities.NetworkSingleton<ProductManager>.Instance?.FinishAndNameMix(operation.ProductID, operation.IngredientID, mixName);
        if (Station.IsCurrentMixingOperationComplete())
        {
            Station.MixingDone_Networked();
        }
    }

    public Il2CppSystem.Collections.Generic.List<Effect> GetOutputProperties(ProductDefinition product, PropertyItemDefinition mixer)
    {
        var result = new Il2CppSystem.Collections.Generic.List<Effect>();
        if (product?.Properties != null)
        {
            foreach (var effect in product.Properties)
            {
                result.Add(effect);
            }
        }
        if (mixer?.Properties != null)
        {
            foreach (var effect in mixer.Properties)
            {
                if (!result.Contains(effect))
                {
                    result.Add(effect);
                }
            }
        }
        return result;
    }

    public string GetPropertyListString(Il2CppSystem.Collections.Generic.List<Effect> properties)
    {
        if (properties == null)
        {
            return string.Empty;
        }
        var names = new System.Collections.Generic.List<string>();
        foreach (var effect in properties)
        {
            names.Add(effect?.Name);
        }
        return string.Join("\n", names);
    }
}
