// Stand-in for Il2CppScheduleOne.UI.Stations.PackagingStationCanvas: the packaging station screen: slots, mode and begin button; closing ends the station's interaction state; while open it shows the station's state.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppTMPro;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Stations;

public class PackagingStationCanvas : Il2CppScheduleOne.DevUtilities.Singleton<PackagingStationCanvas>
{
    public PackagingStation Station;
    public bool IsOpen;
    public PackagingStation.EMode CurrentMode = PackagingStation.EMode.Package;
    public ItemSlotUI PackagingSlotUI;
    public ItemSlotUI ProductSlotUI;
    public ItemSlotUI OutputSlotUI;
    public Button BeginButton;
    public TextMeshProUGUI ButtonLabel;
    public TextMeshProUGUI InstructionLabel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open(PackagingStation station)
    {
        Station = station;
        IsOpen = true;
        PackagingSlotUI?.AssignSlot(station?.PackagingSlot);
        ProductSlotUI?.AssignSlot(station?.ProductSlot);
        OutputSlotUI?.AssignSlot(station?.OutputSlot);
        gameObject?.SetActive(true);
        UpdateUI();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close(bool enablePlayerControl = true)
    {
        IsOpen = false;
        if (Station != null)
        {
            Station.InteractionState.RemoveFromDefaultParent();
            Station.SetPlayerUser(null);
        }
        PackagingSlotUI?.ClearSlot();
        ProductSlotUI?.ClearSlot();
        OutputSlotUI?.ClearSlot();
        Station = null;
        gameObject?.SetActive(false);
    }

    private void Update()
    {
        if (IsOpen)
        {
            UpdateUI();
        }
    }

    public void SetMode(PackagingStation.EMode mode)
    {
        CurrentMode = mode;
        UpdateUI();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleMode()
    {
        SetMode(CurrentMode == PackagingStation.EMode.Package ? PackagingStation.EMode.Unpackage : PackagingStation.EMode.Package);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateUI()
    {
        var state = Station == null ? PackagingStation.EState.MissingItems : Station.GetState(CurrentMode);
        if (BeginButton != null)
        {
            BeginButton.interactable = state == PackagingStation.EState.CanBegin;
        }
        if (ButtonLabel != null)
        {
            ButtonLabel.text = CurrentMode == PackagingStation.EMode.Package ? "Package" : "Unpackage";
        }
        if (InstructionLabel != null)
        {
            InstructionLabel.text = state == PackagingStation.EState.CanBegin ? string.Empty : state.ToString();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginButtonPressed()
    {
        if (Station == null || Station.GetState(CurrentMode) != PackagingStation.EState.CanBegin)
        {
            return;
        }
        BeginPackagingTask();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginPackagingTask()
    {
        if (CurrentMode == PackagingStation.EMode.Package)
        {
            Station.PackSingleInstance();
        }
        else
        {
            Station.Unpack();
        }
        UpdateUI();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RepeatPackagingTask()
    {
        BeginButtonPressed();
    }
}
