/*
 * Holds one ingredient slot per spore chamber and mirrors its contents into that chamber's save
 * data. The constructor restores any saved item before it registers the slot and hooks the change
 * callbacks. A static map keyed by the slot's native pointer lets the Harmony prefix recognise
 * these slots and allow only mixing ingredients into them. Dispose undoes the registration.
 */
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrateVo;

internal sealed class SporeChamberIngredientSlot : System.IDisposable
{
    /// <summary>
    /// Keyed by native pointer so Find can match the ItemSlot the game passes to the prefix.
    /// </summary>
    private static readonly Dictionary<nint, SporeChamberIngredientSlot> Slots = new();
    internal readonly SporeChamberRuntime Runtime;
    /// <summary>
    /// True only while the saved item is being stored; Changed returns early meanwhile.
    /// </summary>
    private bool _restoring;
    internal readonly ItemSlot Slot = new(false);
    internal SporeChamberIngredientSlot(SporeChamberRuntime runtime)
    {
        Runtime = runtime;
        var save = runtime.Save;
        if (save.IngredientJson != null)
        {
            var restored = LoadManager.Instance.GetItemLoader(save.IngredientType)?.LoadItem(save.IngredientJson);
            // A saved ingredient that cannot be rebuilt makes construction fail instead of being
            // dropped.
            if (restored == null) throw new InvalidDataException(ModText.T("Could not restore the chamber's mixing ingredient."));
            if (!GeneticsItems.IsIngredient(restored.Definition)) throw new InvalidDataException(ModText.T("Saved chamber ingredient is not a mixing ingredient."));
            _restoring = true;
            try { Slot.SetStoredItem(restored, true); }
            finally { _restoring = false; }
        }
        // Add throws if another owner already holds this pointer.
        Slots.Add(Slot.Pointer, this);
        Slot.onItemDataChanged = (Il2CppSystem.Action)new System.Action(Changed);
        Slot.onItemInstanceChanged = (Il2CppSystem.Action)new System.Action(Changed);
    }
    internal static bool Find(ItemSlot slot, out SporeChamberIngredientSlot owner)
        => Slots.TryGetValue(slot.Pointer, out owner);
    internal void Changed()
    {
        if (_restoring) return;
        // An empty slot sets both save fields to null, which the constructor then reads as no
        // saved ingredient.
        var data = Slot.Quantity > 0 ? Slot.ItemInstance?.GetItemData() : null;
        Runtime.Save.IngredientJson = data?.GetJson(false);
        Runtime.Save.IngredientType = data?.DataType;
        SporeChamberPanel.ContentsChanged(Runtime);
    }
    public void Dispose()
    {
        SporeChamberPanel.Detach(this);
        Slots.Remove(Slot.Pointer);
        // Clearing the callbacks stops this owner from writing to the save once it is disposed.
        Slot.onItemDataChanged = null; Slot.onItemInstanceChanged = null;
    }
}

[HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.DoesItemMatchHardFilters))]
internal static class SporeChamberIngredientFilterPatch
{
    [HarmonyPrefix]
    private static bool Prefix(ItemSlot __instance, ItemInstance item, ref bool __result)
    {
        // Unregistered slots fall through to the game's own filter.
        if (!SporeChamberIngredientSlot.Find(__instance, out _)) return true;
        // Returning false skips the original check, so this result alone decides what the slot
        // accepts.
        __result = GeneticsItems.IsIngredient(item?.Definition);
        return false;
    }
}
