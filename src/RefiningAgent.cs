/*
 * Turns a clone of the game's "acid" item into a separate "Cellurator" item, and gives it its own
 * label artwork, shop icon and empty-bottle trash prefab. Ensure builds and registers the
 * definition once, and does nothing until "acid" exists. Refresh then recolors the three cloned
 * models and renders the icon, once. EnsureTrash clones the station model's trash prefab and adds
 * it to the trash manager's list. Static caches hold the copied materials, meshes, texture and
 * trash, so work done on one call is reused on the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.Storage;
using S1API.Items;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;

namespace BrateVo;

static class RefiningAgent
{
    internal const string Id = "strainonator.refiningagent";
    internal const string TrashId = "strainonator.cellurator.empty";
    internal const float Price = 200f;
    static StorableItemDefinition? _definition;
    /// <summary>
    /// Label material copies, keyed by the instance ID of the original acid label material, so each
    /// original is copied once and shared by every model that uses it.
    /// </summary>
    static readonly Dictionary<int, Material> Materials = [];
    /// <summary>
    /// Meshes with remapped UVs, keyed by the instance ID of the source mesh.
    /// </summary>
    static readonly Dictionary<int, Mesh> Meshes = [];
    static Texture2D? _label;
    /// <summary>
    /// Stays false if CreateIcon throws, so the next Refresh runs the visual pass again. By then
    /// the label materials carry the new name and no longer match, so Recolor leaves them as they
    /// are.
    /// </summary>
    static bool _visualsReady;
    static TrashItem? _trash;

    internal static void Ensure()
    {
        // Once the definition exists, only the trash registration is rechecked, because the trash
        // manager may not exist yet on earlier calls.
        if (_definition != null)
        {
            EnsureTrash();
            return;
        }
        // Callers may call this repeatedly; it is a no-op until the acid item is registered.
        if (!Il2CppScheduleOne.Registry.ItemExists("acid"))
        {
            return;
        }
        var source = GeneticsItems.Get("acid").Cast<StorableItemDefinition>();
        // The copied definition still references acid's model components, so each one is cloned
        // below to keep recoloring from changing the acid item's own models.
        var cellurator = UnityEngine.Object.Instantiate(source);
        cellurator.ID = Id;
        cellurator.name = Id;
        cellurator.Name = "Cellurator";
        cellurator.Description = SonProductDescriptions.Fixed(Id);
        cellurator.BasePurchasePrice = (float)ModConfig.Settings.PurchasePrice(
            ModConfig.Settings.Son.CelluratorPrice);
        cellurator.RequiresLevelToPurchase = false;
        cellurator.UsableInFilters = true;
        cellurator.Equippable = Clone(source.Equippable);
        cellurator.StoredItem = Clone(source.StoredItem);
        cellurator.StationItem = Clone(source.StationItem);
        GeneticsItems.Register(cellurator);
        _definition = cellurator;
        EnsureTrash();
    }

    /// <summary>
    /// Returns null for a null source; otherwise parents the copy under GeneticsItems.Root without
    /// keeping world position and activates it.
    /// </summary>
    static T? Clone<T>(T? source) where T : UnityEngine.Component
    {
        if (source == null)
        {
            return null;
        }
        var copy = UnityEngine.Object.Instantiate(source, GeneticsItems.Root, false);
        copy.gameObject.SetActive(true);
        return copy;
    }

    internal static void Refresh()
    {
        Ensure();
        if (_definition == null)
        {
            return;
        }
        EnsureTrash();
        if (!_visualsReady)
        {
            Recolor(_definition.Equippable);
            Recolor(_definition.StoredItem);
            Recolor(_definition.StationItem);
            var icon = CreateIcon(_definition.StoredItem);
            UnityEngine.Object.DontDestroyOnLoad(icon);
            UnityEngine.Object.DontDestroyOnLoad(icon.texture);
            _definition.Icon = icon;
            _visualsReady = true;
            S1API.Shops.ShopManager.RefreshItemIcon(Id);
        }
    }

    /// <summary>
    /// Returns quietly until both the trash manager and the definition exist. The trash prefab is
    /// cloned only once, and it throws if the station model has no trash prefab.
    /// </summary>
    internal static void EnsureTrash()
    {
        var manager = NetworkSingleton<TrashManager>.Instance;
        if (manager == null || _definition == null)
        {
            return;
        }
        if (_trash == null)
        {
            var source = _definition.StationItem?.TrashPrefab
                ?? throw new InvalidOperationException(ModText.T("Cellurator empty bottle is unavailable."));
            _trash = UnityEngine.Object.Instantiate(source, GeneticsItems.Root, false);
            _trash.Id = TrashId;
            Recolor(_trash);
            _trash.gameObject.SetActive(true);
        }
        // The check by ID keeps repeated calls from appending the same prefab twice.
        if (!manager.TrashPrefabs.ToArray().Any(t => t.ID == TrashId))
        {
            manager.TrashPrefabs = manager.TrashPrefabs.ToArray().Append(_trash).ToArray();
        }
    }

    static void Recolor(Component? model)
    {
        if (model == null)
        {
            return;
        }
        // The true argument includes inactive children, so hidden parts of the model get the label
        // too.
        foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
        {
            // The array is edited as a copy and written back after the loop, because changes only
            // take effect when sharedMaterials is assigned.
            var materials = renderer.sharedMaterials.ToArray();
            for (var i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                if (material == null || !material.name.StartsWith("acid bottle label", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (!Materials.TryGetValue(material.GetInstanceID(), out var copy))
                {
                    copy = new Material(material) { name = "Strain-o-nator_Cellurator_Label" };
                    // Sets the label on whichever main-texture property the shader has, and resets
                    // tiling and offset so that only the remapped UVs place the label.
                    foreach (var property in new[] { "_BaseMap", "_MainTex" })
                    {
                        if (material.HasProperty(property))
                        {
                            copy.SetTexture(property, Label());
                            copy.SetTextureScale(property, Vector2.one);
                            copy.SetTextureOffset(property, Vector2.zero);
                        }
                    }
                    UnityEngine.Object.DontDestroyOnLoad(copy);
                    Materials.Add(material.GetInstanceID(), copy);
                }
                // Each swapped label material also gets a remapped mesh, so a label renderer
                // without a mesh filter or mesh is an error.
                var filter = renderer.GetComponent<MeshFilter>()
                    ?? throw new InvalidOperationException(ModText.T("Cellurator label has no mesh filter."));
                var source = filter.sharedMesh
                    ?? throw new InvalidOperationException(ModText.T("Cellurator label mesh is missing."));
                if (!Meshes.TryGetValue(source.GetInstanceID(), out var mesh))
                {
                    mesh = UnityEngine.Object.Instantiate(source);
                    mesh.name = "Strain-o-nator_Cellurator_LabelMesh";
                    // Each vertex UV is passed through CelluratorRules.LabelUv, so the new texture
                    // lands where the remapped coordinates put it.
                    mesh.uv = source.uv
                        .ToArray()
                        .Select(uv =>
                        {
                            var (x, y) = CelluratorRules.LabelUv(uv.x, uv.y);
                            return new Vector2(x, y);
                        })
                        .ToArray();
                    UnityEngine.Object.DontDestroyOnLoad(mesh);
                    Meshes.Add(source.GetInstanceID(), mesh);
                }
                filter.sharedMesh = mesh;
                materials[i] = copy;
            }
            renderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Loads the embedded PNG once and caches it for every later label material.
    /// </summary>
    static Texture2D Label()
    {
        if (_label != null)
        {
            return _label;
        }
        using var input = typeof(RefiningAgent).Assembly.GetManifestResourceStream("StrainONator.CelluratorLabel.png")
            ?? throw new InvalidDataException(ModText.T("Cellurator label resource is missing."));
        using var buffer = new MemoryStream();
        input.CopyTo(buffer);
        // The 2x2 size is only a starting point, since LoadImage resizes the texture to the
        // decoded image. If decoding fails, the texture is destroyed before the exception is
        // rethrown.
        var texture = new Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, true);
        try
        {
            if (!UnityEngine.ImageConversion.LoadImage(texture, buffer.ToArray()))
            {
                throw new InvalidDataException(ModText.T("Cellurator label could not be decoded."));
            }
            texture.name = "Strain-o-nator_Cellurator_Label";
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            texture.anisoLevel = 4;
            UnityEngine.Object.DontDestroyOnLoad(texture);
            return _label = texture;
        }
        catch
        {
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }

    /// <summary>
    /// Builds a temporary copy of the stored model's visible mesh renderers under
    /// GeneticsItems.Root, renders it to a 256-pixel sprite, and always destroys the copy
    /// afterwards.
    /// </summary>
    static Sprite CreateIcon(Component? stored)
    {
        if (stored == null)
        {
            throw new InvalidOperationException("Cellurator has no stored bottle model.");
        }
        var pivot = new GameObject("Cellurator_IconPreview");
        pivot.transform.SetParent(GeneticsItems.Root, false);
        try
        {
            foreach (var source in stored.GetComponentsInChildren<MeshRenderer>(true))
            {
                var mesh = source.GetComponent<MeshFilter>()?.sharedMesh;
                if (!source.enabled || mesh == null)
                {
                    continue;
                }
                var active = true;
                // Skips a renderer if it, or any ancestor below the stored root, is inactive; the
                // root's own active state is not checked.
                for (var ancestor = source.transform; ancestor != null && ancestor != stored.transform; ancestor = ancestor.parent)
                {
                    if (!ancestor.gameObject.activeSelf)
                    {
                        active = false;
                        break;
                    }
                }
                if (!active)
                {
                    continue;
                }
                var child = new GameObject(source.name);
                child.transform.SetParent(pivot.transform, false);
                // Position and rotation are expressed relative to the stored root, so the preview
                // matches the model's layout without its world placement. Scale uses lossyScale,
                // which is world scale.
                child.transform.localPosition = stored.transform.InverseTransformPoint(source.transform.position);
                child.transform.localRotation = Quaternion.Inverse(stored.transform.rotation) * source.transform.rotation;
                child.transform.localScale = source.transform.lossyScale;
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                child.AddComponent<MeshRenderer>().sharedMaterials = source.sharedMaterials;
            }
            // A null sprite throws. Refresh then leaves _visualsReady false and tries again next
            // time.
            return S1API.Rendering.IconFactory.GenerateIconSprite(pivot.transform, 256, false, true, 0.6f)
                ?? throw new InvalidOperationException("Cellurator icon could not be rendered; will retry.");
        }
        finally
        {
            UnityEngine.Object.Destroy(pivot);
        }
    }
}
