/*
 * Builds custom item definitions for seed vials and two reagent bottles, then registers them with
 * the game's item registry. Ensure() makes the empty vial, both bottles, one prepared-seed vial
 * per supplier strain, the spent-vial trash prefab and the icons, while Ensure(strain) adds a
 * liquid prototype vial for one strain. Vial models come from a glb asset, and each distinct
 * seed/liquid setup is built once as a template and then copied. The static dictionaries serve as
 * the lookup tables for the Try methods and guard against building the same item twice, so both
 * Ensure overloads can be called repeatedly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Trash;
using S1API.Rendering;
using S1API.Shops;
using UnityEngine;

namespace BrateVo
{
	internal static class ReGeneItems
	{
		/// <summary>
		/// Used both as the trash object's Id and as the key that EnsureTrash matches in
		/// TrashPrefabs.
		/// </summary>
		internal const string TrashId = "strainonator.spentseedvial";
		internal static readonly Color Pink = new Color(0.92f, 0.09f, 0.34f, 0.55f);
		/// <summary>
		/// Keyed by item ID. A ContainsKey check here is what stops duplicates, since
		/// Definitions.Add throws on a repeated ID.
		/// </summary>
		private static readonly Dictionary<string, StorableItemDefinition> Definitions = new Dictionary<string, StorableItemDefinition>();
		private static readonly Dictionary<string, StrainRecord> Prepared = new Dictionary<string, StrainRecord>();
		/// <summary>
		/// Holds the strain record as it was at Ensure(strain) time. TryPrototype only uses its Key
		/// to find the current record.
		/// </summary>
		private static readonly Dictionary<string, StrainRecord> Prototypes = new Dictionary<string, StrainRecord>();
		private static readonly List<ReGeneAsset> Assets = new List<ReGeneAsset>();
		/// <summary>
		/// The key is the seed id ("" when none), the liquid colour (clear when none) and whether a
		/// liquid exists. The bool keeps "no liquid" apart from a real transparent liquid.
		/// </summary>
		private static readonly Dictionary<(string, Color, bool), GameObject> Vials = new Dictionary<(string, Color, bool), GameObject>();
		private static TrashItem _trash;
		/// <summary>
		/// Snowcap gets white with Pink's alpha, and every other id gets Pink.
		/// </summary>
		internal static Color ReagentColor(string id) { return id == "strainonator.snowcap" ? new Color(1f, 1f, 1f, Pink.a) : Pink; }

		/// <summary>
		/// For example, Key "abc" gives "abc.prototypevial". PreparedId uses the same pattern with
		/// ".preparedvial".
		/// </summary>
		internal static string PrototypeId(StrainRecord strain) { return strain.Key + ".prototypevial"; }
		internal static string PreparedId(StrainRecord strain) { return strain.Key + ".preparedvial"; }
		/// <summary>
		/// A null id is turned into "" because Dictionary.TryGetValue throws on a null key.
		/// </summary>
		internal static bool TryPrepared(string id, out StrainRecord record) { return Prepared.TryGetValue(id ?? "", out record); }
		internal static bool TryPrototype(string id, out StrainRecord record)
		{
			record = null;
			if (!Prototypes.TryGetValue(id, out var cached)) return false;
			// Returns the live persisted record with the same Key, so later edits are seen.
			// Returns false once the strain is gone from persistence.
			var live = StrainPersistence.Data.Strains.FirstOrDefault(s => s.Key == cached.Key);
			if (live == null) return false;
			record = live;
			return true;
		}
		internal static bool TrySupplierSeed(string id, out StrainRecord record)
		{
			// Matches on the base seed id and accepts only the supplier kinds.
			record = GeneticsItems.Basics.FirstOrDefault(s => s.BaseId == id && s.Kind is StrainKind.Supplier or StrainKind.ImportedSupplier);
			return record != null;
		}

		internal static void Ensure()
		{
			// Any cached definition the registry no longer holds is added again before anything
			// new is created.
			foreach (var def in Definitions.Values)
				if (!Registry.ItemExists(((BaseItemDefinition)def).ID))
					Registry.Instance.AddToRegistry(def);
			// The donor supplies category, legal status, the stored-item shape and the held pose
			// for the vials below.
			var donor = GeneticsItems.Get("ogkushseed").Cast<StorableItemDefinition>();
			if (!Definitions.ContainsKey("strainonator.emptyseedvial"))
			{
				// The empty vial has no seed and no liquid, and its price comes from settings.
				AddContainer("strainonator.emptyseedvial", "Empty Custom Vial", SonProductDescriptions.Fixed("strainonator.emptyseedvial", ""), donor, null, null,
					(float)ModConfig.Settings.PurchasePrice(SonService.Settings.EmptySeedVialPrice));
			}
			if (!Definitions.ContainsKey("strainonator.maryjane")) CreateMaryJane("strainonator.maryjane");
			if (!Definitions.ContainsKey("strainonator.snowcap")) CreateMaryJane("strainonator.snowcap");
			foreach (var strain in GeneticsItems.Basics.Where(b => b.Kind is StrainKind.Supplier or StrainKind.ImportedSupplier))
			{
				// This mapping is rewritten on every call, even when the definition already
				// exists.
				Prepared[PreparedId(strain)] = strain;
				if (!Definitions.ContainsKey(PreparedId(strain)))
					AddContainer(PreparedId(strain), strain.Name + " Prepared Seed", SonProductDescriptions.ForStrain(strain, PreparedId(strain), false, ""), donor, strain.BaseId, null, 0f);
			}
			// Trash and icons come after the definitions, and RefreshIcons fills in any icon that
			// could not be made earlier.
			EnsureTrash();
			RefreshIcons();
		}

		internal static void Ensure(StrainRecord strain)
		{
			// Only supplier strains that have ingredients get a prototype vial.
			if (strain.Kind is not (StrainKind.Supplier or StrainKind.ImportedSupplier) || strain.Ingredients.Length == 0) return;
			GeneticsItems.Ensure(strain);
			var id = PrototypeId(strain);
			// The donor is the strain's own base seed, and the liquid is tinted with the product
			// colour.
			if (!Definitions.ContainsKey(id))
				AddContainer(id, strain.Name + " Liquid Prototype", SonProductDescriptions.ForStrain(strain, id, false, ""), GeneticsItems.Get(strain.BaseId).Cast<StorableItemDefinition>(), null, ProductColor(strain), 0f);
			// Name and description are reset on every call, so an existing definition follows
			// changes to the strain.
			Definitions[id].Name = strain.Name + " Liquid Prototype";
			Definitions[id].Description = SonProductDescriptions.ForStrain(strain, id, false, "");
			Prototypes[id] = strain;
		}

		internal static Color ProductColor(StrainRecord record)
		{
			// Takes the main colour from the weed or cocaine appearance, falls back to white, and
			// forces alpha to Pink's 0.55.
			var product = NativeGeneticsMixing.Product(record);
			var weed = product.TryCast<WeedDefinition>();
			var cocaine = product.TryCast<CocaineDefinition>();
			Color main = weed?.appearance != null ? weed.appearance.MainColor : cocaine?.AppearanceSettings != null ? cocaine.AppearanceSettings.MainColor : Color.white;
			return new Color(main.r, main.g, main.b, 0.55f);
		}

		/// <summary>
		/// Creates a fresh definition with a stack limit of 20 and a resell multiplier of 0.5, then
		/// builds its stored model, held viewmodel and icon. Callers must check Definitions first,
		/// because the final Add throws on a duplicate ID.
		/// </summary>
		private static void AddContainer(string id, string name, string description, StorableItemDefinition donor, string seedId, Color? liquid, float price)
		{
			var def = ScriptableObject.CreateInstance<StorableItemDefinition>();
			def.ID = id; def.name = id; def.Name = name; def.Description = description;
			def.Category = donor.Category; def.legalStatus = donor.legalStatus; def.StackLimit = 20; def.UsableInFilters = true; def.BasePurchasePrice = price; def.ResellMultiplier = 0.5f;
			def.StoredItem = CreateStored(donor, seedId, liquid);
			var root = new GameObject("ReGene_HeldVial"); root.transform.SetParent(GeneticsItems.Root, false);
			var view = root.AddComponent<Equippable_Viewmodel>();
			var donorView = donor.Equippable.TryCast<Equippable_Viewmodel>();
			// The held pose is copied from the donor's viewmodel when it has one, otherwise a
			// fixed fallback offset is used.
			view.localPosition = donorView != null ? donorView.localPosition : new Vector3(.15f, -.2f, .35f);
			view.localEulerAngles = donorView != null ? donorView.localEulerAngles : Vector3.zero;
			view.localScale = Vector3.one; view.CanInteractWhenEquipped = true; view.CanPickUpWhenEquipped = true;
			NormalizeHeldVial(Vial(root.transform, seedId, liquid).transform); root.SetActive(true);
			def.Equippable = view;
			// This may be null while the icon generator is unavailable, in which case RefreshIcons
			// retries later.
			def.Icon = Icon(def.StoredItem.transform);
			GeneticsItems.Register(def); Definitions.Add(id, def);
		}

		/// <summary>
		/// Gathers the eight corners of each visible mesh's bounds into the vial's local space. It
		/// then scales the vial by HeldScale of the total height and shifts it so the bounds centre
		/// sits at the parent origin. For example, a centre of (0,0.1,0) with scale 2 gives a
		/// localPosition of (0,-0.2,0).
		/// </summary>
		private static void NormalizeHeldVial(Transform vial)
		{
			Bounds? bounds = null;
			foreach (var renderer in vial.GetComponentsInChildren<MeshRenderer>(true))
			{
				if (!renderer.enabled) continue;
				bool visible = true;
				// A renderer only counts if every object from it up to, but not including, the
				// vial is active itself.
				for (Transform tf = renderer.transform; tf != vial && tf != null; tf = tf.parent) if (!tf.gameObject.activeSelf) { visible = false; break; }
				if (!visible) continue;
				var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
				if (mesh == null) continue;
				var matrix = vial.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
				for (int i = 0; i < 8; i++)
				{
					// Bits 0, 1 and 2 of i choose the minus or plus extent on x, y and z, so the
					// loop covers all eight box corners.
					var point = matrix.MultiplyPoint3x4(mesh.bounds.center + Vector3.Scale(mesh.bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
					// The first point starts a zero-size box, and each later point grows it.
					var grown = bounds ?? new Bounds(point, Vector3.zero); grown.Encapsulate(point); bounds = grown;
				}
			}
			if (bounds == null) throw new InvalidOperationException(ModText.T("Custom vial has no visible handheld geometry."));
			float scale = ReGenePresentationRules.HeldScale(bounds.Value.size.y);
			vial.localScale = Vector3.one * scale;
			vial.localPosition = -bounds.Value.center * scale;
		}

		/// <summary>
		/// Copies the donor's stored item and hides its renderers. It then swaps the StoredItem
		/// component for a fresh one that carries over the build point and footprint, and attaches
		/// the vial model.
		/// </summary>
		private static StoredItem CreateStored(StorableItemDefinition donor, string seedId, Color? liquid)
		{
			var prefab = UnityEngine.Object.Instantiate(donor.StoredItem, GeneticsItems.Root, false);
			foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
			// Both fields are read before DestroyImmediate removes the component. The GameObject
			// itself survives as source.
			var buildPoint = prefab.buildPoint; var footprint = prefab._coordinateFootprintTilePairs; var source = prefab.gameObject; UnityEngine.Object.DestroyImmediate(prefab);
			var stored = source.AddComponent<StoredItem>(); stored.buildPoint = buildPoint; stored._coordinateFootprintTilePairs = footprint;
			Vial(stored.transform, seedId, liquid);
			source.SetActive(true);
			return stored;
		}

		/// <summary>
		/// The first call for a key loads the asset, sets up seed and liquid, and keeps the root as
		/// a template. Every call then returns a fresh instance under the parent.
		/// </summary>
		internal static GameObject Vial(Transform parent, string seedId = null, Color? liquid = null)
		{
			var key = (seedId ?? "", liquid ?? Color.clear, liquid.HasValue);
			if (Vials.TryGetValue(key, out var prefab)) return UnityEngine.Object.Instantiate(prefab, parent, false);
			var asset = new ReGeneAsset("Re-gene-O-Nator-prototype.glb", GeneticsItems.Root);
			Assets.Add(asset);
			asset.Sample(0.75f, null);
			var root = asset.Nodes["Seed_Vial_Item"];
			root.SetParent(GeneticsItems.Root, false);
			root.localPosition = Vector3.zero; root.localRotation = Quaternion.identity;
			// The template root is moved out of the asset before the asset root is disabled, so
			// the template stays active.
			root.gameObject.SetActive(true); asset.Root.SetActive(false);
			asset.Nodes["Native_Seed_Assembly"].gameObject.SetActive(seedId != null);
			SeedVialVisuals.SetRack(root, seedId != null);
			asset.Nodes["Seed vial liquid"].gameObject.SetActive(liquid.HasValue);
			if (liquid.HasValue) asset.TintNode("Seed vial liquid", liquid.Value);
			if (seedId != null) ReplaceSeed(asset.Nodes["Native_Seed_Assembly"], seedId);
			asset.RetainPart(root);
			Vials.Add(key, root.gameObject);
			return UnityEngine.Object.Instantiate(root.gameObject, parent, false);
		}

		/// <summary>
		/// Hides the anchor's own renderers and replaces any earlier ReGene_NativeSeed child. It
		/// copies each mesh of the seed's bare prefab, placed relative to the seed rigidbody, then
		/// centres the combined bounds on the anchor. It throws if the seed has no bare prefab or
		/// no meshes.
		/// </summary>
		internal static void ReplaceSeed(Transform anchor, string seedId)
		{
			var nativeSourceRoot = GeneticsItems.Get(seedId).Cast<SeedDefinition>().FunctionSeedPrefab?.SeedRigidbody?.transform
				?? throw new InvalidOperationException(ModText.T("Supplier seed has no native bare-seed mesh: ") + seedId);
			foreach (var renderer in anchor.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
			var existing = anchor.Find("ReGene_NativeSeed");
			// Destroy is deferred, so the old child still exists until the end of the frame.
			if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);
			var root = new GameObject("ReGene_NativeSeed"); root.transform.SetParent(anchor, false);
			Bounds? bounds = null;
			foreach (var renderer in nativeSourceRoot.GetComponentsInChildren<MeshRenderer>(true))
			{
				var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
				if (mesh == null) continue;
				var copy = new GameObject(renderer.name); copy.transform.SetParent(root.transform, false);
				// Position and rotation are expressed in the source root's frame. Scale uses the
				// world lossyScale.
				copy.transform.localPosition = Quaternion.Inverse(nativeSourceRoot.rotation) * (renderer.transform.position - nativeSourceRoot.position);
				copy.transform.localRotation = Quaternion.Inverse(nativeSourceRoot.rotation) * renderer.transform.rotation;
				copy.transform.localScale = renderer.transform.lossyScale;
				copy.AddComponent<MeshFilter>().sharedMesh = mesh;
				copy.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
				var extents = mesh.bounds.extents;
				// The matrix is rebuilt from the copy's local transform so its corners land in the
				// new root's space.
				var matrix = Matrix4x4.TRS(copy.transform.localPosition, copy.transform.localRotation, copy.transform.localScale);
				for (int index = 0; index < 8; index++)
				{
					var point = matrix.MultiplyPoint3x4(mesh.bounds.center + Vector3.Scale(extents, new Vector3((index & 1) == 0 ? -1 : 1, (index & 2) == 0 ? -1 : 1, (index & 4) == 0 ? -1 : 1)));
					var grown = bounds ?? new Bounds(point, Vector3.zero); grown.Encapsulate(point); bounds = grown;
				}
			}
			if (bounds == null) throw new InvalidOperationException(ModText.T("Supplier seed has no native mesh parts: ") + seedId);
			root.transform.localPosition = -bounds.Value.center;
		}

		/// <summary>
		/// Retries only definitions whose icon is still null. Shops are told to refresh only when a
		/// new icon was produced.
		/// </summary>
		internal static void RefreshIcons()
		{
			RegisteredSeedCaps.RefreshIcons();
			foreach (var definition in Definitions.Values)
			{
				if (definition.Icon != null || definition.StoredItem == null) continue;
				definition.Icon = Icon(definition.StoredItem.transform);
				if (definition.Icon != null) ShopManager.RefreshItemIcon(definition.ID);
			}
		}

		/// <summary>
		/// Returns null if the icon generator or its camera position is missing. Otherwise it
		/// copies the visible meshes into a temporary root, relative to the model, renders a
		/// 128-pixel sprite, and destroys the temporary root in finally even if rendering throws.
		/// </summary>
		internal static Sprite Icon(Transform model)
		{
			var generator = IconGenerator.Instance;
			if (generator?.CameraPosition == null) return null;
			var root = new GameObject("ReGene_Icon"); root.transform.SetParent(GeneticsItems.Root, false);
			try
			{
				foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>(true))
				{
					if (!renderer.enabled) continue;
					bool visible = true;
					for (Transform tf = renderer.transform; tf != model && tf != null; tf = tf.parent) if (!tf.gameObject.activeSelf) { visible = false; break; }
					var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
					if (!visible || mesh == null) continue;
					var copy = new GameObject(renderer.name); copy.transform.SetParent(root.transform, false);
					copy.transform.localPosition = model.InverseTransformPoint(renderer.transform.position);
					copy.transform.localRotation = Quaternion.Inverse(model.rotation) * renderer.transform.rotation;
					// Dividing by the model's lossy scale keeps the copied parts in proportion to
					// the model, not to the world.
					copy.transform.localScale = new Vector3(renderer.transform.lossyScale.x / model.lossyScale.x, renderer.transform.lossyScale.y / model.lossyScale.y, renderer.transform.lossyScale.z / model.lossyScale.z);
					copy.AddComponent<MeshFilter>().sharedMesh = mesh;
					copy.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
				}
				var sprite = IconFactory.GenerateIconSprite(root.transform, 128, false, true, 0.72f);
				if (sprite != null)
				{
					// The sprite and its texture are kept across scene loads so definitions do not
					// end up holding destroyed icons.
					UnityEngine.Object.DontDestroyOnLoad(sprite);
					UnityEngine.Object.DontDestroyOnLoad(sprite.texture);
				}
				return sprite;
			}
			finally { UnityEngine.Object.Destroy(root); }
		}

		/// <summary>
		/// Clones the acid definition, then gives it the new id, name, price and no level
		/// requirement. It clones the stored, held and station objects with the bottle model and
		/// tints the pour liquid and particles. It throws if the station item has no
		/// PourableModule.
		/// </summary>
		private static void CreateMaryJane(string id)
		{
			var donor = GeneticsItems.Get("acid").Cast<StorableItemDefinition>();
			var def = UnityEngine.Object.Instantiate(donor);
			def.ID = id; def.name = def.ID; def.Name = SonIds.ReagentName(id); def.Description = SonProductDescriptions.Fixed(id, "");
			def.RequiresLevelToPurchase = false; def.BasePurchasePrice = (float)ModConfig.Settings.PurchasePrice(SonService.Settings.MaryJanePrice);
			def.StoredItem = CloneComponent(donor.StoredItem, id);
			def.Equippable = CloneComponent(donor.Equippable, id);
			def.StationItem = CloneComponent(donor.StationItem, id);
			var pourable = def.StationItem.GetModule<PourableModule>() ?? throw new InvalidOperationException(ModText.T("Mary Jane requires the native bottle pour module."));
			pourable.LiquidColor = ReagentColor(id);
			pourable.PourParticlesColor = ReagentColor(id);
			def.Icon = Icon(def.StoredItem.transform);
			GeneticsItems.Register(def); Definitions.Add(def.ID, def);
		}

		/// <summary>
		/// Does nothing without a TrashManager. The trash object is built once from the seed's
		/// trash prefab with an empty vial. It is appended to TrashPrefabs only if no entry already
		/// has TrashId, so repeated calls add nothing.
		/// </summary>
		internal static void EnsureTrash()
		{
			var manager = NetworkSingleton<TrashManager>.Instance;
			if (manager == null) return;
			if (_trash == null)
			{
				_trash = UnityEngine.Object.Instantiate(GeneticsItems.Get("ogkushseed").Cast<SeedDefinition>().FunctionSeedPrefab.TrashPrefab, GeneticsItems.Root, false);
				_trash.Id = TrashId;
				foreach (var renderer in _trash.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
				Vial(_trash.transform, null, null);
				_trash.gameObject.SetActive(true);
			}
			if (!manager.TrashPrefabs.ToArray().Any(t => t.ID == TrashId))
				manager.TrashPrefabs = manager.TrashPrefabs.ToArray().Append(_trash).ToArray();
		}

		/// <summary>
		/// Instantiates the component's object under the shared root, hides its renderers and loads
		/// the bottle model into it. Snowcap alone gets the label and the white liquid tint.
		/// </summary>
		private static T CloneComponent<T>(T source, string id) where T : Component
		{
			var instance = UnityEngine.Object.Instantiate(source, GeneticsItems.Root, false);
			foreach (var renderer in instance.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
			var asset = new ReGeneAsset(Path.Combine("Mary-Jane", "Mary-Jane-bottle.glb"), instance.transform);
			if (id == "strainonator.snowcap")
			{
				SnowcapBottleLabel.Apply(asset.Root.transform);
				asset.TintNode("Mary_Jane_Pink_Liquid", ReagentColor(id));
			}
			Assets.Add(asset);
			instance.gameObject.SetActive(true);
			return instance;
		}
	}
}
