/*
 * Creates and maintains item definitions for mixed meth flasks and a Glucos vial by copying donor
 * definitions from GeneticsItems, then gives each one generated stored, held and station objects.
 * EnsureBasics puts cached definitions back into the registry, rebinds tracked flasks to their
 * saved strain records and builds Glucos once. Ensure makes a prototype and a registered
 * definition for each mixed strain and tracks the registered one as a Flask, whose station item
 * cooks into the strain's product. ApplyVisual takes a per-quality Model that Template loads,
 * bakes and scales once. RefreshIcons later renders icons from those models and pushes them to
 * definitions, shops and inventory slots. All caches are static, and quality -1 stands for Glucos.
 */
using MelonLoader;
using System.Collections.Generic;
using System.Linq;
using S1API.Shops;
using S1API.Rendering;
using UnityEngine;
using Object = UnityEngine.Object;
using Il2CppInterop.Runtime.Attributes;
using Il2CppDevUtilities = Il2CppScheduleOne.DevUtilities;
using Il2CppEquipping = Il2CppScheduleOne.Equipping;
using Il2CppItemFramework = Il2CppScheduleOne.ItemFramework;
using Il2CppLiquidMeth = Il2CppScheduleOne.Product.LiquidMethDefinition;
using Il2CppStationFramework = Il2CppScheduleOne.StationFramework;
using Il2CppStorage = Il2CppScheduleOne.Storage;

namespace BrateVo
{
    internal static class MethMixerItems
    {
        /// <summary>
        /// Every definition this class created, keyed by ID with ordinal comparison. A hit here
        /// means reuse instead of creation, so an entry is added once and never replaced.
        /// </summary>
        private static readonly Dictionary<string, Il2CppItemFramework.StorableItemDefinition> Definitions =
            new Dictionary<string, Il2CppItemFramework.StorableItemDefinition>(System.StringComparer.Ordinal);
        /// <summary>
        /// Tracked registered flask definitions, keyed by ID. Each holds the latest strain record
        /// and the station item whose cookable module is pointed at the product.
        /// </summary>
        private static readonly Dictionary<string, Flask> Flasks =
            new Dictionary<string, Flask>(System.StringComparer.Ordinal);
        /// <summary>
        /// One baked model per quality key, built by Template; -1 is the Glucos vial and other keys
        /// are EQuality values cast to int.
        /// </summary>
        private static readonly Dictionary<int, Model> Models = new Dictionary<int, Model>();
        /// <summary>
        /// Keyed by definition instance ID. Records the quality last applied and the objects built
        /// for it, so ApplyVisual can skip repeat work and knows which old objects it owns.
        /// </summary>
        private static readonly Dictionary<int, Visual> Visuals = new Dictionary<int, Visual>();
        /// <summary>
        /// Icons per quality key, filled by RefreshIcons; a missing key means no icon has been
        /// generated yet.
        /// </summary>
        private static readonly Dictionary<int, Sprite> Icons = new Dictionary<int, Sprite>();
        /// <summary>
        /// Keeps a reference to every asset Template loads; nothing here reads it back.
        /// </summary>
        private static readonly List<ReGeneAsset> Assets = new List<ReGeneAsset>();

        internal const string FlaskAsset = "Pseudo-Processor/Items/Output-Flask-Filled.glb";
        internal const string GlucosAsset = "Pseudo-Processor/Items/Glucos-Vial.glb";

        internal static string PrototypeId(StrainRecord strain) => MethMixerItemRules.PrototypeId(strain);
        internal static string RegisteredId(StrainRecord strain) => MethMixerItemRules.RegisteredId(strain);
        internal static bool IsPrototype(string id, StrainRecord? record = null) => MethMixerItemRules.IsPrototype(id, record);

        /// <summary>
        /// Accepts only vial IDs; TrySavedInput below also falls back to persisted strains.
        /// </summary>
        internal static bool TryInput(string id, out StrainRecord record)
        {
            return PseudoVialItems.TryVial(id, out record);
        }

        internal static bool TrySavedInput(string id, out StrainRecord record)
        {
            // The vial check runs first; the rules lookup against saved strains is tried only when
            // it fails.
            return PseudoVialItems.TryVial(id, out record)
                || MethMixerItemRules.TryInput(StrainPersistence.Data.Strains, id, out record);
        }

        /// <summary>
        /// Can be called repeatedly: cached definitions are re-registered, flasks are rebound, and
        /// Glucos is built only when it is not yet cached.
        /// </summary>
        internal static void EnsureBasics()
        {
            foreach (var definition in Definitions.Values) Rebind(definition);
            foreach (var pair in Flasks.ToArray())
            {
                // A flask whose key has no saved strain is bound with null, which leaves its name
                // unchanged and its reaction flag false.
                var saved = StrainPersistence.Data.Strains.FirstOrDefault(s => s.Key == pair.Value.Record.Key);
                Bind(pair.Value, saved);
            }
            if (!Definitions.TryGetValue("strainonator.glucos", out var item))
            {
                // The empty seed vial supplies category, legal status and stack limit here, and
                // its stored footprint and held offsets through ApplyVisual.
                var donor = GeneticsItems.Get("strainonator.emptyseedvial").Cast<Il2CppItemFramework.StorableItemDefinition>();
                item = ScriptableObject.CreateInstance<Il2CppItemFramework.StorableItemDefinition>();
                item.ID = "strainonator.glucos";
                item.name = item.ID;
                item.Name = "Glucos";
                item.Description = SonProductDescriptions.Fixed("strainonator.glucos", string.Empty);
                item.Category = donor.Category;
                item.legalStatus = donor.legalStatus;
                item.StackLimit = donor.StackLimit;
                item.UsableInFilters = true;
                item.RequiresLevelToPurchase = false;
                item.ResellMultiplier = 0.5f;
                // Quality -1 makes Template load the Glucos vial asset at height 0.09, skips the
                // held liquid attachment, and uses the model's own liquid colour.
                ApplyVisual(item, donor, -1);
                GeneticsItems.Register(item);
                Definitions.Add(item.ID, item);
            }
            // Set outside the creation block so every call picks up the current configured price.
            item.BasePurchasePrice = (float)ModConfig.Settings.PurchasePrice(ModConfig.Settings.Son.GlucosPrice);
        }

        /// <summary>
        /// Ignores strains that aren't mixed meth. The "&lt;key&gt;.liquid" definition is the donor
        /// for two copies: a prototype proxy without a station item and a registered definition
        /// that keeps one. Names, quality and the proxy description are reset on every call, so a
        /// renamed strain updates both.
        /// </summary>
        internal static void Ensure(StrainRecord strain)
        {
            if (!MethMixerItemRules.IsMixedMeth(strain)) return;
            StrainRules.Validate(strain);
            var donor = GeneticsItems.Get(strain.Key + ".liquid").Cast<Il2CppItemFramework.QualityItemDefinition>();
            var proxy = GetOrCreate(strain, donor, true);
            var registered = GetOrCreate(strain, donor, false);
            proxy.Name = registered.Name = strain.Name;
            proxy.DefaultQuality = registered.DefaultQuality = Il2CppItemFramework.EQuality.High;
            proxy.Description = SonProductDescriptions.MethFlask(strain.Name, true, false);
            if (!Flasks.TryGetValue(registered.ID, out var flask))
            {
                var cookable = registered.StationItem;
                // Only checked when a flask is first tracked; the registered copy must carry a
                // station item with a cookable module, or this throws.
                if (cookable?.GetModule<Il2CppStationFramework.CookableModule>() == null) throw new System.InvalidOperationException(ModText.T("Crank-O-Nator donor has no oven module."));
                flask = new Flask(strain, registered, cookable);
            }
            // The copy swaps in the current record but keeps Cookable, which ApplyVisual may have
            // replaced with a rebuilt station.
            flask = flask with { Record = strain }; Flasks[registered.ID] = flask; Bind(flask, strain);
        }

        /// <summary>
        /// An existing definition is re-registered and returned as is, so donor fields are copied
        /// only at creation. New copies get zero prices. A prototype loses its station item first,
        /// so CreateStation builds a bare station for it.
        /// </summary>
        private static Il2CppItemFramework.QualityItemDefinition GetOrCreate(StrainRecord strain,
            Il2CppItemFramework.QualityItemDefinition donor, bool prototype)
        {
            var id = prototype ? PrototypeId(strain) : RegisteredId(strain);
            if (Definitions.TryGetValue(id, out var existing))
            {
                Rebind(existing);
                return existing.Cast<Il2CppItemFramework.QualityItemDefinition>();
            }
            var definition = Object.Instantiate(donor);
            definition.ID = id; definition.name = id; definition.Name = strain.Name;
            definition.DefaultQuality = Il2CppItemFramework.EQuality.High;
            definition.RequiresLevelToPurchase = false; definition.UsableInFilters = true;
            definition.BasePurchasePrice = 0f; definition.ResellMultiplier = 0f;
            if (prototype) definition.StationItem = null;
            ApplyFlaskVisual(definition, Il2CppItemFramework.EQuality.High);
            GeneticsItems.Register(definition);
            Definitions.Add(id, definition);
            return definition;
        }

        /// <summary>
        /// The reaction flag is true only with a saved record that CanCook accepts given its
        /// registration state, and a product ID that exists in the registry. A missing product
        /// forces the flag false and leaves the module's Product unchanged. The saved record, when
        /// present, wins over the flask's own for product and name.
        /// </summary>
        private static void Bind(Flask flask, StrainRecord? saved)
        {
            var reaction = saved != null && MethMixerItemRules.CanCook(flask.Definition.ID, saved, StrainPersistence.Data.Registered.Contains(saved.Key));
            var productId = (saved ?? flask.Record).ProductId;
            if (Il2CppScheduleOne.Registry.ItemExists(productId)) flask.Cookable.GetModule<Il2CppStationFramework.CookableModule>().Product =
                GeneticsItems.Get(productId).Cast<Il2CppItemFramework.StorableItemDefinition>();
            else reaction = false;
            // Points the definition back at the flask's station, which ApplyVisual may have
            // swapped.
            flask.Definition.StationItem = flask.Cookable;
            flask.Definition.Description = SonProductDescriptions.MethFlask((saved ?? flask.Record).Name, false, reaction);
            if (saved != null)
            {
                flask.Definition.Name = saved.Name;
                if (Definitions.TryGetValue(PrototypeId(saved), out var proxy))
                {
                    proxy.Name = saved.Name;
                    proxy.Description = SonProductDescriptions.MethFlask(saved.Name, true, false);
                }
            }
        }

        /// <summary>
        /// Adds the definition only when its ID is absent, so repeated calls add no duplicates.
        /// </summary>
        private static void Rebind(Il2CppItemFramework.StorableItemDefinition definition)
        {
            if (!Il2CppScheduleOne.Registry.ItemExists(definition.ID))
                Il2CppDevUtilities.Singleton<Il2CppScheduleOne.Registry>.Instance.AddToRegistry(definition);
        }

        internal static void ApplyFlaskVisual(Il2CppItemFramework.StorableItemDefinition definition,
            Il2CppItemFramework.EQuality quality)
        {
            // Rejects values that aren't defined EQuality members before casting to the int cache
            // key.
            if (!System.Enum.IsDefined(typeof(Il2CppItemFramework.EQuality), quality))
                throw new System.ArgumentOutOfRangeException(nameof(quality));
            // The definition is its own donor, so footprint and held offsets come from its current
            // stored and held objects, read before they are replaced.
            ApplyVisual(definition, definition, (int)quality);
        }

        /// <summary>
        /// When the same quality is already applied, only the icon is refreshed. Otherwise new
        /// stored, held and station objects are built around the quality's Model. Old objects are
        /// destroyed only when they match the ones this method recorded last time, so donor-owned
        /// objects are never destroyed.
        /// </summary>
        private static void ApplyVisual(Il2CppItemFramework.StorableItemDefinition definition,
            Il2CppItemFramework.StorableItemDefinition donor, int quality)
        {
            var key = definition.GetInstanceID();
            if (Visuals.TryGetValue(key, out var current) && current.Quality == quality)
            {
                if (Icons.TryGetValue(quality, out var cached)) definition.Icon = cached;
                return;
            }
            var model = Template(quality);
            // Captured before reassignment because the donor may be the definition itself, and
            // cleanup needs the old references.
            var oldStored = definition.StoredItem;
            var oldHeld = definition.Equippable;
            var oldStation = definition.StationItem;
            var storedObject = Child("MethMixer_Stored_" + definition.ID);
            var stored = storedObject.AddComponent<Il2CppStorage.StoredItem>();
            stored._coordinateFootprintTilePairs = donor.StoredItem._coordinateFootprintTilePairs;
            var point = new GameObject("BuildPoint").transform;
            point.SetParent(storedObject.transform, false);
            // Puts the build point at the model's bottom; with the flask's 0.14 normalized height
            // it sits 0.07 below the centre.
            point.localPosition = Vector3.down * (model.Size.y * 0.5f);
            stored.buildPoint = point;
            var storedRoot = Object.Instantiate(model.Root, storedObject.transform, false);

            var heldObject = Child("MethMixer_Held_" + definition.ID);
            var held = heldObject.AddComponent<Il2CppEquipping.Equippable_Viewmodel>();
            var donorHeld = donor.Equippable?.TryCast<Il2CppEquipping.Equippable_Viewmodel>();
            // These defaults apply when the donor has no Equippable_Viewmodel.
            held.localPosition = donorHeld?.localPosition ?? new Vector3(0.15f, -0.2f, 0.35f);
            held.localEulerAngles = donorHeld?.localEulerAngles ?? Vector3.zero;
            held.localScale = Vector3.one;
            held.CanInteractWhenEquipped = held.CanPickUpWhenEquipped = true;
            var heldRoot = Object.Instantiate(model.Root, heldObject.transform, false);
            // Only flask qualities get the held liquid attachment; Glucos (-1) does not.
            if (quality >= 0) HeldFlaskLiquid.Attach(heldRoot);
            var station = CreateStation(model, oldStation, quality);

            definition.StoredItem = stored;
            definition.Equippable = held;
            definition.StationItem = station;
            if (Icons.TryGetValue(quality, out var icon)) definition.Icon = icon;
            var liquid = definition.TryCast<Il2CppLiquidMeth>();
            if (liquid != null)
            {
                // Qualities 0 to 2 copy the refinery base colours. Any other quality, for example
                // 3, uses the colour sampled from its model's liquid material.
                if (quality >= 0 && quality < 3)
                {
                    var refinery = RefineryLiquidColors.BaseDefinition;
                    liquid.StaticLiquidColor = refinery.StaticLiquidColor;
                    liquid.LiquidVolumeColor = refinery.LiquidVolumeColor;
                    liquid.PourParticlesColor = refinery.PourParticlesColor;
                    liquid.CookableLiquidColor = refinery.CookableLiquidColor;
                }
                else
                {
                    liquid.StaticLiquidColor = liquid.LiquidVolumeColor =
                        liquid.PourParticlesColor = liquid.CookableLiquidColor = model.Liquid;
                }
            }
            // Stored so a later rebuild can tell which current objects this method owns.
            Visuals[key] = new Visual(definition, quality, stored, held, station);
            // A tracked flask must follow the rebuilt station, or Bind would reattach the old one.
            if (Flasks.TryGetValue(definition.ID, out var existing) && existing.Definition == definition)
                Flasks[definition.ID] = existing with { Cookable = station };
            // On the first application nothing owned by this method exists yet to destroy.
            if (current == null) return;
            if (oldStored == current.Stored) Object.Destroy(oldStored.gameObject);
            if (oldHeld == current.Held) Object.Destroy(oldHeld.gameObject);
            // The old station survives while any tracked flask still cooks with it.
            if (oldStation == current.Station && !Flasks.Values.Any(f => f.Cookable == oldStation))
                Object.Destroy(oldStation.gameObject);
        }

        private static GameObject Child(string name)
        {
            // Parents under the shared root without keeping world position, so local transforms
            // start at identity.
            var value = new GameObject(name); value.transform.SetParent(GeneticsItems.Root, false); return value;
        }

        /// <summary>
        /// Clones the source station, hides its mesh and skinned renderers so only the baked model
        /// shows, and recolours the cookable and pourable modules, using refinery colours for
        /// qualities 0 to 2. Without a source it creates a bare station whose module lists start
        /// empty rather than null.
        /// </summary>
        private static Il2CppStationFramework.StationItem CreateStation(Model model,
            Il2CppStationFramework.StationItem source, int quality)
        {
            Il2CppStationFramework.StationItem station;
            if (source != null)
            {
                station = Object.Instantiate(source, GeneticsItems.Root, false);
                station.name = "MethMixer_StationFlask";
                // Other renderer types, such as particle renderers, stay enabled.
                foreach (var renderer in station.GetComponentsInChildren<Renderer>(true))
                    if (renderer.TryCast<MeshRenderer>() != null || renderer.TryCast<SkinnedMeshRenderer>() != null)
                        renderer.enabled = false;
                var cookable = station.GetModule<Il2CppStationFramework.CookableModule>();
                if (cookable != null) cookable.LiquidColor = quality >= 0 && quality < 3 ? RefineryLiquidColors.BaseDefinition.CookableLiquidColor : model.Liquid;
                var pourable = station.GetModule<Il2CppStationFramework.PourableModule>();
                if (pourable != null)
                {
                    pourable.LiquidColor = quality >= 0 && quality < 3 ? RefineryLiquidColors.BaseColor(false) : model.Liquid;
                    pourable.PourParticlesColor = quality >= 0 && quality < 3 ? RefineryLiquidColors.BaseDefinition.PourParticlesColor : model.Liquid;
                }
            }
            else
            {
                station = Child("MethMixer_StationFlask").AddComponent<Il2CppStationFramework.StationItem>();
                station.Modules = new Il2CppSystem.Collections.Generic.List<Il2CppStationFramework.ItemModule>();
                station._ActiveModules_k__BackingField = new Il2CppSystem.Collections.Generic.List<Il2CppStationFramework.ItemModule>();
            }
            Object.Instantiate(model.Root, station.transform, false);
            return station;
        }

        /// <summary>
        /// Builds one Model per quality and caches it. The asset must contain the named item and
        /// liquid nodes. Flask liquid materials are recoloured for the quality before the colour is
        /// sampled, so Model.Liquid reflects that quality. The baked copy is scaled to 0.14 for
        /// flasks or 0.09 for Glucos, and the loaded source is hidden.
        /// </summary>
        private static Model Template(int quality)
        {
            if (Models.TryGetValue(quality, out var existing)) return existing;
            var glucos = quality < 0;
            var asset = new ReGeneAsset(glucos ? GlucosAsset : FlaskAsset, GeneticsItems.Root);
            Assets.Add(asset);
            var itemName = glucos ? "Glucos_Vial_Item" : "Output_Flask_Item";
            var liquidName = glucos ? "Glucos_Vial_Liquid" : "Output_Flask_Liquid";
            // The item node only has to exist, but the liquid node is fetched because its
            // renderers are used below.
            if (!asset.Nodes.ContainsKey(itemName) || !asset.Nodes.TryGetValue(liquidName, out var liquid))
                throw new System.IO.InvalidDataException(ModText.T("Crank-O-Nator item export is missing its item or liquid root."));
            if (!glucos)
            {
                // These are shared materials, so the loaded asset's materials are changed in
                // place.
                foreach (var renderer in liquid.GetComponentsInChildren<Renderer>(true))
                    RefineryLiquidColors.Apply(renderer.sharedMaterial,
                        RefineryLiquidColors.ForQuality(quality, true));
            }
            // Reads the first renderer under the liquid node, including inactive ones.
            var color = liquid.GetComponentInChildren<Renderer>(true).sharedMaterial.color;
            var root = BakeGraphics(asset.Root.transform); var size = Normalize(root.transform, glucos ? 0.09f : 0.14f);
            // Hides the loaded source so only baked copies are visible; the asset stays referenced
            // in Assets.
            asset.Root.SetActive(false);
            var value = new Model(root, size, color); Models.Add(quality, value); return value;
        }

        /// <summary>
        /// Flattens each enabled renderer that is under an active chain into a standalone mesh
        /// child of a new root. Vertex data is transformed into the source's local space, so
        /// hierarchy transforms and skinned poses are baked in.
        /// </summary>
        private static GameObject BakeGraphics(Transform source)
        {
            var root = Child("MethMixer_Graphics");
            foreach (var renderer in source.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderer.enabled) continue; var visible = true;
                // Walks up to, but not including, the source; any inactive node on the way hides
                // the renderer. The source's own active state isn't checked.
                for (var node = renderer.transform; node != source && node != null; node = node.parent)
                    if (!node.gameObject.activeSelf) { visible = false; break; }
                if (!visible) continue; Mesh mesh;
                var skinned = renderer.TryCast<SkinnedMeshRenderer>();
                // Skinned meshes are baked in their current pose. Static meshes are copied so the
                // shared original stays untouched, and renderers without a mesh are skipped.
                if (skinned != null) { mesh = new Mesh(); skinned.BakeMesh(mesh, false); }
                else { var sharedMesh = renderer.GetComponent<MeshFilter>()?.sharedMesh; if (sharedMesh == null) continue; mesh = Object.Instantiate(sharedMesh); }
                // Maps the renderer's local space into the source's local space.
                var matrix = source.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                var vertices = mesh.vertices.ToArray(); for (var i = 0; i < vertices.Length; i++) vertices[i] = matrix.MultiplyPoint3x4(vertices[i]);
                mesh.vertices = vertices;
                // Normals use the inverse transpose so they stay perpendicular under non-uniform
                // scale. Tangents use the plain matrix and keep their w handedness sign.
                var normals = mesh.normals.ToArray(); var normalMatrix = matrix.inverse.transpose;
                for (var i = 0; i < normals.Length; i++) normals[i] = normalMatrix.MultiplyVector(normals[i]).normalized;
                mesh.normals = normals;
                var tangents = mesh.tangents.ToArray();
                for (var i = 0; i < tangents.Length; i++)
                {
                    var tangent = matrix.MultiplyVector(new Vector3(tangents[i].x, tangents[i].y, tangents[i].z)).normalized;
                    tangents[i] = new Vector4(tangent.x, tangent.y, tangent.z, tangents[i].w);
                }
                mesh.tangents = tangents; mesh.RecalculateBounds(); Object.DontDestroyOnLoad(mesh);
                var copy = new GameObject(renderer.name); copy.transform.SetParent(root.transform, false);
                // Baked copies under the flask's liquid and glass parents get fixed names,
                // regardless of the renderer's own name.
                var parent = renderer.transform.parent.name;
                if (parent == "Output_Flask_Liquid") copy.name = "HeldFlask_Liquid";
                if (parent == "PP_Output_Flask_Glass") copy.name = "HeldFlask_Glass";
                copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                copy.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            }
            return root;
        }

        /// <summary>
        /// The union of mesh bounds is measured in the root's local space, which works because
        /// baked children sit at identity. Example: height 0.28 with target 0.14 gives scale 0.5; a
        /// centre of (0, 0.14, 0) moves the root to (0, -0.07, 0), and the returned size is halved.
        /// </summary>
        private static Vector3 Normalize(Transform root, float height)
        {
            Bounds? bounds = null;
            foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                var current = renderer.GetComponent<MeshFilter>().sharedMesh.bounds;
                // On the first renderer, combined starts as current, so Encapsulate changes
                // nothing.
                var combined = bounds ?? current; combined.Encapsulate(current); bounds = combined;
            }
            // Throws when there are no renderers, the height is non-finite, or the height is zero
            // or less, which would break the division below.
            if (!bounds.HasValue || !float.IsFinite(bounds.Value.size.y) || bounds.Value.size.y <= 0f)
                throw new System.IO.InvalidDataException(ModText.T("Crank-O-Nator item has no valid visible geometry."));
            var scale = height / bounds.Value.size.y;
            root.localScale = Vector3.one * scale; root.localPosition = -bounds.Value.center * scale;
            return bounds.Value.size * scale;
        }

        /// <summary>
        /// Returns early until the icon generator has its camera and containers. Only models
        /// without an icon are rendered, and a null result stays missing so a later call retries.
        /// The temporary instance is destroyed in finally, including after continue. Each visual
        /// whose icon differs is then updated, and the beaker panel, shops and matching inventory
        /// slots are notified.
        /// </summary>
        internal static void RefreshIcons()
        {
            var generator = Il2CppDevUtilities.Singleton<Il2CppScheduleOne.DevUtilities.IconGenerator>.Instance;
            if (generator?.CameraPosition == null || generator.ItemContainer == null || generator.MainContainer == null) return;
            foreach (var pair in Models.Where(p => !Icons.ContainsKey(p.Key)).ToArray())
            {
                var icon = Object.Instantiate(pair.Value.Root, GeneticsItems.Root, false);
                try
                {
                    // Renders a 128-pixel sprite from the temporary copy.
                    var generated = IconFactory.GenerateIconSprite(icon.transform, 128, false, true, 0.75f);
                    if (generated == null) continue;
                    Object.DontDestroyOnLoad(generated); Object.DontDestroyOnLoad(generated.texture);
                    Icons.Add(pair.Key, generated);
                }
                finally { Object.Destroy(icon); }
            }
            foreach (var visual in Visuals.Values)
            {
                if (!Icons.TryGetValue(visual.Quality, out var icon) ||
                    visual.Definition.Icon == icon) continue;
                visual.Definition.Icon = icon; RefineryBeakerPanel.IconChanged(visual.Definition.ID);
                ShopManager.RefreshItemIcon(visual.Definition.ID);
                foreach (var slot in InventoryExchange.Slots())
                    if (slot.ItemInstance?.Definition.ID == visual.Definition.ID) slot.ItemDataChanged();
            }
        }

        /// <summary>
        /// Baked graphics root, normalized size and sampled liquid colour for one quality.
        /// </summary>
        private sealed record Model(GameObject Root, Vector3 Size, Color Liquid);
        /// <summary>
        /// Objects ApplyVisual built for a definition, compared by identity before destroying old
        /// ones.
        /// </summary>
        private sealed record Visual(Il2CppItemFramework.StorableItemDefinition Definition, int Quality,
            Il2CppStorage.StoredItem Stored, Il2CppEquipping.Equippable Held, Il2CppStationFramework.StationItem Station);
        /// <summary>
        /// Tracked flask: latest strain record, registered definition and the station item its
        /// cookable module belongs to.
        /// </summary>
        private sealed record Flask(StrainRecord Record, Il2CppItemFramework.QualityItemDefinition Definition,
            Il2CppStationFramework.StationItem Cookable);
    }
}
