/*
 * Swaps generated products' item icons for real art: each tracked product falls back to a donor's
 * art until its own baked icon turns up. Track registers a product and its donor by ID, Apply
 * records the ItemUI it was given and sets a sprite on it, and Refresh retries pending entries
 * every five seconds and repaints the recorded views. Icon picks the sprite in this order: the
 * entry's cached sprite, the product's own baked icon, sprites cached by tracked entries along the
 * donor chain, and finally the native icon of the last ID in that chain. Usable filters every
 * candidate. Manager resets all caches whenever the icon manager singleton changes.
 */
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.UI.Items;
using UnityEngine;

namespace BrateVo;

// Met values have no catalog art. KeyedArrayCollection lookups fail for pure Il2Cpp products, and
// ProductIconManager.GetIcon(PackagingDefinition) dereferences a null packaging when the instance has no explicit packaging.
// Donate only valid baked art from the shipped catalog strain; ranges and the user's packaging stay live.
internal static class CustomProductIcons
{
    /// <summary>
    /// Last icon manager instance seen; Manager compares against it to detect a replacement.
    /// </summary>
    private static ProductIconManager _manager;
    /// <summary>
    /// Keyed by product ID. Clear keeps these entries and resets only their cached icons and retry
    /// state, so tracking survives a manager change.
    /// </summary>
    private static readonly Dictionary<string, Entry> Entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the ItemUI's native pointer, so applying to the same UI again overwrites its view.
    /// </summary>
    private static readonly Dictionary<nint, View> Views = new();
    /// <summary>
    /// Usable's verdicts keyed by sprite instance ID, so each texture's pixels are scanned at most
    /// once per manager.
    /// </summary>
    private static readonly Dictionary<int, bool> ValidSprites = new();

    private sealed class Entry
    {
        internal readonly ProductDefinition Product;
        internal readonly string Donor;
        internal readonly Dictionary<string, Sprite> Icons;
        /// <summary>
        /// True while some packaging still needs donor or missing art; Icon sets it and Refresh
        /// clears it before recomputing.
        /// </summary>
        internal bool Pending = true;
        internal float RetryAt;
        /// <summary>
        /// Last logged error message, so a repeating identical failure is warned about only once.
        /// </summary>
        internal string Failure;

        public Entry(ProductDefinition product, string donor)
        {
            Product = product;
            Donor = donor;
            Icons = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Snapshot of the product ID and packaging the UI showed when Apply ran; RefreshViews drops
    /// the view once the UI shows anything else.
    /// </summary>
    private sealed record View(ItemUI Ui, string Product, string Packaging);

    internal static void Clear()
    {
        _manager = null;
        Views.Clear();
        ValidSprites.Clear();
        foreach (var entry in Entries.Values)
        {
            entry.Icons.Clear();
            entry.Pending = true;
            // A RetryAt of 0 lets the next Refresh retry the entry immediately.
            entry.RetryAt = 0;
            entry.Failure = null;
        }
    }

    internal static void Track(ProductDefinition product, ProductDefinition donor)
    {
        if (product == null || donor == null || product.ID == donor.ID) return;
        // The same definition object with the same donor keeps its existing entry, cached icons
        // and retry timer.
        if (Entries.TryGetValue(product.ID, out var known) && known.Product.Pointer == product.Pointer && known.Donor == donor.ID) return;
        Entries[product.ID] = new Entry(product, donor.ID);
    }

    internal static void Apply(ItemUI ui)
    {
        if (ui == null || ui.IconImg == null || ui.itemInstance?.TryCast<ProductItemInstance>() is not { } item) return;
        var packaging = item.AppliedPackaging?.ID;
        // Matching by pointer as well as ID skips a different definition object that reuses a
        // tracked ID.
        if (packaging == null || !Entries.TryGetValue(item.Definition.ID, out var entry) || item.Definition.Pointer != entry.Product.Pointer) return;
        var manager = Manager();
        if (manager == null) return;
        // Recorded before the lookup, so a UI that gets no icon now can still be painted by a
        // later Refresh.
        Views[ui.Pointer] = new View(ui, entry.Product.ID, packaging);
        var icon = Icon(entry, packaging, manager);
        // When no icon is found, the UI keeps whatever sprite it already had.
        if (icon == null) return;
        entry.Icons[packaging] = icon;
        ui.IconImg.sprite = icon;
    }

    // Entries still showing a donor's art look for their own baked icon again, a few seconds apart.
    internal static void Refresh()
    {
        var manager = Manager();
        if (manager == null) return;
        foreach (var entry in Entries.Values)
        {
            // Uses unscaled time, so retries keep running while game time is paused or slowed.
            if (!entry.Pending || Time.unscaledTime < entry.RetryAt) continue;
            // Cleared first; Icon sets it again if any packaging still lacks the product's own
            // art. With two packagings, the entry stays pending if either one falls back.
            entry.Pending = false;
            entry.RetryAt = Time.unscaledTime + 5f;
            try
            {
                // Only packagings that Apply has already seen are recomputed. Removing each cached
                // sprite first makes Icon skip the stale cache and query the baked icon again.
                foreach (var packaging in entry.Icons.Keys.ToArray())
                {
                    entry.Icons.Remove(packaging);
                    if (Icon(entry, packaging, manager) is { } icon) entry.Icons[packaging] = icon;
                }
                RefreshViews(entry, manager);
                entry.Failure = null;
            }
            catch (Exception error)
            {
                if (entry.Failure != error.Message) BrateVoMod.Log.Warning("Custom product icon " + entry.Product.ID + ": " + error.Message);
                entry.Failure = error.Message;
                // A failed attempt stays pending and is retried five seconds later.
                entry.Pending = true;
            }
        }
    }

    private static ProductIconManager Manager()
    {
        var manager = Singleton<ProductIconManager>.Instance;
        if (manager == null) return null;
        if (_manager != manager)
        {
            Clear();
            _manager = manager;
        }
        return manager;
    }

    /// <summary>
    /// Rejects null sprites, textures of 2 pixels or fewer on either side, and readable textures
    /// whose every pixel equals the first. For example, an all-transparent 64×64 texture fails.
    /// Unreadable textures cannot be inspected, so they pass once the size check does.
    /// </summary>
    private static bool Usable(Sprite sprite)
    {
        if (sprite == null || sprite.texture == null || sprite.texture.width <= 2 || sprite.texture.height <= 2)
            return false;
        var id = sprite.GetInstanceID();
        if (ValidSprites.TryGetValue(id, out var cached)) return cached;
        var valid = true;
        if (sprite.texture.isReadable)
        {
            var pixels = sprite.texture.GetPixels32();
            valid = false;
            if (pixels.Length > 1)
            {
                var first = pixels[0];
                for (var i = 1; i < pixels.Length; i++)
                {
                    if (pixels[i].r != first.r || pixels[i].g != first.g || pixels[i].b != first.b || pixels[i].a != first.a)
                    {
                        valid = true;
                        break;
                    }
                }
            }
        }
        ValidSprites[id] = valid;
        return valid;
    }

    private static Sprite Icon(Entry entry, string packaging, ProductIconManager manager)
    {
        // A cached sprite is reused only while it still passes Usable.
        if (entry.Icons.TryGetValue(packaging, out var cached) && Usable(cached)) return cached;
        var baked = manager.GetIcon(entry.Product.ID, packaging, true);
        if (Usable(baked)) return baked;

        // Catalog donors must not be mched, and catalog icon lists do not overlap. Follow one native chain only if one
        // exists, covering a catalog child without adopting its parent. Unavailable donors keep Unity's missing icon.
        entry.Pending = true;
        var id = entry.Donor;
        // Starts at the entry's donor and follows donor IDs only while they are tracked entries;
        // the 32-hop cap bounds cycles. For A→B→C with only B tracked, B's cached sprite is tried,
        // then id becomes C, the loop ends, and C's native icon is fetched.
        for (var depth = 0; depth < 32 && Entries.TryGetValue(id, out var donor); depth++)
        {
            if (donor.Icons.TryGetValue(packaging, out cached) && Usable(cached)) return cached;
            // Returns null instead of walking a chain that leads back to the starting product.
            if (donor.Donor == id || donor.Donor == entry.Product.ID) return null;
            id = donor.Donor;
        }
        // Normally the first untracked ID in the chain; if the cap is hit, id is still a tracked
        // entry's donor.
        var native = manager.GetIcon(id, packaging, true);
        return Usable(native) ? native : null;
    }

    private static void RefreshViews(Entry entry, ProductIconManager manager)
    {
        // Iterates over a snapshot because stale views are removed inside the loop.
        foreach (var (pointer, view) in Views.ToArray())
        {
            if (view.Ui == null || view.Ui.IconImg == null || view.Ui.itemInstance?.TryCast<ProductItemInstance>() is not { } item
                || item.Definition.ID != view.Product || item.AppliedPackaging?.ID != view.Packaging)
            {
                Views.Remove(pointer);
                continue;
            }
            // Exact Il2Cpp objects are required: catalog ProductDefinition subclasses have id-derived GetHashCode,
            // so HashSet membership would alias every generated strain whose ID starts with that catalog strain.
            if (view.Product != entry.Product.ID || item.Definition.Pointer != entry.Product.Pointer) continue;
            // A null icon leaves the view's current sprite in place.
            if (Icon(entry, view.Packaging, manager) is { } icon) view.Ui.IconImg.sprite = icon;
        }
    }
}
