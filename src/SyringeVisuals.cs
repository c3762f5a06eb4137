/*
 * Gives custom syringe items a donor syringe's models with the liquid tinted to a strain colour
 * and the native label swapped for a branded one, then renders a matching inventory icon. Apply
 * clones the donor's Equippable, StoredItem and StationItem once per donor instance and tint into
 * a cached template definition, then points the target at those shared clones. Clone caches each
 * rewritten material, so labels are built once per native label material and liquids once per
 * liquid material and tint. RefreshIcons later renders each template's model through the game's
 * icon generator, retrying every five seconds of unscaled time until it succeeds. Every cached
 * texture, material, template and sprite is marked DontDestroyOnLoad so it survives scene loads.
 */
using System.IO;
using UnityEngine;
using S1API.Rendering;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;

namespace BrateVo
{
    internal static class SyringeVisuals
    {
        /// <summary>
        /// Decoded label image, loaded on first use and shared by every branded label material.
        /// </summary>
        private static Texture2D? _label;
        /// <summary>
        /// Fallback liquid tint for strains that have no spore colour.
        /// </summary>
        internal static readonly Color Purple = new(0.320f, 0.025f, 0.680f, 1f);
        /// <summary>
        /// Keyed by the source liquid material's instance ID and the exact tint, so each pair
        /// produces one branded copy.
        /// </summary>
        private static readonly Dictionary<(int Donor, Color Tint), Material> Materials = new();
        /// <summary>
        /// Keyed only by the native label material's instance ID, because the branded label does
        /// not depend on tint.
        /// </summary>
        private static readonly Dictionary<int, Material> Labels = new();
        /// <summary>
        /// Every target that shares a donor and tint shares one template, with the same cloned
        /// components and icon.
        /// </summary>
        private static readonly Dictionary<(int Donor, Color Tint), VisualSet> Templates = new();
        internal static Color StrainColor(StrainRecord record)
        {
            if (!record.SporeColorRgb.HasValue)
            {
                return Purple;
            }
            // The value is packed as 0xRRGGBB, and each byte cast keeps the low eight bits; for
            // example 0x8040FF becomes (128, 64, 255) with full alpha.
            int rgb = record.SporeColorRgb.Value;
            return new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        }
        internal static Material? LiquidMaterial(string? id)
        {
            // With no id, the default "sporesyringe" definition is used; a definition that is not
            // storable or has no stored item yields null.
            StoredItem? item = GeneticsItems.Get(id ?? "sporesyringe")
                .TryCast<StorableItemDefinition>()?.StoredItem;
            // LOD0 renderers are sorted first, and OrderBy is stable, so the highest-detail liquid
            // wins; both the native liquid name and the branded copy's name match.
            return item == null ? null : item.GetComponentsInChildren<Renderer>(true)
                .ToArray().OrderBy(r => r.name.Contains("LOD0", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .SelectMany(r => r.sharedMaterials.ToArray())
                .FirstOrDefault(m => m != null && (m.name.StartsWith("syringe yellowish liquid", StringComparison.OrdinalIgnoreCase)
                    || m.name.StartsWith("Strain-o-nator_CustomSyringe", StringComparison.Ordinal)));
        }
        internal static Color LiquidColor(string? id)
        {
            Material? material = LiquidMaterial(id);
            // The colour is read from _BaseColor when the shader has it, otherwise _Color; with no
            // material, a fixed cream colour is returned.
            return material == null ? new Color(1f, 0.8713276f, 0.6761006f, 1f)
                : material.GetColor(material.HasProperty("_BaseColor") ? "_BaseColor" : "_Color");
        }
        internal static void Apply(StorableItemDefinition target, StorableItemDefinition donor, Color tint)
        {
            // Donors and non-custom definitions are left untouched, so a donor never has its own
            // components replaced.
            if (target == donor || !SyringeBrandingRules.IsCustomDefinition(target.ID))
            {
                return;
            }
            // The tuple key compares the tint by exact component values, so two nearly equal
            // colours create separate templates.
            var key = (donor.GetInstanceID(), tint);
            if (!Templates.TryGetValue(key, out VisualSet? visuals))
            {
                // The copied definition still references the donor's components until the three
                // assignments below replace them with tinted clones.
                StorableItemDefinition template = UnityEngine.Object.Instantiate(donor);
                // Records every clone so that a failure part-way through can destroy them and the
                // template, then rethrow, leaving nothing cached.
                List<Component> created = new();
                try
                {
                    template.Equippable = Clone(donor.Equippable, tint, created);
                    template.StoredItem = Clone(donor.StoredItem, tint, created);
                    template.StationItem = Clone(donor.StationItem, tint, created);
                    UnityEngine.Object.DontDestroyOnLoad(template);
                    visuals = new VisualSet(template);
                    Templates.Add(key, visuals);
                }
                catch
                {
                    foreach (Component component in created)
                    {
                        UnityEngine.Object.Destroy(component.gameObject);
                    }
                    UnityEngine.Object.Destroy(template);
                    throw;
                }
            }
            // The target takes the template's shared components, not its own copies.
            target.Equippable = visuals.Template.Equippable;
            target.StoredItem = visuals.Template.StoredItem;
            target.StationItem = visuals.Template.StationItem;
            SyringeBrandingRules.RebindDefinition(target.ID, target,
                visuals.Definitions,
                Templates.Values.Select(set => set.Definitions));
            // The icon is copied only if it has already been rendered; otherwise RefreshIcons
            // below makes an attempt.
            if (visuals.Icon != null)
            {
                target.Icon = visuals.Icon;
            }
            RefreshIcons();
        }
        /// <summary>
        /// Null in gives null out. The clone is parented under GeneticsItems.Root in local space
        /// and recorded in created before any material work, so the failure cleanup in Apply covers
        /// it.
        /// </summary>
        private static T? Clone<T>(T? source, Color tint, List<Component> created)
            where T : Component
        {
            if (source == null)
            {
                return null;
            }
            var clone = UnityEngine.Object.Instantiate(source, GeneticsItems.Root, false);
            created.Add(clone);
            foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                // The renderer hands back a material array that is edited here and then assigned
                // back after the loop; the swaps take effect only through that assignment.
                Material[] materials = renderer.sharedMaterials.ToArray();
                for (int i = 0; i < materials.Length; i++)
                {
                    Material? material = materials[i];
                    if (material == null)
                    {
                        continue;
                    }
                    // Labels are checked before liquids, so a material matching both rules is
                    // treated as a label.
                    if (SyringeBrandingRules.IsNativeLabel(material.name))
                    {
                        if (!Labels.TryGetValue(material.GetInstanceID(), out Material? label))
                        {
                            label = CreateBrandedLabel(material);
                            UnityEngine.Object.DontDestroyOnLoad(label);
                            Labels.Add(material.GetInstanceID(), label);
                        }
                        materials[i] = label;
                    }
                    else if (material.name.StartsWith("syringe yellowish liquid",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        var materialKey = (material.GetInstanceID(), tint);
                        if (!Materials.TryGetValue(materialKey, out Material? branded))
                        {
                            // Copies the shader and its properties, and renames the copy so that
                            // LiquidMaterial's second name check finds it later.
                            branded = new Material(material)
                            {
                                name = "Strain-o-nator_CustomSyringe"
                            };
                            // Each colour is set only if the shader defines that property, so
                            // URP-style and built-in-style shaders are both handled.
                            if (branded.HasProperty("_BaseColor"))
                            {
                                branded.SetColor("_BaseColor", tint);
                            }
                            if (branded.HasProperty("_Color"))
                            {
                                branded.SetColor("_Color", tint);
                            }
                            if (branded.HasProperty("_EmissionColor"))
                            {
                                branded.EnableKeyword("_EMISSION");
                                // Colour times float scales all four channels, so the Purple tint
                                // gives about (0.038, 0.003, 0.082) with alpha 0.12.
                                branded.SetColor("_EmissionColor", tint * 0.12f);
                            }
                            UnityEngine.Object.DontDestroyOnLoad(branded);
                            Materials.Add(materialKey, branded);
                        }
                        materials[i] = branded;
                    }
                }
                renderer.sharedMaterials = materials;
            }
            // Activates the clone whatever the source's active state was.
            clone.gameObject.SetActive(true);
            return clone;
        }
        /// <summary>
        /// Rejects any material that is not the native label. The copy gets the branded texture on
        /// whichever of _BaseMap and _MainTex exist, with only the vertical scale and offset
        /// changed.
        /// </summary>
        internal static Material CreateBrandedLabel(Material original)
        {
            if (!SyringeBrandingRules.IsNativeLabel(original.name))
            {
                throw new ArgumentException("Expected the native syringe label material.", nameof(original));
            }
            Texture2D texture = LabelTexture();
            var label = new Material(original) { name = SyringeBrandingRules.LabelMaterial };
            foreach (string property in new[] { "_BaseMap", "_MainTex" })
            {
                if (label.HasProperty(property))
                {
                    label.SetTexture(property, texture);
                    label.SetTextureScale(property, new Vector2(1f, SyringeBrandingRules.LabelScaleY));
                    label.SetTextureOffset(property, new Vector2(0f, SyringeBrandingRules.LabelOffsetY));
                }
            }
            return label;
        }
        private static Texture2D LabelTexture()
        {
            if (_label != null)
            {
                return _label;
            }
            var asm = typeof(SyringeVisuals).Assembly;
            byte[]? data;
            // The embedded resource is tried first; without it, the file is read from
            // Strain-o-nator/Textures beside the assembly, and File.ReadAllBytes throws if it is
            // absent.
            using (var source = asm.GetManifestResourceStream(SyringeBrandingRules.LabelResource))
            {
                if (source != null)
                {
                    using var copy = new MemoryStream();
                    source.CopyTo(copy);
                    data = copy.ToArray();
                }
                else
                    data = File.ReadAllBytes(Path.Combine(
                        Path.GetDirectoryName(asm.Location)!, "Strain-o-nator", "Textures", SyringeBrandingRules.LabelFile));
            }
            // The 2x2 size is only a starting point; LoadImage resizes the texture to the decoded
            // image and keeps the mipmap chain requested here.
            var label = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = "Strain-o-nator_SyringeLabel",
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // On a failed decode, nothing is cached in _label, so the next call tries again.
            if (!ImageConversion.LoadImage(label, data))
            {
                UnityEngine.Object.Destroy(label);
                throw new InvalidDataException("SON syringe label could not be decoded.");
            }
            UnityEngine.Object.DontDestroyOnLoad(label);
            return _label = label;
        }
        internal static void RefreshIcons()
        {
            var generator = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.DevUtilities.IconGenerator>.Instance;
            // Returns quietly until the game's icon generator and its containers exist; later
            // calls from Apply can retry.
            if (generator?.CameraPosition == null || generator.ItemContainer == null || generator.MainContainer == null)
            {
                return;
            }
            // Snapshot of sets that have registered definitions, no icon yet, and a retry time
            // that has passed.
            foreach (VisualSet visuals in Templates.Values.Where(s => s.Definitions.Count > 0
                && s.Icon == null && Time.unscaledTime >= s.RetryAfter).ToArray())
            {
                GameObject? preview = null;
                try
                {
                    // The stored model is preferred to the station model; when a set has neither,
                    // it is skipped, and the finally block still pushes its retry time back.
                    Transform? native = visuals.Template.StoredItem?.transform
                        ?? visuals.Template.StationItem?.transform;
                    if (native == null)
                    {
                        continue;
                    }
                    preview = new GameObject("Strain-o-nator_SyringeIcon");
                    preview.transform.SetParent(GeneticsItems.Root, false);
                    Copy(native, preview.transform);
                    // The branded label mesh is needed to orient the model, so its absence throws
                    // and the whole set waits for a retry.
                    var label = preview.GetComponentsInChildren<MeshRenderer>(true).ToArray().FirstOrDefault(r =>
                        r.sharedMaterials.ToArray().Any(m => m != null
                            && m.name == "Strain-o-nator_SyringeLabel"))
                        ?? throw new InvalidOperationException("Native syringe icon has no branded label mesh.");
                    // Label axes are expressed in the preview's own space: its local down is the
                    // syringe's spin axis, and its forward gives the label plane.
                    Vector3 spin = preview.transform.InverseTransformDirection(label.transform.TransformDirection(Vector3.down));
                    Vector3 plane = preview.transform.InverseTransformDirection(label.transform.TransformDirection(Vector3.forward));
                    Quaternion nativeRotation = Quaternion.Inverse(generator.ItemContainer.rotation)
                        * generator.CameraPosition.transform.rotation;
                    // Applied right to left: the inverse LookRotation turns -spin onto local
                    // forward and plane toward local up, then a -35 degree roll about z, then the
                    // camera's rotation relative to the item container.
                    preview.transform.localRotation = nativeRotation * Quaternion.Euler(0f, 0f, -35f)
                        * Quaternion.Inverse(Quaternion.LookRotation(-spin, plane));
                    // A null sprite throws, so the set stays iconless and is retried after five
                    // seconds.
                    visuals.Icon = IconFactory.GenerateIconSprite(preview.transform, 256, false, true, 0.8f)
                        ?? throw new InvalidOperationException("Native icon renderer is not ready.");
                    visuals.Icon.name = "Strain-o-nator_BrandedSyringe.icon";
                    UnityEngine.Object.DontDestroyOnLoad(visuals.Icon);
                    UnityEngine.Object.DontDestroyOnLoad(visuals.Icon.texture);
                    foreach (StorableItemDefinition definition in visuals.Definitions.Values)
                    {
                        definition.Icon = visuals.Icon;
                    }
                    // Slots holding any of this set's definition IDs are told their data changed,
                    // so already displayed items pick up the new icon.
                    foreach (ItemSlot slot in InventoryExchange.Slots())
                    {
                        if (slot.ItemInstance != null && visuals.Definitions.ContainsKey(
                            slot.ItemInstance.Definition.ID))
                        {
                            slot.ItemDataChanged();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the first failure for each set is logged; later retries fail silently.
                    if (!visuals.Warned)
                    {
                        BrateVoMod.Log.Warning("SON syringe icon will retry: " + ex.Message);
                    }
                    visuals.Warned = true;
                }
                finally
                {
                    // Runs on success as well, which is harmless because a set with an icon is no
                    // longer selected; the preview is always destroyed.
                    visuals.RetryAfter = Time.unscaledTime + 5f;
                    if (preview != null)
                    {
                        UnityEngine.Object.Destroy(preview);
                    }
                }
            }
            // Rebuilds the hierarchy with only mesh filters and renderers, and only for enabled
            // renderers whose object name passes IsIconMesh. Children that are inactive themselves
            // are skipped along with their subtrees, and no other components are copied.
            static void Copy(Transform from, Transform to)
            {
                to.localPosition = from.localPosition;
                to.localRotation = from.localRotation;
                to.localScale = from.localScale;
                var source = from.GetComponent<MeshRenderer>();
                var meshFilter = from.GetComponent<MeshFilter>();
                if (source != null && source.enabled && meshFilter?.sharedMesh != null
                    && SyringeBrandingRules.IsIconMesh(from.name))
                {
                    to.gameObject.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
                    to.gameObject.AddComponent<MeshRenderer>().sharedMaterials = source.sharedMaterials;
                }
                for (int i = 0; i < from.childCount; i++)
                {
                    var child = from.GetChild(i);
                    if (!child.gameObject.activeSelf)
                    {
                        continue;
                    }
                    var node = new GameObject(child.name);
                    node.transform.SetParent(to, false);
                    Copy(child, node.transform);
                }
            }
        }
        /// <summary>
        /// Per donor and tint: the shared template, the custom definitions keyed by ID, and the
        /// icon state that RefreshIcons uses.
        /// </summary>
        private sealed class VisualSet
        {
            internal readonly StorableItemDefinition Template;
            internal readonly Dictionary<string, StorableItemDefinition> Definitions = new();
            internal Sprite? Icon;
            /// <summary>
            /// Unscaled time before which RefreshIcons will not attempt this set again.
            /// </summary>
            internal float RetryAfter;
            internal bool Warned;
            internal VisualSet(StorableItemDefinition template) => Template = template;
        }
    }
}
