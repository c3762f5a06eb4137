/*
 * Handles the genetics actions: breeding a seed or Base Pseudo with an ingredient, running spore
 * cultures inside chamber buildables, checking whether a supplier may register a strain, and
 * refreshing the modded shops and icons. Each action first validates its slots, then stores the
 * resulting strain through StrainPersistence.Add, then calls InventoryExchange.Run to take the
 * costs and give the outputs. Cultures live in StrainPersistence.Data.Cultures, keyed by the
 * chamber's guid and mapping to a strain key. Culture changes hand Run two actions: one writes the
 * new chamber entry and the other puts back the previous one.
 */
namespace BrateVo;

using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using S1API.Shops;

static class GeneticsActions
{
    internal static void Mix(ItemSlot input, ItemSlot ingredient, string name)
    {
        SonService.RequireUnlocked();
        // An empty slot falls through to a failed lookup and takes the same error. Spore records
        // are rejected here because spores go through the chamber path instead.
        if (!GeneticsItems.Inputs.TryGetValue(input.ItemInstance?.Definition.ID ?? string.Empty, out var parent)
            || parent.Kind == StrainKind.Spores)
            throw new InvalidOperationException(ModText.T("Select a male seed or Base Pseudo."));
        // The output item comes from the persisted record's InputId, so the new strain exists
        // before the inventory swap takes one parent and one ingredient.
        var record = StrainPersistence.Add(StrainRules.Append(parent, IngredientId(ingredient), name));
        InventoryExchange.Run([ new(input, 1), new(ingredient, 1) ], [ GeneticsItems.Get(record.InputId).GetDefaultInstance() ]);
    }

    static string IngredientId(ItemSlot slot)
    {
        var definition = slot.ItemInstance?.Definition
            ?? throw new InvalidOperationException(ModText.T("Select an ingredient."));
        if (!GeneticsItems.IsIngredient(definition))
            throw new InvalidOperationException(ModText.T("Not a base-game mixing ingredient."));
        return definition.ID;
    }

    /// <summary>
    /// Single throws if the stored key matches no strain or several strains. A chamber with no
    /// entry yields null.
    /// </summary>
    internal static StrainRecord? Culture(BuildableItem chamber)
        => StrainPersistence.Data.Cultures.TryGetValue(GeneticsStations.GuidFor(chamber), out var key)
            ? StrainPersistence.Data.Strains.Single(s => s.Key == key) : null;

    internal static void StartCulture(BuildableItem chamber, ItemSlot slot, string name)
    {
        SonService.RequireUnlocked();
        var guid = GeneticsStations.GuidFor(chamber);
        if (Culture(chamber) != null) throw new InvalidOperationException(ModText.T("Chamber already contains a culture."));
        var id = slot.ItemInstance?.Definition.ID ?? string.Empty;
        StrainRecord record;
        // A modded spore strain item is reused as is. A plain base-game spore syringe starts a
        // fresh spore record under the cleaned name.
        if (GeneticsItems.TryInput(id, out var spore) && spore.Kind == StrainKind.Spores) record = spore;
        else if (GeneticsItems.Get(id).TryCast<SporeSyringeDefinition>() != null)
            record = new StrainRecord { Kind = StrainKind.Spores, BaseId = id, Name = StrainRules.CleanName(name) };
        else throw new InvalidOperationException(ModText.T("Select a filled spore syringe."));
        record = StrainPersistence.Add(record);
        // Only the syringe is consumed and nothing is given. The chamber entry is added by the
        // first action and removed by the second.
        InventoryExchange.Run([new(slot, 1)], Array.Empty<ItemInstance>(), 0,
            () => StrainPersistence.Data.Cultures.Add(guid, record.Key),
            () => StrainPersistence.Data.Cultures.Remove(guid));
    }

    internal static void AddToCulture(BuildableItem chamber, ItemSlot ingredient, string name)
    {
        SonService.RequireUnlocked();
        var guid = GeneticsStations.GuidFor(chamber);
        var current = Culture(chamber) ?? throw new InvalidOperationException(ModText.T("Chamber is empty."));
        var next = StrainPersistence.Add(StrainRules.Append(current, IngredientId(ingredient), name));
        // The second action reverts the chamber to the culture it held before the ingredient was
        // added.
        InventoryExchange.Run([new(ingredient, 1)], Array.Empty<ItemInstance>(), 0, () => StrainPersistence.Data.Cultures[guid] = next.Key,
            () => StrainPersistence.Data.Cultures[guid] = current.Key);
    }

    internal static void CollectCulture(BuildableItem chamber)
    {
        var guid = GeneticsStations.GuidFor(chamber);
        var current = Culture(chamber) ?? throw new InvalidOperationException(ModText.T("Chamber is empty."));
        // Nothing is consumed. The chamber's current strain item is given, and the chamber entry
        // is dropped, or restored by the second action.
        InventoryExchange.Run(Array.Empty<InventoryExchange.Cost>(), [ GeneticsItems.Get(current.InputId).GetDefaultInstance() ], 0,
            () => StrainPersistence.Data.Cultures.Remove(guid), () => StrainPersistence.Data.Cultures[guid] = current.Key);
    }

    internal static bool SellsBase(Supplier? supplier, string id)
        => supplier != null && (supplier.Shop?.Listings?.ToArray().Any(l => l.Item?.ID == id) == true
            || supplier.SupplierData?.DeliveryShopListings?.ToArray().Any(l => l.Item?.ID == id) == true);

    internal static bool CanRegister(Supplier? supplier, StrainRecord strain)
        => supplier != null && (strain.Kind != StrainKind.Spores || supplier.TryCast<Phil>() != null)
           && SupplierDropBox.Family(supplier) == strain.Kind
           && SupplierRegistrationRules.CanRegister(strain, supplier.RelationData.Unlocked,
               SellsBase(supplier, strain.BaseId), StrainPersistence.Data.Strains.Any(s => s.Key == strain.Key),
               StrainPersistence.Data.Registered.Contains(strain.Key));

    internal static void RefreshShops()
    {
        PseudoVisuals.RefreshIcons();
        // A failure in either of these two refreshes is logged as a warning and swallowed, so the
        // later refreshes still run.
        try { RefiningAgent.Refresh(); }
        catch (Exception e) { BrateVoMod.Log.Warning("Cellurator setup will retry: " + e.Message); }
        try { RefineryItems.Refresh(); }
        catch (Exception e) { BrateVoMod.Log.Warning("Refinery icon/shop setup will retry: " + e.Message); }
        GeneticsItems.RefreshDescriptions();
        SporeProcessing.RefreshAll();
        HeavenlyLiquidIcons.Refresh();
        MethRecipes.RefreshAvailability();
        MethRecipePanel.RefreshOpen();
        ProductCatalog.Refresh(null);
        CustomProductIcons.Refresh();
        CocaProcessing.Scan();
        RemoveLegacyListings();
    }

    /// <summary>
    /// Runs every step at once. The Steps form yields after each NPC and each shop so a caller can
    /// pause between them.
    /// </summary>
    internal static void RemoveLegacyListings() { foreach (var _ in RemoveLegacyListingsSteps()) { } }
    internal static IEnumerable<object> RemoveLegacyListingsSteps()
    {
        foreach (var raw in NPCManager.NPCRegistry.ToArray())
        {
            var supplier = raw?.TryCast<Supplier>();
            if (supplier != null)
            {
                SupplierMessages.Attach(supplier);
                var data = supplier.SupplierData;
                if (data?.DeliveryShopListings != null)
                {
                    var listings = data.DeliveryShopListings.ToArray();
                    // The array is rebuilt only when at least one "strainonator." listing exists,
                    // so untouched suppliers keep their original listings.
                    if (listings.Any(l => l?.Item?.ID?.StartsWith("strainonator.", StringComparison.Ordinal) == true))
                        data.DeliveryShopListings = listings.Where(l => l?.Item?.ID?.StartsWith("strainonator.", StringComparison.Ordinal) != true).ToArray();
                }
            }
            yield return null;
        }

        foreach (var shop in ShopManager.GetAllShops())
        {
            // Drops the "bratevo.breedingtent" item and every item whose ID starts with
            // "strainonator." from each shop.
            foreach (var id in shop.GetItemIds())
                if (id == "bratevo.breedingtent" || id.StartsWith("strainonator.", StringComparison.Ordinal))
                    shop.RemoveItem(id);
            yield return null;
        }
    }
}
