/*
 * Gives item definitions recolored copies of a donor's equipped, stored and station visuals, and
 * recolors live objects and icons to match. Apply fetches or builds a cached visual set per donor,
 * mixed flag and palette, attaches it to the definition and records each mixed definition's donor.
 * IconFor, TintInstance and TintChemistry use that donor map and each item's quality to pick
 * palette-specific icons and capsule materials, and act only once SonService.Ready is true.
 * RefreshIcons renders missing icons for cached sets later, once the game's icon generator exists,
 * and pushes them to definitions and inventory slots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.PlayerTasks;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Storage;
using Il2CppInterop.Runtime;
using S1API.Rendering;
using UnityEngine;

namespace BrateVo;

/// <summary>Client-only cosmetic clones. Shared mixed strains still use donor gameplay/item IDs.</summary>
internal static class PseudoVisuals
{
    /// <summary>
    /// Points the definition's equipped, stored and station prefabs at the shared clones for its
    /// donor and palette; the icon is copied only if one was already rendered, otherwise
    /// RefreshIcons assigns it later through Definitions.
    /// </summary>
    internal static void Apply(StorableItemDefinition definition, StorableItemDefinition donor, bool mixed, int quality = 2)
    {
        var set = GetSet(donor, mixed, quality);
        definition.Equippable = set.Equipped;
        definition.StoredItem = set.Stored;
        definition.StationItem = set.Station;
        if (set.Icon != null) definition.Icon = set.Icon;
        // Each definition is registered once, so RefreshIcons can update every definition sharing
        // this set.
        if (!set.Definitions.Contains(definition)) set.Definitions.Add(definition);
        if (mixed)
        {
            // Mixed definitions also get sets built eagerly for qualities 3 and 4, so those
            // palettes' clones exist and RefreshIcons can render their icons before any item of
            // that quality is looked up.
            MixedDonors[definition.ID] = donor;
            GetSet(donor, true, 3);
            GetSet(donor, true, 4);
        }
    }

    private static VisualSet GetSet(StorableItemDefinition donor, bool mixed, int quality)
    {
        // Non-mixed sets use -1 as the palette, so every quality of a plain donor shares one set;
        // qualities mapping to the same palette also share a set.
        var key = (donor.ID, mixed, mixed ? PseudoAppearanceRules.Palette(quality) : -1);
        if (!Sets.TryGetValue(key, out var set))
        {
            var (red, green, blue) = PseudoAppearanceRules.ColorFor(mixed, quality);
            // Shared by the three clones, so a capsule material used by the equipped, stored and
            // station prefabs is copied and tinted once per set.
            var copies = new Dictionary<int, Material>();
            var color = new Color(red, green, blue);
            set = new VisualSet
            {
                Donor = donor.ID, Quality = key.Item3,
                Equipped = Clone(donor.Equippable, color, copies), Stored = Clone(donor.StoredItem, color, copies), Station = Clone(donor.StationItem, color, copies)
            };
            Sets.Add(key, set);
        }
        return set;
    }

    /// <summary>
    /// Returns the set's icon for a mixed item's quality palette, building the set if needed; null
    /// when not ready, when the item has no quality, when its definition is not mixed, or when no
    /// icon has been rendered yet.
    /// </summary>
    internal static Sprite? IconFor(ItemInstance item)
    {
        QualityItemInstance qualityItem;
        if (SonService.Ready
            && (qualityItem = item?.TryCast<QualityItemInstance>()!) != null
            && MixedDonors.TryGetValue(item!.Definition.ID, out var donor))
        {
            return GetSet(donor, true, (int)qualityItem!.Quality).Icon;
        }
        return null;
    }

    internal static void ClearStations() => StationViews.Clear();

    internal static void TintChemistry(UseChemistryStationTask task)
    {
        // Station items are paired with removed ingredients by index, so nothing is tinted when
        // the two lists differ in length.
        if (!SonService.Ready || task.items == null || task.RemovedIngredients == null || task.items.Count != task.RemovedIngredients.Length) return;
        for (var index = 0; index < task.items.Count; index++)
        {
            var part = task.items[index];
            var item = task.RemovedIngredients[index]?.TryCast<QualityItemInstance>();
            if (part == null || item == null || !MixedDonors.ContainsKey(item.Definition.ID)) continue;
            var palette = PseudoAppearanceRules.Palette((int)item.Quality);
            // Retints only when the pointer is new or its recorded definition or palette changed,
            // so repeated calls skip the renderer walk.
            if (!StationViews.TryGetValue(part.Pointer, out var previous) || previous.Definition != item.Definition.ID || previous.Palette != palette)
            {
                TintInstance(part, item);
                // Ingredient module pieces get the same tint as the part itself.
                var pieces = part.GetModule<IngredientModule>()?.Pieces;
                if (pieces != null) foreach (var piece in pieces) if (piece != null) TintInstance(piece!, item);
                StationViews[part.Pointer] = (part, item.Definition.ID, palette);
            }
        }
        // Entries whose stored part now compares equal to null, as a destroyed Unity object does,
        // are pruned after the loop so the dictionary is not modified while being enumerated.
        var destroyedParts = StationViews.Where(pair => pair.Value.Part == null).Select(pair => pair.Key).ToArray();
        foreach (var pointer in destroyedParts) StationViews.Remove(pointer);
    }

    /// <summary>
    /// Swaps capsule materials on every renderer under root, inactive children included, for copies
    /// tinted for the item's palette; other materials are left as they are.
    /// </summary>
    internal static void TintInstance(Component root, ItemInstance item)
    {
        QualityItemInstance qualityItem;
        if (!SonService.Ready
            || (qualityItem = item?.TryCast<QualityItemInstance>()!) == null
            || !MixedDonors.ContainsKey(item!.Definition.ID)) return;
        int palette = PseudoAppearanceRules.Palette((int)qualityItem!.Quality);
        var (red, green, blue) = PseudoAppearanceRules.ColorFor(true, palette);
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials.ToArray();
            var changed = false;
            for (int index = 0; index < materials.Length; index++)
            {
                var source = materials[index];
                if (source == null || !PseudoAppearanceRules.IsCapsuleMaterial(source.name)) continue;
                // A slot already holding one of these copies is mapped back to its source, so a
                // palette change copies the original rather than a tinted copy and the cache key
                // stays stable.
                if (OriginalMaterials.TryGetValue(source.GetInstanceID(), out var original)) source = original;
                // Example: source material 500 at palettes 2 and 3 yields two cached copies, each
                // reused by every renderer showing that source.
                var instanceKey = (source.GetInstanceID(), palette);
                if (!InstanceMaterials.TryGetValue(instanceKey, out var copy))
                {
                    copy = new Material(source) { name = "Strain-o-nator_Capsules_" + palette };
                    if (copy.HasProperty("_BaseColor")) copy.SetColor("_BaseColor", new Color(red, green, blue));
                    if (copy.HasProperty("_Color")) copy.SetColor("_Color", new Color(red, green, blue));
                    // Copies survive scene loads, and OriginalMaterials records their source for
                    // the lookup above.
                    UnityEngine.Object.DontDestroyOnLoad(copy);
                    OriginalMaterials[copy.GetInstanceID()] = source;
                    InstanceMaterials[instanceKey] = copy;
                }
                if (materials[index] != copy) { materials[index] = copy; changed = true; }
            }
            // The array is written back only when a slot changed, so renderers already tinted for
            // this palette are not touched.
            if (changed) renderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Instantiates the prefab under GeneticsItems.Root without keeping its world pose, replaces
    /// capsule materials with tinted copies from the shared map, and activates the clone; a null
    /// original yields null.
    /// </summary>
    private static T? Clone<T>(T original, Color color, Dictionary<int, Material> copies) where T : Component
    {
        if (original == null) return null;
        var clone = UnityEngine.Object.Instantiate(original, GeneticsItems.Root, false);
        foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials.ToArray();
            for (int index = 0; index < materials.Length; index++)
            {
                var material = materials[index];
                if (material == null || !PseudoAppearanceRules.IsCapsuleMaterial(material.name)) continue;
                if (!copies.TryGetValue(material.GetInstanceID(), out var copy))
                {
                    copy = new Material(material) { name = "Strain-o-nator_Capsules" };
                    if (copy.HasProperty("_BaseColor")) copy.SetColor("_BaseColor", color);
                    if (copy.HasProperty("_Color")) copy.SetColor("_Color", color);
                    UnityEngine.Object.DontDestroyOnLoad(copy);
                    copies.Add(material.GetInstanceID(), copy);
                }
                materials[index] = copy;
            }
            renderer.sharedMaterials = materials;
        }
        clone.gameObject.SetActive(true);
        return clone;
    }

    internal static void RefreshIcons()
    {
        var generator = Singleton<IconGenerator>.Instance;
        // Icons are rendered only once the IconGenerator singleton and its camera position and
        // containers exist.
        if (generator == null || generator.CameraPosition == null || generator.ItemContainer == null || generator.MainContainer == null) return;
        foreach (var set in Sets.Values.Where(s => s.Icon == null && !s.IconAttempted && s.Stored != null))
        {
            // Marked before rendering, so each set is tried at most once even when rendering
            // throws.
            set.IconAttempted = true;
            GameObject? renderRoot = null;
            try
            {
                renderRoot = new GameObject("Strain-o-nator_PseudoIcon");
                renderRoot.transform.SetParent(GeneticsItems.Root, false);
                var source = set.Stored!.transform;
                // Builds a flat, mesh-only copy of the stored clone, skipping disabled renderers,
                // LOD meshes, renderers without a mesh and any under an inactive object below the
                // clone root.
                foreach (var renderer in set.Stored.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!renderer.enabled || renderer.name.Contains("_LOD", StringComparison.OrdinalIgnoreCase)) continue;
                    var filter = renderer.GetComponent<MeshFilter>();
                    if (filter?.sharedMesh == null) continue;
                    var active = true;
                    for (var transform = renderer.transform; transform != null && transform != source; transform = transform.parent)
                    {
                        if (!transform.gameObject.activeSelf) { active = false; break; }
                    }
                    if (!active) continue;
                    var part = new GameObject(renderer.name);
                    part.transform.SetParent(renderRoot.transform, false);
                    // Each part keeps its pose relative to the clone root; scale uses the
                    // renderer's world (lossy) scale.
                    part.transform.localPosition = source.InverseTransformPoint(renderer.transform.position);
                    part.transform.localRotation = Quaternion.Inverse(source.rotation) * renderer.transform.rotation;
                    part.transform.localScale = renderer.transform.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                }
                // Turns the root into the generator camera's view, adding a fixed -20 degree roll
                // and turning the model's up axis toward back.
                renderRoot.transform.localRotation = Quaternion.Inverse(generator.ItemContainer.rotation) * generator.CameraPosition.transform.rotation * Quaternion.Euler(0f, 0f, -20f) * Quaternion.FromToRotation(Vector3.up, Vector3.back);
                set.Icon = IconFactory.GenerateIconSprite(renderRoot.transform, 128, false, true, 0.8f);
                if (set.Icon == null) throw new InvalidOperationException("Native item icon generator returned no sprite.");
                // A sprite that fails ReadableIcon is destroyed along with its texture and the set
                // keeps no icon; the throw routes into the warning below.
                if (!ReadableIcon(set.Icon.texture))
                {
                    UnityEngine.Object.Destroy(set.Icon.texture);
                    UnityEngine.Object.Destroy(set.Icon);
                    set.Icon = null;
                    throw new InvalidOperationException("Generated icon was too thin; retained the native pseudo icon.");
                }
                UnityEngine.Object.DontDestroyOnLoad(set.Icon);
                UnityEngine.Object.DontDestroyOnLoad(set.Icon.texture);
                foreach (var definition in set.Definitions) definition.Icon = set.Icon;
                // Slots are refreshed when they hold a definition of this set, or a mixed item
                // whose donor and quality palette match this set.
                foreach (var slot in InventoryExchange.Slots())
                {
                    if (slot.ItemInstance == null) continue;
                    if (!set.Definitions.Any(d => d.ID == slot.ItemInstance.Definition.ID)
                        && !(MixedDonors.TryGetValue(slot.ItemInstance.Definition.ID, out var mixedDonor)
                            && mixedDonor.ID == set.Donor
                            && slot.ItemInstance.TryCast<QualityItemInstance>() is { } qualityItem
                            && PseudoAppearanceRules.Palette((int)qualityItem.Quality) == set.Quality)) continue;
                    slot.ItemDataChanged();
                }
            }
            catch (Exception exception) { BrateVoMod.Log.Warning("Pseudo model recolored, but icon could not be rendered: " + exception.Message); }
            finally { if (renderRoot != null) UnityEngine.Object.Destroy(renderRoot); }
        }
    }

    /// <summary>Retain only readable icons.</summary>
    private static bool ReadableIcon(Texture2D texture)
    {
        // Finds the bounding box of pixels with alpha above 32 and requires it to span at least a
        // quarter of the width and height. Example: at 128 px, opaque pixels from x 40 to 70 span
        // 30, under 32, so the icon is rejected; a fully transparent texture leaves maxX at -1 and
        // minX at 128 and also fails.
        int minX = texture.width, minY = texture.height, maxX = -1, maxY = -1;
        var pixels = texture.GetPixels32();
        for (int y = 0; y < texture.height; y++)
            for (int x = 0; x < texture.width; x++)
                if (pixels[y * texture.width + x].a > 32) { minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y); }
        return maxX - minX >= texture.width / 4 && maxY - minY >= texture.height / 4;
    }

    /// <summary>
    /// Quality holds the palette from the set's key, or -1 for non-mixed sets, and is compared with
    /// item palettes when refreshing slots.
    /// </summary>
    private sealed class VisualSet
    {
        internal string Donor = "";
        internal Equippable? Equipped;
        internal StoredItem? Stored;
        internal StationItem? Station;
        internal Sprite? Icon;
        internal bool IconAttempted;
        internal int Quality;
        internal readonly List<StorableItemDefinition> Definitions = new();
    }
    /// <summary>
    /// Keyed by donor ID, mixed flag and palette.
    /// </summary>
    private static readonly Dictionary<(string, bool, int), VisualSet> Sets = new();
    /// <summary>
    /// Maps each mixed definition ID to its donor; only definitions listed here are recolored at
    /// runtime.
    /// </summary>
    private static readonly Dictionary<string, StorableItemDefinition> MixedDonors = new(StringComparer.Ordinal);
    /// <summary>
    /// Tinted copies keyed by source material instance ID and palette.
    /// </summary>
    private static readonly Dictionary<(int, int), Material> InstanceMaterials = new();
    /// <summary>
    /// Maps each tinted copy's instance ID back to its source material.
    /// </summary>
    private static readonly Dictionary<int, Material> OriginalMaterials = new();
    /// <summary>
    /// Keyed by the station item's native pointer; the stored Part lets destroyed objects be
    /// detected and pruned.
    /// </summary>
    private static readonly Dictionary<nint, (StationItem Part, string Definition, int Palette)> StationViews = new();
}
