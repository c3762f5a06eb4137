/*
 * Builds a hidden set of native storage tiles under a chamber model and mirrors three input slots
 * onto it as shelf items. The constructor lays out two tile grids at fixed heights and wires them
 * into one StorageVisualizer. It also registers three private slots with that visualizer. Refresh
 * copies reduced quantities from the caller's inputs into those slots and redraws once per change,
 * storing only copies. Two small rule classes follow: one turns a hue into packed RGB, and one
 * decides when a syringe plunger release finishes.
 */
namespace BrateVo;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Storage;
using SharpGLTF.Animations;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using UnityEngine;
using UnityEngine.UI;
using MelonLoader;
using HarmonyLib;

/// <summary>Three verified native shelf tiles are reused as a chamber UPS without altering the game save format.</summary>
internal sealed class SporeChamberShelf : IDisposable
{
    readonly GameObject _root;
    readonly StorageVisualizer _visuals;
    /// <summary>
    /// Shelf-side slots, one per mirrored input, so the caller's slots keep their own instances.
    /// </summary>
    readonly ItemSlot[] _slots = [new(false), new(false), new(false)];
    /// <summary>
    /// Key of the last drawn state; it is null until the first Refresh, so the first call always
    /// draws.
    /// </summary>
    string? _contents;

    internal SporeChamberShelf(Transform model)
    {
        _root = new("Spore-O-Nator_ShelfInventory");
        // Kept inactive while grids and the visualizer are assembled, because Unity runs component
        // start-up only on activation, so start-up sees the finished setup.
        _root.SetActive(false); _root.transform.SetParent(model, false); _root.transform.localPosition = new(0, .075f, 0);
        // On any failure the partly built root is destroyed and the exception rethrown, so no
        // stray object stays under the model.
        try
        {
            var grids = new List<StorageGrid>();
            float size = StorageGrid.gridSize;
            // Tile counts divide by this size, so a zero, negative or non-finite size is rejected
            // before it can produce a meaningless count.
            if (!float.IsFinite(size) || size <= 0) throw new InvalidOperationException(ModText.T("Native storage tile size is unavailable."));
            // Whole tiles that fit a .42 by .27 area; for example, a size of .1 gives a length of
            // 4 and a depth of 2.
            int length = (int)Math.Floor(.42f / size), depth = (int)Math.Floor(.27f / size);
            if (length < 1 || depth < 1) throw new InvalidOperationException(ModText.T("Native storage tiles cannot fit the chamber shelf."));
            // One grid per shelf level, giving two levels of length by depth tiles.
            foreach (float height in new[] { 1.062f, .856f })
            {
                var grid = new GameObject("ShelfGrid"); grid.transform.SetParent(_root.transform, false);
                // Offsets the grid so its tiles are centred on x -.69 and z .195; with size .1 and
                // length 4, the first tile sits at -.84 and the last at -.54.
                grid.transform.localPosition = new(-.69f - (length - 1) * size / 2, height, .195f - (depth - 1) * size / 2);
                var storage = grid.AddComponent<StorageGrid>();
                storage.storageTiles = new();
                storage.coordinateStorageTilePairs = new();
                for (int x = 0; x < length; x++) for (int z = 0; z < depth; z++)
                {
                    var tileObject = new GameObject($"ShelfTile_{x}_{z}"); tileObject.transform.SetParent(grid.transform, false);
                    var tile = tileObject.AddComponent<StorageTile>(); tile.InitializeStorageTile(x, z, 0, storage);
                    tileObject.transform.localPosition = new(x * size, 0, z * size);
                    // The guard keeps each tile listed once, whether or not initialization already
                    // registered it.
                    if (!storage.storageTiles.Contains(tile)) storage.RegisterTile(tile);
                }
                grids.Add(storage);
            }
            var items = new GameObject("StoredItems"); items.transform.SetParent(_root.transform, false);
            _visuals = _root.AddComponent<StorageVisualizer>();
            _visuals.StorageGrids = new Il2CppReferenceArray<StorageGrid>(grids.ToArray());
            _visuals.ItemContainer = items.transform;
            _visuals.FullRefreshOnItemRemoved = true;
            _root.SetActive(true);
            foreach (var slot in _slots) _visuals.AddSlot(slot, false);
        }
        catch { UnityEngine.Object.Destroy(_root); throw; }
    }

    /// <summary>Reflects complete reservation lots visually without changing the native input-slot transaction.</summary>
    internal void Refresh(ItemSlot[] inputs, bool reservedOrOutput)
    {
        // The first two inputs are flagged differently from the rest when computing shelf counts,
        // and inputs needs at least as many entries as the three slots.
        var quantities = inputs.Select((slot, i) => SporeChamberRules.ShelfQuantity(slot.Quantity, i < 2, reservedOrOutput)).ToArray();
        // Each input contributes its quantity plus its serialized item data; an empty slot
        // contributes only its count.
        string key = string.Join("|", inputs.Select((slot, i) => $"{quantities[i]}:{slot.ItemInstance?.GetItemData().GetJson(false)}"));
        // An unchanged key skips the rebuild and redraw entirely.
        if (key == _contents) return;
        // Each slot change could otherwise trigger its own redraw, so refreshes are blocked and
        // then redrawn once; finally restores refreshes even if a copy throws.
        _visuals.BlockRefreshes = true;
        try
        {
            for (int i = 0; i < _slots.Length; i++)
            {
                if (quantities[i] == 0) _slots[i].ClearStoredInstance(false);
                else _slots[i].SetStoredItem(inputs[i].ItemInstance.GetCopy(quantities[i]), false);
            }
        }
        finally { _visuals.BlockRefreshes = false; }
        _visuals.RefreshVisuals();
        // Visual shelf containers must never raycast or consume station scrolling.
        foreach (var collider in _visuals.ItemContainer.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        // Stored only after a full redraw, so a pass that throws is tried again on the next call.
        _contents = key;
    }

    public void Dispose()
    {
        if (_root != null) UnityEngine.Object.Destroy(_root);
        // Drops the slot callbacks after the root is scheduled for destruction.
        foreach (var slot in _slots) { slot.onItemDataChanged = null; slot.onItemInstanceChanged = null; }
    }
}

/// <summary>Stable RGB derived from a hue in degrees.</summary>
public static class SporeColorRules
{
    public static int FromHue(int degrees)
    {
        // Normalizes any input, negative values included, into 0 to 359, so -30 becomes 330; each
        // 60-degree sector ramps one channel between 32 and 230.
        int hue = ((degrees % 360) + 360) % 360, dark = 32, bright = 230;
        int rising = dark + (bright - dark) * (hue % 60) / 60;
        int falling = bright - (bright - dark) * (hue % 60) / 60;
        // For example, hue 90 is sector 1 at 30 degrees in, so rising and falling are both 131,
        // and the colour (131, 230, 32) packs to 0x83E620.
        var (red, green, blue) = (hue / 60) switch { 0 => (bright, rising, dark), 1 => (falling, bright, dark), 2 => (dark, bright, rising),
            3 => (dark, falling, bright), 4 => (rising, dark, bright), _ => (bright, dark, falling) };
        return (red << 16) | (green << 8) | blue;
    }
}

public static class SporePlungerRules
{
    /// <summary>
    /// True only for a custom syringe in the active plunger stage, released at a finite position
    /// from .9 up to but not including 1.
    /// </summary>
    public static bool FinishOnRelease(bool customSyringe, bool activePlungerStage, float position)
        => customSyringe && activePlungerStage && float.IsFinite(position) && position >= .9f && position < 1f;
}
