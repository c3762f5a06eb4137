/*
 * Gives registered hybrid and base seeds gold vial caps, and throttles repeated runtime attempts.
 * Apply clones each seed's item models under GeneticsItems.Root and swaps their cap materials for
 * gold copies, which are cached by source material. Seeds whose stored model got a gold cap are
 * queued by seed ID. A later RefreshIcons call renders their icons and updates shops.
 * RuntimeRetryGate spaces calls by a fixed interval, and backs off longer after a failure.
 */
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Storage;
using S1Registry = S1API.Registry.Registry;
using S1Items = S1API.Items;
using UnityEngine;

namespace BrateVo
{
    // Seed-specific runtime data. Shared item/icon helpers live in ReGeneItems.
    internal static class RegisteredSeedCaps
    {
        /// <summary>
        /// Gold copies keyed by the source material's instance ID, so every cap sharing one source
        /// material gets the same gold material.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Material> Materials = new();
        /// <summary>
        /// Seeds waiting for a new icon, keyed by seed ID; a seed stays here until RefreshIcons
        /// gets a non-null icon for it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, SeedDefinition> PendingIcons = new();

        /// <summary>
        /// Models are cloned before tinting so the shared prefabs keep their original caps. Only
        /// the stored item's tint count decides whether the icon is queued. The equippable itself
        /// is tinted in place; only its avatar equippable is cloned.
        /// </summary>
        internal static void Apply(SeedDefinition seed, StrainRecord record)
        {
            if (record.Kind is not StrainKind.Base and not StrainKind.Hybrid || record.Ingredients.Length == 0
                || seed.ID != record.SeedId) return;
            seed.StoredItem = UnityEngine.Object.Instantiate(seed.StoredItem, GeneticsItems.Root);
            int tints = Tint(seed.StoredItem.transform);
            if (seed.StationItem != null)
            {
                seed.StationItem = UnityEngine.Object.Instantiate(seed.StationItem, GeneticsItems.Root);
                Tint(seed.StationItem.transform);
            }
            if (seed.FunctionSeedPrefab != null)
            {
                seed.FunctionSeedPrefab = UnityEngine.Object.Instantiate(seed.FunctionSeedPrefab, GeneticsItems.Root);
                Tint(seed.FunctionSeedPrefab.transform);
            }
            if (seed.Equippable != null)
            {
                Tint(seed.Equippable.transform);
                var equippable = seed.Equippable.TryCast<Il2CppScheduleOne.Equipping.Equippable_Viewmodel>();
                if (equippable?.AvatarEquippable != null)
                {
                    equippable.AvatarEquippable = UnityEngine.Object.Instantiate(equippable.AvatarEquippable, GeneticsItems.Root);
                    Tint(equippable.AvatarEquippable.transform);
                }
            }
            if (tints > 0) PendingIcons[seed.ID] = seed;
        }

        /// <summary>
        /// Returns the number of material slots replaced across all inactive and active renderers
        /// named "Cap".
        /// </summary>
        private static int Tint(Transform model)
        {
            int count = 0;
            foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer.name != "Cap") continue;
                // The array is copied and assigned back as a whole, because changing elements of
                // the array Unity returns does not change the renderer.
                Material[] materials = renderer.sharedMaterials.ToArray();
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material? material = materials[i];
                    if (material == null || !material.name.StartsWith("vial_Cap mat", StringComparison.Ordinal)) continue;
                    materials[i] = Gold(material);
                    changed = true;
                    count++;
                }
                if (changed) renderer.sharedMaterials = materials;
            }
            return count;
        }

        private static Material Gold(Material source)
        {
            // For example, two caps whose slots hold the same source material get one gold
            // material, made on the first call.
            int key = source.GetInstanceID();
            if (Materials.TryGetValue(key, out Material? cached)) return cached;
            var material = new Material(source)
            {
                name = "SON Registered Seed Gold Cap",
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            // Each property is set only if the shader has it, so both _BaseColor and _Color
            // shaders are covered.
            var gold = new Color(1f, .766f, .336f, 1f);
            foreach (string name in new[] { "_BaseColor", "_Color" })
                if (material.HasProperty(name)) material.SetColor(name, gold);
            foreach (string name in new[] { "_BaseMap", "_MainTex", "_MetallicGlossMap", "_SpecGlossMap" })
                if (material.HasProperty(name)) material.SetTexture(name, null as Texture);
            foreach (string name in new[] { "_Metallic", "_WorkflowMode", "_SpecularHighlights", "_EnvironmentReflections", "_GlossyReflections" })
                if (material.HasProperty(name)) material.SetFloat(name, 1f);
            foreach (string name in new[] { "_Smoothness", "_Glossiness", "_GlossMapScale" })
                if (material.HasProperty(name)) material.SetFloat(name, .9f);
            foreach (string keyword in new[]
                     { "_METALLICSPECGLOSSMAP", "_SPECULAR_SETUP", "_SPECULARHIGHLIGHTS_OFF",
                       "_ENVIRONMENTREFLECTIONS_OFF", "_GLOSSYREFLECTIONS_OFF" })
            {
                // Turning these off lets the specular highlights and reflections set to 1 above
                // take effect.
                material.DisableKeyword(keyword);
            }
            Materials.Add(key, material);
            return material;
        }

        internal static void RefreshIcons()
        {
            // Loops over a snapshot because entries are removed inside the loop.
            foreach (var pending in PendingIcons.ToArray())
            {
                Sprite? icon = ReGeneItems.Icon(pending.Value.StoredItem.transform);
                // A null icon leaves the seed queued for the next call.
                if (icon == null) continue;
                pending.Value.Icon = icon;
                S1API.Shops.ShopManager.RefreshItemIcon(pending.Key);
                PendingIcons.Remove(pending.Key);
            }
        }
    }

    // Lets a caller through at most once per interval.
    internal sealed class RuntimeRetryGate
    {
        private readonly float _interval;
        private float _next;
        private string? _failure;
        internal RuntimeRetryGate(float interval = .25f)
        {
            if (!float.IsFinite(interval) || interval < 0) throw new ArgumentOutOfRangeException(nameof(interval));
            _interval = interval;
        }
        /// <summary>
        /// With the default interval, a call at 1.0 passes and sets the next time to 1.25, so a
        /// call at 1.1 is refused. A non-finite time is always refused.
        /// </summary>
        internal bool TryEnter(float now)
        {
            if (!float.IsFinite(now) || now < _next) return false;
            _next = now + _interval;
            return true;
        }
        internal bool Failed(float now, string failure)
        {
            // Back off for five seconds; report true only when the reason changes.
            _next = now + 5f;
            bool firstOrChanged = !string.Equals(_failure, failure, StringComparison.Ordinal);
            _failure = failure;
            return firstOrChanged;
        }
        /// <summary>
        /// Clearing the last reason makes the next failure report true even if its reason repeats.
        /// </summary>
        internal void Succeeded() => _failure = null;
        /// <summary>
        /// Lets the next TryEnter pass at any finite time of zero or above.
        /// </summary>
        internal void Reset() { _next = 0; _failure = null; }
    }
}
