/*
 * Builds and tracks the custom item definitions behind every strain: it clones the game's own
 * seeds, products, spawn, syringes, coca leaf, cocaine base and pseudo, renames them, and adds
 * them to the item Registry. Every definition added here is kept in Owned, which ResetDynamic uses
 * to re-add lost entries, Ensure uses to roll back a failed build, and Rename and
 * RefreshDescriptions use to update text. Inputs, Seeds and Parents map item IDs back to their
 * StrainRecord so other code can look a strain up from an item. Ensure needs the base definitions
 * already in the Registry, because Get throws for any ID that is not there yet.
 */
using BrateVo;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Il2CppScheduleOne; using Il2CppScheduleOne.DevUtilities; using Il2CppScheduleOne.Equipping; using Il2CppScheduleOne.Growing; using Il2CppScheduleOne.ItemFramework; using Il2CppScheduleOne.Product; using Il2CppScheduleOne.StationFramework;
namespace BrateVo;
internal static class GeneticsItems
{
    internal const string EmptySyringe = "strainonator.emptysyringe";
    private static GameObject _root;
    /// <summary>
    /// The holder is created inactive, so any prefab cloned under it stays out of the scene even
    /// after SetActive(true) on the clone itself, and DontDestroyOnLoad keeps it across scene
    /// loads. Unity's overloaded null check also recreates it if it was destroyed.
    /// </summary>
    internal static Transform Root { get { if (_root == null) { _root = new GameObject("Strain-o-nator_Prefabs"); _root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_root); } return _root.transform; } }
    /// <summary>
    /// Throws instead of returning null, so a missing base definition stops Ensure, whose catch
    /// then undoes the partial build.
    /// </summary>
    internal static ItemDefinition Get(string id) => Registry.ItemExists(id) ? Registry.GetItem(id) : throw new InvalidOperationException(ModText.T("Required item unavailable: ") + StationNames.ForItem(id, ModText.T("item definition is still loading")));
    /// <summary>
    /// Checks Inputs first, then Seeds; parent seed IDs in Parents are not matched here.
    /// </summary>
    internal static bool TryInput(string id, out StrainRecord strain) => Inputs.TryGetValue(id, out strain) || Seeds.TryGetValue(id, out strain);
    internal static IEnumerable<ItemDefinition> All() => Singleton<Registry>.Instance.GetAllItems().ToArray();
    /// <summary>
    /// Re-adds to the Registry any owned definition it no longer holds; definitions still
    /// registered are only passed to Preserve.
    /// </summary>
    internal static void ResetDynamic()
    {
        foreach (var item in Owned.Values) { NativeItemLifetime.Preserve(item); if (!Registry.ItemExists(item.ID)) Singleton<Registry>.Instance.AddToRegistry(item); NativeItemLifetime.Preserve(item); }
    }
    internal static void Register(ItemDefinition definition)
    {
        // A duplicate ID throws before anything changes; Owned.Add would also throw if the ID were
        // owned but missing from the Registry.
        if (Registry.ItemExists(definition.ID)) throw new InvalidOperationException(ModText.T("An item definition is already registered."));
        Owned.Add(definition.ID, definition);
        Singleton<Registry>.Instance.AddToRegistry(definition);
        NativeItemLifetime.Preserve(definition);
    }
    internal static void RetainStation(string id, S1API.Items.ItemDefinition definition)
    {
        // Takes a station definition from S1API and keeps the instance the Registry ends up
        // holding, then renames it, reprices it and rewrites its description.
        if (definition.ID != id) throw new InvalidOperationException(ModText.T("Station definition changed identity: ") + StationNames.ForItem(id, ModText.T("custom station")));
        // previous stays null when the station was not owned before, so the identity check below
        // only applies to stations seen earlier.
        if (Owned.TryGetValue(id, out var previous) && !Registry.ItemExists(id)) Singleton<Registry>.Instance.AddToRegistry(previous);
        if (!S1API.Items.ItemManager.EnsureItemRegistered(definition)) throw new InvalidOperationException(ModText.T("Could not register station: ") + StationNames.ForItem(id, ModText.T("custom station")));
        var retained = Get(id);
        retained.Name = StationNames.ForItem(id, retained.Name);
        // Only the listed station IDs get a configured price; any other ID yields null and keeps
        // its current price.
        decimal? price = id switch { "strainonator.filter" => ModConfig.Settings.ChemicalRefineryPrice, "strainonator.sporechamber" => ModConfig.Settings.Son.BlendOSporePrice, "strainonator.regeneonator" => ModConfig.Settings.Son.ReGeneONatorPrice, "strainonator.cokeonator" => ModConfig.Settings.Son.ReGeneONatorPrice, "strainonator.methmixer" => ModConfig.Settings.Son.MethMixerPrice, _ => null };
        // The price is applied only when the registered definition is storable; it is first passed
        // through ModConfig.Settings.PurchasePrice.
        if (price is { } value && retained.TryCast<StorableItemDefinition>() is { } storable) storable.BasePurchasePrice = (float)ModConfig.Settings.PurchasePrice(value);
        retained.Description = SonProductDescriptions.Fixed(id, retained.Description);
        if (previous != null && previous != retained) throw new InvalidOperationException(ModText.T("Station definition was replaced unexpectedly: ") + StationNames.ForItem(id, ModText.T("custom station")));
        // Owned now points at the registered instance, so ResetDynamic and Rename act on the same
        // object the Registry holds.
        NativeItemLifetime.Preserve(retained); Owned[id] = retained; S1API.Items.ItemManager.PreserveRuntimeItem(definition);
    }
    /// <summary>
    /// Checks the record, then creates that strain's items once; calling it again for a known input
    /// only renames and, for spores, refreshes the syringes.
    /// </summary>
    internal static void Ensure(StrainRecord record)
    {
        StrainRules.Validate(record);
        // Spores are rebuilt here because both syringes carry the strain name and description; the
        // existing spawn is reused, taken from the prototype syringe.
        if (Inputs.ContainsKey(record.InputId)) { Rename(record); if (record.Kind == StrainKind.Spores) { var donor = Get(record.BaseId).Cast<SporeSyringeDefinition>(); EnsureSporeSyringes(record, donor, Get(record.InputId).Cast<SporeSyringeDefinition>().SpawnDefinition); Get(record.Key + ".spawn").Name = record.Name + " Spawn"; Get(record.ProductId).Name = record.Name; Inputs[record.InputId] = record; } return; }
        // Snapshot of the IDs owned before this build; the catch removes only IDs added after it.
        var priorIds = Owned.Keys.ToHashSet(StringComparer.Ordinal);
        // A weed record with no ingredients is a base strain: it reuses the donor's own product
        // and gets only the male seed, while a custom strain also gets a product, a named seed and
        // a parent seed.
        try { switch (record.Kind) { case StrainKind.Weed: var seed = Get(record.BaseId).Cast<SeedDefinition>(); var donor = seed.PlantPrefab.Cast<WeedPlant>().BranchPrefab.Product.Cast<ProductDefinition>(); var product = record.Ingredients.Length == 0 ? donor : CreateProduct(record, donor); CloneSeed(record, seed, record.InputId, "Male " + record.Name + " Seed", product); if (record.Ingredients.Length != 0) { CloneSeed(record, seed, record.SeedId, record.Name + " Seed", product); Seeds[record.SeedId] = record; CloneSeed(record, seed, record.Key + ".parent", record.Name + " Seed Parent", product); Parents[record.Key + ".parent"] = record; } break;
        case StrainKind.Coca:
            // The male coca seed is cloned with the native leaf first; for a custom strain its
            // harvestable is pointed at the new leaf further down.
            var cocaSeed = Get(record.BaseId).Cast<SeedDefinition>(); var leaf = cocaSeed.PlantPrefab.Cast<CocaPlant>().Harvestable.Product; CloneSeed(record, cocaSeed, record.InputId, "Male " + record.Name + " Seed", leaf);
            if (record.Ingredients.Length != 0)
            {
                // The cloned cocaine base gets its own station item whose oven module yields the
                // new cocaine product, so cooking this base produces the strain.
                var donorProduct = NetworkSingleton<ProductManager>.Instance.DefaultCocaine; var prefabProduct = CreateProduct(record, donorProduct); var donorBase = Get("cocainebase").Cast<QualityItemDefinition>(); var basePrefab = UnityEngine.Object.Instantiate(donorBase); basePrefab.ID = record.Key + ".base"; basePrefab.name = record.Key + ".base"; basePrefab.Name = record.Name + " Base"; basePrefab.Description = SonProductDescriptions.ForStrain(record, basePrefab.ID, false, basePrefab.Description); basePrefab.StationItem = UnityEngine.Object.Instantiate(basePrefab.StationItem, Root); (basePrefab.StationItem.GetModule<CookableModule>() ?? throw new InvalidOperationException(ModText.T("Cocaine base has no oven module."))).Product = prefabProduct; basePrefab.StationItem.gameObject.SetActive(true); Register(basePrefab);
                // Donors maps the new leaf and base to their native IDs, which
                // NativeIngredientFilters uses by item ID.
                var leafPrefab = UnityEngine.Object.Instantiate(leaf); leafPrefab.ID = record.Key + ".leaf"; leafPrefab.name = record.Key + ".leaf"; leafPrefab.Name = record.Name + " Coca Leaf"; leafPrefab.Description = SonProductDescriptions.ForStrain(record, leafPrefab.ID, false, leafPrefab.Description); Register(leafPrefab); CocaDrying.Track(leafPrefab, leaf); CloneSeed(record, cocaSeed, record.SeedId, record.Name + " Coca Seed", leafPrefab); Get(record.InputId).Cast<SeedDefinition>().PlantPrefab.Cast<CocaPlant>().Harvestable.Product = leafPrefab; CloneSeed(record, cocaSeed, record.Key + ".parent", record.Name + " Coca Seed Parent", leafPrefab); Seeds[record.SeedId] = record; Parents[record.Key + ".parent"] = record; NativeIngredientFilters.Donors[leafPrefab.ID] = leaf.ID; NativeIngredientFilters.Donors[basePrefab.ID] = "cocainebase";
            }
            break;
        // The colony prefab is cloned and linked back to the new spawn, and the spawn grows the
        // new shroom product.
        case StrainKind.Spores: { var syringeDonor = Get(record.BaseId).Cast<SporeSyringeDefinition>(); var shroom = CreateProduct(record, syringeDonor.SpawnDefinition.Shroom).Cast<ShroomDefinition>(); var spawn = UnityEngine.Object.Instantiate(syringeDonor.SpawnDefinition); spawn.ID = record.Key + ".spawn"; spawn.name = record.Key + ".spawn"; spawn.Name = record.Name + " Spawn"; spawn.Description = SonProductDescriptions.ForStrain(record, spawn.ID, false, spawn.Description); spawn.Shroom = shroom; spawn.ColonyPrefab = UnityEngine.Object.Instantiate(syringeDonor.SpawnDefinition.ColonyPrefab, Root); spawn.ColonyPrefab._spawnDefinition = spawn; spawn.ColonyPrefab.gameObject.SetActive(true); Register(spawn); EnsureSporeSyringes(record, syringeDonor, spawn); NativeIngredientFilters.Donors[spawn.ID] = syringeDonor.SpawnDefinition.ID; break; }
        case StrainKind.Meth:
            // The pseudo clone takes the record's InputId, so the pseudo item itself is the
            // strain's input.
            var pseudo = UnityEngine.Object.Instantiate(Get(record.BaseId).Cast<StorableItemDefinition>());
            pseudo.ID = record.InputId; pseudo.name = record.InputId;
            pseudo.Name = record.Ingredients.Length == 0 ? "Base Pseudo" : record.Name + " Pseudo";
            pseudo.Description = PseudoDescription(record);
            pseudo.RequiresLevelToPurchase = false;
            var quality = pseudo.TryCast<QualityItemDefinition>() ?? throw new InvalidOperationException(ModText.T("Native pseudo is missing quality support."));
            // A base pseudo with no ingredients defaults to Trash quality, while a custom one
            // defaults to Standard; PseudoVisuals gets the same custom flag and quality value.
            quality.DefaultQuality = record.Ingredients.Length != 0 ? EQuality.Standard : EQuality.Trash;
            PseudoVisuals.Apply(pseudo, Get(record.BaseId).Cast<StorableItemDefinition>(), record.Ingredients.Length != 0, (int)quality.DefaultQuality);
            if (record.Ingredients.Length != 0) NativeIngredientFilters.Donors[pseudo.ID] = record.BaseId;
            Register(pseudo);
            // The product is created only after the pseudo is registered, and then handed to
            // MethRecipes.
            if (record.Ingredients.Length != 0) MethRecipes.Ensure(record, CreateProduct(record, NetworkSingleton<ProductManager>.Instance.DefaultMeth));
            break;
        default: throw new NotSupportedException(ModText.T("This crop is not enabled yet."));
    } Inputs[record.InputId] = record; } catch
        {
            // Rollback: every definition added during this failed build leaves the Registry,
            // Owned, all three lookups and Donors, and the exception is rethrown. Inputs for the
            // record is only set after the switch succeeds, so a failure leaves no entry.
            foreach (var id in Owned.Keys.Where(id => !priorIds.Contains(id)).ToArray())
            {
                Singleton<Registry>.Instance.RemoveFromRegistry(Owned[id]); Owned.Remove(id); Inputs.Remove(id); Seeds.Remove(id); Parents.Remove(id); NativeIngredientFilters.Donors.Remove(id);
            }
            throw;
        }
    }
    // The catalog's own weed and coca seeds and its pseudo are the bases every custom strain starts from.
    internal static void EnsureBasics()
    {
        // Each seed's display name loses " Seed" before cleaning, so a name like "X Seed" becomes
        // the strain name "X".
        var basics = new[] { "ogkushseed", "sourdieselseed", "greencrackseed", "granddaddypurpleseed" }
            .Select(id => new StrainRecord { Kind = StrainKind.Weed, BaseId = id, Name = StrainRules.CleanName(Get(id).Name.Replace(" Seed", "")) })
            .Append(new StrainRecord { Kind = StrainKind.Coca, BaseId = "cocaseed", Name = StrainRules.CleanName(Get("cocaseed").Name.Replace(" Seed", "")) })
            .Append(new StrainRecord { Kind = StrainKind.Meth, BaseId = "pseudo", Name = StrainRules.CleanName(Get("pseudo").Name) })
            .ToArray();
        // Basics is rebuilt in order; if one Ensure throws, it keeps only the bases that came
        // before it.
        Basics.Clear();
        foreach (var basic in basics)
        {
            Ensure(basic);
            Basics.Add(basic);
        }
    }
    /// <summary>
    /// Makes two syringes per spore strain: the prototype under InputId and the growable one from
    /// SporePrototypeRules. An owned syringe is updated in place and only a new clone is
    /// registered; both map to the record in Inputs and are kept out of Donors.
    /// </summary>
    private static void EnsureSporeSyringes(StrainRecord record, SporeSyringeDefinition donor, ShroomSpawnDefinition spawn)
    {
        foreach (var id in new[] { record.InputId, SporePrototypeRules.GrowableId(record) })
        {
        var prototype = id == record.InputId; var syringe = Owned.TryGetValue(id, out var existing) ? existing.Cast<SporeSyringeDefinition>() : UnityEngine.Object.Instantiate(donor); syringe.ID = id; syringe.name = id; syringe.Name = record.Name + (prototype ? " Spore Prototype" : " Spore Syringe"); syringe.Description = SporePrototypeRules.Description(record, prototype, StrainPersistence.Data.Registered.Contains(record.Key)); syringe.SpawnDefinition = spawn; syringe.RequiresLevelToPurchase = false; SyringeVisuals.Apply(syringe, donor, SyringeVisuals.StrainColor(record)); if (existing == null) Register(syringe); Inputs[id] = record; NativeIngredientFilters.Donors.Remove(id);
        }
    }
    /// <summary>
    /// Clones the donor product under the record's ProductId and evaluates its effects from the
    /// donor plus the record's ingredients. It keeps the donor's single drug type and starts with a
    /// new empty recipe list. The result is registered and its icon tracked against the donor.
    /// </summary>
    private static ProductDefinition CreateProduct(StrainRecord record, ProductDefinition donor)
    {
        var product = UnityEngine.Object.Instantiate(donor); product.ID = record.ProductId; product.name = record.ProductId; product.Name = record.Name; product.Description = SonProductDescriptions.ForStrain(record, product.ID, false, product.Description);
        var effects = EffectRecipes.Evaluate(donor, record.Ingredients); var drugTypes = new Il2CppSystem.Collections.Generic.List<EDrugType>(); drugTypes.Add(donor.DrugType); product.Initialize(effects, drugTypes); product._Recipes_k__BackingField = new Il2CppSystem.Collections.Generic.List<StationRecipe>(); product.GenerateAppearanceSettings(); Register(product); CustomProductIcons.Track(product, donor); return product;
    }
    private static void CloneSeed(StrainRecord record, SeedDefinition donor, string id, string name, StorableItemDefinition product)
    {
        // The description is built from StrainPersistence.Data.Registered, so a registered strain
        // gets the enriched text.
        var seed = UnityEngine.Object.Instantiate(donor); seed.ID = id; seed.name = id; seed.Name = name; seed.RequiresLevelToPurchase = false; seed.Description = SonProductDescriptions.ForStrain(record, id, StrainPersistence.Data.Registered.Contains(record.Key), seed.Description);
        // The plant prefab is cloned under Root and pointed back at the new seed, so planting it
        // reports this seed rather than the donor.
        seed.PlantPrefab = UnityEngine.Object.Instantiate(donor.PlantPrefab, Root); seed.PlantPrefab.SeedDefinition = seed;
        // A coca harvestable already inside the plant was cloned along with it; one outside the
        // plant is cloned separately, so the donor's harvestable is never edited.
        if (record.Kind == StrainKind.Coca) { var plant = seed.PlantPrefab.Cast<CocaPlant>(); if (!plant.Harvestable.transform.IsChildOf(plant.transform)) plant.Harvestable = UnityEngine.Object.Instantiate(donor.PlantPrefab.Cast<CocaPlant>().Harvestable, Root); plant.Harvestable.Product = product; plant.Harvestable.gameObject.SetActive(true); }
        else { var plant = seed.PlantPrefab.Cast<WeedPlant>(); plant.BranchPrefab = UnityEngine.Object.Instantiate(donor.PlantPrefab.Cast<WeedPlant>().BranchPrefab, Root); plant.BranchPrefab.Product = product; plant.BranchPrefab.gameObject.SetActive(true); }
        // Includes inactive children, so every harvestable in the cloned plant yields this
        // product.
        foreach (var harvestable in seed.PlantPrefab.GetComponentsInChildren<PlantHarvestable>(true)) harvestable.Product = product;
        // The equippable is cloned too, and its seed link is changed only when it is an
        // Equippable_Seed.
        if (donor.Equippable != null) { seed.Equippable = UnityEngine.Object.Instantiate(donor.Equippable, Root); if (seed.Equippable.TryCast<Equippable_Seed>() is { } equippableSeed) equippableSeed.Seed = seed; seed.Equippable.gameObject.SetActive(true); }
        seed.PlantPrefab.gameObject.SetActive(true); RegisteredSeedCaps.Apply(seed, record); Register(seed);
    }
    /// <summary>
    /// Counts only property items that are not products and appear in the ProductManager's valid
    /// mix ingredients; it is false while that manager does not exist.
    /// </summary>
    internal static bool IsIngredient(ItemDefinition definition) => definition != null && definition.TryCast<PropertyItemDefinition>() != null && definition.TryCast<ProductDefinition>() == null && ProductManager.InstanceExists && NetworkSingleton<ProductManager>.Instance.ValidMixIngredients.ToArray().Any(i => i.ID == definition.ID);
    private static string PseudoDescription(StrainRecord record) => SonProductDescriptions.ForStrain(record, record.InputId, StrainPersistence.Data.Registered.Contains(record.Key), "");
    /// <summary>
    /// Puts the new record in every lookup entry with the same Key, renames each owned item for the
    /// strain's kind, then rewrites the descriptions.
    /// </summary>
    internal static void Rename(StrainRecord record)
    {
        // IDs that are not owned are skipped, so the default branch can name leaf and base IDs
        // that a weed strain never has.
        void Name(string id, string name) { if (Owned.TryGetValue(id, out var item)) item.Name = name; }
        foreach (var id in Inputs.Where(p => p.Value.Key == record.Key).Select(p => p.Key).ToArray()) Inputs[id] = record; foreach (var id in Seeds.Where(p => p.Value.Key == record.Key).Select(p => p.Key).ToArray()) Seeds[id] = record; foreach (var id in Parents.Where(p => p.Value.Key == record.Key).Select(p => p.Key).ToArray()) Parents[id] = record; Name(record.ProductId, record.Name); switch (record.Kind) { case StrainKind.Meth: Name(record.InputId, record.Ingredients.Length == 0 ? "Base Pseudo" : record.Name + " Pseudo"); Name(record.Key + ".liquid", record.Name + " Liquid"); if (MethRecipes.NativeRecipes.TryGetValue(MethRecipeRules.Id(record.Key), out var recipe) && recipe != null) recipe.RecipeTitle = record.Name; break; case StrainKind.Spores: Name(record.InputId, record.Name + " Spore Prototype"); Name(SporePrototypeRules.GrowableId(record), record.Name + " Spore Syringe"); Name(record.Key + ".spawn", record.Name + " Spawn"); break; default: Name(record.InputId, "Male " + record.Name + " Seed"); Name(record.SeedId, record.Name + (record.Kind == StrainKind.Coca ? " Coca Seed" : " Seed")); Name(record.Key + ".parent", record.Name + " Seed Parent"); Name(record.Key + ".leaf", record.Name + " Coca Leaf"); Name(record.Key + ".base", record.Name + " Base"); break; } RefreshDescriptions(record);
    }
    /// <summary>
    /// Each strain key is refreshed once, even when several input IDs point to it.
    /// </summary>
    internal static void RefreshDescriptions() { foreach (var record in Inputs.Values.DistinctBy(r => r.Key)) RefreshDescriptions(record); HeavenlyMethVisuals.RefreshDescriptions(); }
    private static void RefreshDescriptions(StrainRecord record)
    {
        var enriched = StrainPersistence.Data.Registered.Contains(record.Key);
        // Only suffixes that match an owned ID are touched; the rest do nothing.
        foreach (var suffix in new[] { ".male", ".seed", ".parent", ".product", ".input", ".spawn", ".syringe", ".preparedvial", ".prototypevial", ".basevial", ".methprototype", ".methflask", ".liquid", ".leaf", ".base" })
        {
            var id = record.Key + suffix;
            if (Owned.TryGetValue(id, out var item)) item.Description = SonProductDescriptions.ForStrain(record, id, enriched, item.Description);
        }
    }
    /// <summary>
    /// Makes the ProductManager list exactly the active custom products: IDs with the
    /// "strainonator." prefix that are no longer active are removed, and active ones are repriced
    /// and added once along with their names.
    /// </summary>
    internal static void RefreshProducts()
    {
        if (!ProductManager.InstanceExists) return;
        var manager = NetworkSingleton<ProductManager>.Instance;
        var products = StrainPersistence.Data.Strains.Where(s => s.HasCustomProduct).Select(s => s.ProductId).Concat(HeavenlyMethVisuals.ActiveProducts()).ToHashSet(StringComparer.Ordinal);
        foreach (var removed in manager.AllProducts.ToArray().Where(p => p.ID.StartsWith("strainonator.") && !products.Contains(p.ID))) manager.AllProducts.Remove(removed);
        foreach (var id in products)
        {
            var product = Get(id).Cast<ProductDefinition>();
            CustomProductPricing.Refresh(product, manager);
            if (!manager.AllProducts.ToArray().Any(p => p.ID == id)) manager.AllProducts.Add(product);
            if (!manager.ProductNames.Contains(product.Name)) manager.ProductNames.Add(product.Name);
        }
    }
    /// <summary>
    /// Input item ID to strain: male seeds, pseudo and both spore syringes.
    /// </summary>
    internal static readonly Dictionary<string, StrainRecord> Inputs = new();
    internal static readonly Dictionary<string, StrainRecord> Seeds = new();
    /// <summary>
    /// Parent seed ID to strain; Rename updates it, but TryInput does not read it.
    /// </summary>
    internal static readonly Dictionary<string, StrainRecord> Parents = new();
    internal static readonly List<StrainRecord> Basics = new();
    /// <summary>
    /// Every definition this class registered or kept as a station, keyed by ID; rollback,
    /// ResetDynamic, Rename and RefreshDescriptions all rely on it.
    /// </summary>
    private static readonly Dictionary<string, ItemDefinition> Owned = new();
}
