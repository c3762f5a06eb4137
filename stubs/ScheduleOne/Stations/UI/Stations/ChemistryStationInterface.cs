// Stand-in for Il2CppScheduleOne.UI.Stations.ChemistryStationInterface: the chemistry station screen: its slots, recipe entries
// (valid again whenever the ingredients change), selection and begin button.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.StationFramework;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne.UI.Stations;

public class ChemistryStationInterface : Il2CppScheduleOne.DevUtilities.Singleton<ChemistryStationInterface>
{
    public ChemistryStation ChemistryStation;
    public bool IsOpen;
    public Il2CppSystem.Collections.Generic.List<StationRecipe> Recipes = new Il2CppSystem.Collections.Generic.List<StationRecipe>();
    public Il2CppSystem.Collections.Generic.List<StationRecipeEntry> recipeEntries = new Il2CppSystem.Collections.Generic.List<StationRecipeEntry>();
    public StationRecipeEntry selectedRecipe;
    public StationRecipeEntry RecipeEntryPrefab;
    public RectTransform RecipeContainer;
    public Button BeginButton;
    public TextMeshProUGUI InstructionLabel;
    public ItemSlotUI[] IngredientSlotUIs = new ItemSlotUI[0];
    public ItemSlotUI OutputSlotUI;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open(ChemistryStation station)
    {
        ChemistryStation = station;
        IsOpen = true;
        for (var i = 0; i < IngredientSlotUIs.Length && i < station.IngredientSlots.Length; i++)
        {
            IngredientSlotUIs[i].AssignSlot(station.IngredientSlots[i]);
        }
        foreach (var slot in station.IngredientSlots)
        {
            slot.onItemInstanceChanged += (System.Action)StationSlotsChanged;
            slot.onItemDataChanged += (System.Action)StationSlotsChanged;
        }
        OutputSlotUI?.AssignSlot(station.OutputSlot);
        gameObject?.SetActive(true);
        StationSlotsChanged();
    }

    public void Close(bool enablePlayerControl = true)
    {
        foreach (var slot in ChemistryStation?.IngredientSlots ?? new ItemSlot[0])
        {
            slot.onItemInstanceChanged -= (System.Action)StationSlotsChanged;
            slot.onItemDataChanged -= (System.Action)StationSlotsChanged;
        }
        IsOpen = false;
        ChemistryStation = null;
        selectedRecipe = null;
        gameObject?.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StationSlotsChanged()
    {
        var ingredients = ChemistryStation?.GetIngredients() ?? new Il2CppSystem.Collections.Generic.List<ItemInstance>();
        foreach (var entry in recipeEntries)
        {
            entry?.RefreshValidity(ingredients);
        }
        SortRecipes(ingredients);
        UpdateUI();
    }

    public void SortRecipes(Il2CppSystem.Collections.Generic.List<ItemInstance> ingredients)
    {
        var ordered = new System.Collections.Generic.List<StationRecipeEntry>();
        foreach (var entry in recipeEntries)
        {
            if (entry != null)
            {
                ordered.Add(entry);
            }
        }
        ordered.Sort((a, b) => b.IsValid.CompareTo(a.IsValid));
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].transform.SetSiblingIndex(i);
        }
    }

    public void SetSelectedRecipe(StationRecipeEntry entry)
    {
        selectedRecipe = entry;
        UpdateUI();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateUI()
    {
        var ready = ChemistryStation != null && ChemistryStation.CurrentCookOperation == null
            && selectedRecipe != null && selectedRecipe.IsValid;
        if (BeginButton != null)
        {
            BeginButton.interactable = ready;
        }
        if (InstructionLabel != null)
        {
            InstructionLabel.text = ChemistryStation?.CurrentCookOperation != null ? "Cooking in progress"
                : selectedRecipe == null ? "Select a recipe" : ready ? string.Empty : "Missing ingredients";
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginTask()
    {
        if (ChemistryStation == null || selectedRecipe?.Recipe == null || !selectedRecipe.IsValid)
        {
            return;
        }
        var task = new UseChemistryStationTask(ChemistryStation, selectedRecipe.Recipe);
        TaskManager.Instance?.StartTask(task);
        Close();
    }
}
