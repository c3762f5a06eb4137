/*
 * Builds and registers a storable Empty Beaker item from clones of the liquidmeth definition's
 * stored and equipped objects, with their liquid visuals stripped and fresh components carrying
 * over a few fields. Refresh calls Ensure first and then does the work that needs rendering: the
 * beaker icon and the views that show it, a stored model for strainonator.filter built around a
 * RefineryModel, and a rendered icon for that item. Static flags let each step succeed once per
 * process, and a step that throws leaves its flag unset so the next Refresh tries it again.
 */
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI.Items;
using UnityEngine;
using S1API.Shops;

namespace BrateVo;

/// <summary>Refinery items: the Empty Beaker (a clone of Liquid Meth without its liquid visuals), the refinery
/// station's stored model and the station's rendered icon.</summary>
internal static class RefineryItems
{
    internal const string EmptyBeaker = "strainonator.emptybeaker";
    private static StorableItemDefinition? _empty;
    private static bool _emptyViewsReady, _stationIconReady, _storedReady;

    internal static void Ensure()
    {
        // _empty is set only at the end, so a build that throws partway is attempted again on the
        // next call.
        if (_empty != null) return;
        var donor = GeneticsItems.Get("liquidmeth").Cast<StorableItemDefinition>();
        var empty = ScriptableObject.CreateInstance<StorableItemDefinition>();
        empty.ID = EmptyBeaker;
        empty.name = EmptyBeaker;
        empty.Name = "Empty Beaker";
        empty.Description = SonProductDescriptions.Fixed(EmptyBeaker, "");
        empty.Category = donor.Category;
        empty.legalStatus = donor.legalStatus;
        empty.StackLimit = 20;
        empty.BasePurchasePrice = (float)ModConfig.Settings.PurchasePrice(ModConfig.Settings.Son.EmptyBeakerPrice);
        empty.ResellMultiplier = .5f;
        // The icon is left empty here; Refresh renders it later from the stored model.
        empty.Icon = null;
        empty.UsableInFilters = true;
        // The cloned StoredItem is swapped for a new component on the same object, and only
        // buildPoint and the footprint pairs carry over.
        var donorStored = Clone(donor.StoredItem)!;
        var buildPoint = donorStored.buildPoint;
        var footprint = donorStored._coordinateFootprintTilePairs;
        var storedObject = donorStored.gameObject;
        // DestroyImmediate removes the old component at once rather than at frame end, before the
        // replacement is added.
        UnityEngine.Object.DestroyImmediate(donorStored);
        empty.StoredItem = storedObject.AddComponent<StoredItem>();
        empty.StoredItem.buildPoint = buildPoint;
        empty.StoredItem._coordinateFootprintTilePairs = footprint;
        // Same swap for the equippable: only position, rotation, scale and the two interaction
        // flags are kept.
        var donorEquip = Clone(donor.Equippable)!.Cast<Equippable_Viewmodel>();
        var pos = donorEquip.localPosition;
        var ang = donorEquip.localEulerAngles;
        var sca = donorEquip.localScale;
        var interact = donorEquip.CanInteractWhenEquipped;
        var pickup = donorEquip.CanPickUpWhenEquipped;
        var equipObject = donorEquip.gameObject;
        UnityEngine.Object.DestroyImmediate(donorEquip);
        var equip = equipObject.AddComponent<Equippable_Viewmodel>();
        equip.localPosition = pos;
        equip.localEulerAngles = ang;
        equip.localScale = sca;
        equip.CanInteractWhenEquipped = interact;
        equip.CanPickUpWhenEquipped = pickup;
        empty.Equippable = equip;
        GeneticsItems.Register(empty);
        _empty = empty;
    }

    private static T? Clone<T>(T? source) where T : Component
    {
        // A null source gives null, which the callers' null-forgiving operators do not guard
        // against.
        if (source == null) return null;
        var clone = UnityEngine.Object.Instantiate(source, GeneticsItems.Root, false);
        clone.name = "Strain-o-nator_EmptyBeaker";
        // Liquid meshes and containers are deactivated rather than destroyed, while the visuals
        // component itself is removed.
        foreach (var liquid in clone.GetComponentsInChildren<LiquidMethVisuals>(true))
        {
            if (liquid.StaticLiquidMesh != null) liquid.StaticLiquidMesh.gameObject.SetActive(false);
            if (liquid.LiquidContainer != null) liquid.LiquidContainer.gameObject.SetActive(false);
            UnityEngine.Object.DestroyImmediate(liquid);
        }
        foreach (var container in clone.GetComponentsInChildren<LiquidContainer>(true))
            container.gameObject.SetActive(false);
        // The clone root is activated whatever state the donor's object was in.
        clone.gameObject.SetActive(true);
        return clone;
    }

    internal static void Refresh()
    {
        Ensure();
        if (_empty == null) return;
        if (_empty.Icon == null && _empty.StoredItem != null)
            _empty.Icon = ReGeneItems.Icon(_empty.StoredItem.transform);
        if (_empty.Icon != null && !_emptyViewsReady)
        {
            // Inactive item views are included, and the Pointer check matches only items whose
            // definition is this same native object.
            foreach (var itemUi in UnityEngine.Object.FindObjectsOfType<ItemUI>(true))
            {
                var definition = itemUi.itemInstance?.Definition;
                if (definition != null && definition.ID == EmptyBeaker
                    && definition.Pointer == _empty.Pointer) itemUi.UpdateUI();
            }
            ShopManager.RefreshItemIcon(EmptyBeaker);
            _emptyViewsReady = true;
        }
        if (!_storedReady)
        {
            var donor = GeneticsItems.Get("strainonator.filter").Cast<StorableItemDefinition>();
            if (donor.StoredItem != null)
            {
                var clone = UnityEngine.Object.Instantiate(donor.StoredItem, GeneticsItems.Root, false);
                try
                {
                    // The filter's own renderers are hidden so that only the refinery model shows
                    // in the stored item.
                    foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                    new RefineryModel(clone.transform).Root.transform.localPosition = Vector3.zero;
                    clone.gameObject.SetActive(true);
                    // The filter definition now points at the clone, which holds the refinery
                    // model.
                    donor.StoredItem = clone;
                    _storedReady = true;
                }
                catch
                {
                    // The half-built clone is destroyed and the error rethrown, leaving
                    // _storedReady false for a retry.
                    UnityEngine.Object.Destroy(clone.gameObject);
                    throw;
                }
            }
        }
        if (!_stationIconReady)
        {
            var preview = new RefineryModel(GeneticsItems.Root);
            try
            {
                preview.SetState(true, false, false, 0, 0, duration: RefineryRules.Duration);
                var icon = StationIcon.Generate(preview.Root.transform);
                if (icon == null) throw new InvalidOperationException(ModText.T("Refinery icon could not be rendered."));
                // Both the sprite and its texture are kept across scene loads, since the
                // definition goes on referencing them.
                UnityEngine.Object.DontDestroyOnLoad(icon);
                UnityEngine.Object.DontDestroyOnLoad(icon.texture);
                GeneticsItems.Get("strainonator.filter").Icon = icon;
                ShopManager.RefreshItemIcon("strainonator.filter");
                _stationIconReady = true;
            }
            finally { UnityEngine.Object.Destroy(preview.Root); }
        }
    }
}
