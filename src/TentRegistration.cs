/*
 * Builds a double-width grow tent by cloning the game's native grow tent, then tracks the two bays
 * once they are placed. TentRegistration waits for the registry and the native growtent, and
 * clones its Pot into an inactive persistent root. It copies every footprint tile one tent-width
 * to the right, widens the collider to match, and registers a priced main item plus a zero-price
 * right-bay item. TentRuntime keeps GUID-keyed maps of placed main tents and right bays, fills
 * them from build events or a scene scan, prunes destroyed entries and decides when a pair may be
 * packed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using S1API.Items;
using S1API.Items.Buildable;
using S1API.Shops;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Tiles;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using BuildableItem = Il2CppScheduleOne.EntityFramework.BuildableItem;
using BuildEventArgs = S1API.Building.BuildEventArgs;

namespace BrateVo
{
    internal static class TentRegistration
    {
        public const string ItemId = "bratevo.breedingtent";
        public const string RightId = "bratevo.breedingtent.right";
        static S1API.Items.Buildable.BuildableItemDefinition? _definition;
        static S1API.Items.Buildable.BuildableItemDefinition? _rightDefinition;
        /// <summary>
        /// _building blocks re-entry while a build runs, and _failed latches on any exception;
        /// nothing here clears it, so registration is not retried in the same session.
        /// </summary>
        static bool _building;
        static bool _failed;
        static GameObject? _prefabRoot;
        /// <summary>
        /// The width of one native tent in footprint tiles, measured from the donor; the double
        /// tent is twice as wide.
        /// </summary>
        public static int SingleWidth { get; private set; }
        public static void EnsureRegistered()
        {
            if (_building || _failed || !Singleton<Registry>.InstanceExists) return;
            if (_definition != null && _rightDefinition != null)
            {
                ItemManager.EnsureItemRegistered(_definition);
                ItemManager.EnsureItemRegistered(_rightDefinition);
                return;
            }
            // Returns quietly until the native grow tent exists, so callers can keep invoking this
            // until the donor is available.
            if (!Registry.ItemExists("growtent")) return;
            _building = true;
            try
            {
                // Stops rather than build a second definition under an ID that is already present.
                if (Registry.ItemExists(ItemId) || Registry.ItemExists(RightId))
                    throw new InvalidOperationException(ModText.T("Strain-o-nator item IDs are already registered. Remove any older BrateVo or Strainalizer DLL."));

                var donorDefinition = Registry.GetItem("growtent").Cast<Il2CppScheduleOne.ItemFramework.BuildableItemDefinition>();
                var donor = donorDefinition.BuiltItem.TryCast<Pot>()
                    ?? throw new InvalidOperationException(ModText.T("Installed Grow Tent is not a native Pot."));
                var original = new System.Collections.Generic.List<(int X, int Y)>();
                foreach (var tile in donor.CoordinateFootprintTilePairs) original.Add((tile.coord.x, tile.coord.y));
                SingleWidth = TentFootprint.GetWidth(original);

                _prefabRoot = new GameObject("BrateVo_Prefabs");
                _prefabRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_prefabRoot);
                var primary = UnityEngine.Object.Instantiate(donor, _prefabRoot.transform, false);
                primary.name = "BrateVo_DoubleTent";
                ExtendFootprint(primary);

                // Worked example: with SingleWidth 4, the collider grows by 2 along x and its
                // center moves by 1, half the growth, so the left edge stays put and only the
                // right edge extends over the cloned tiles.
                var doubleCollider = primary.BoundingCollider;
                var size = doubleCollider.size;
                size.x += SingleWidth * 0.5f;
                doubleCollider.size = size;
                doubleCollider.center += new Vector3(SingleWidth * 0.25f, 0, 0);

                _rightDefinition = new BuildableItemDefinitionBuilder(BuildableItemCreator.CloneFrom("growtent"))
                    .WithBasicInfo(RightId, "Breeding Tent - Right",
                        SonProductDescriptions.Fixed(RightId), ItemCategory.Furniture)
                    .WithPricing(0f, 0f).WithStackLimit(1).Build();
                // The price comes from the configured purchase price for a base of 750, and the
                // placement ghost gets an extra mesh copy of the tent to show the second bay.
                _definition = new BuildableItemDefinitionBuilder(BuildableItemCreator.CloneFrom("growtent"))
                    .WithBasicInfo(ItemId, "Twin Breeding Tent",
                        SonProductDescriptions.Fixed(ItemId), ItemCategory.Furniture)
                    .WithPricing((float)ModConfig.Settings.PurchasePrice(750m), 0.5f)
                    .WithStackLimit(1)
                    .WithGhostVisual(parent => CreateRightPreview(donor, parent), false)
                    .Build();
                // Swaps the extended clone in as the built item, so placing this item spawns the
                // double footprint instead of the donor's.
                Registry.GetItem(ItemId).Cast<Il2CppScheduleOne.ItemFramework.BuildableItemDefinition>().BuiltItem = primary;
                // This only sets activeSelf: the clone stays under the inactive root, while copies
                // made from it start active.
                primary.gameObject.SetActive(true);
                BrateVoMod.Log.Msg($"Registered Twin Breeding Tent: two native grow tents, {SingleWidth * 2} tiles wide.");
            }
            catch (Exception ex) { _failed = true; BrateVoMod.Log.Error($"Tent registration failed; restart after fixing the error. {ex}"); }
            finally { _building = false; }
        }

        /// <summary>
        /// Loops over a snapshot because tiles grows inside the loop. Each tile gets one clone at
        /// the coordinate from TentFootprint.RightCoordinate, shifted by the same x offset the
        /// collider grows by, so the tile count doubles.
        /// </summary>
        static void ExtendFootprint(Pot primary)
        {
            var tiles = primary.CoordinateFootprintTilePairs;
            foreach (var pair in tiles.ToArray())
            {
                var original = pair.footprintTile;
                var clone = UnityEngine.Object.Instantiate(original, original.transform.parent, false);
                var right = TentFootprint.RightCoordinate((pair.coord.x, pair.coord.y), SingleWidth);
                clone.X = right.X; clone.Y = right.Y;
                clone.name = $"[{clone.X},{clone.Y}]";
                clone.transform.localPosition += new Vector3(SingleWidth * 0.5f, 0, 0);
                tiles.Add(new CoordinateFootprintTilePair { coord = new Coordinate(clone.X, clone.Y), footprintTile = clone });
            }
        }
        /// <summary>
        /// Copies each enabled donor mesh renderer into a root offset by half of SingleWidth,
        /// skipping footprint tiles, anything under TaskBounds and renderers without a mesh. Poses
        /// are taken relative to the donor's transform, so the copy keeps the tent's layout
        /// wherever the donor stands.
        /// </summary>
        static GameObject CreateRightPreview(Pot donor, Transform parent)
        {
            var root = new GameObject("BrateVo_RightPreview");
            root.transform.SetParent(parent, false);
            root.transform.localPosition = new Vector3(SingleWidth * 0.5f, 0, 0);
            foreach (var renderer in donor.GetComponentsInChildren<MeshRenderer>())
            {
                if (!renderer.enabled || renderer.GetComponentInParent<FootprintTile>() != null ||
                    renderer.transform.IsChildOf(donor.TaskBounds)) continue;
                var filter = renderer.GetComponent<MeshFilter>();
                if (filter?.sharedMesh == null) continue;
                var copy = new GameObject(renderer.name);
                copy.transform.SetParent(root.transform, false);
                copy.transform.localPosition = donor.transform.InverseTransformPoint(renderer.transform.position);
                copy.transform.localRotation = Quaternion.Inverse(donor.transform.rotation) * renderer.transform.rotation;
                copy.transform.localScale = renderer.transform.lossyScale;
                copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                copy.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            }
            return root;
        }

        /// <summary>
        /// Does nothing until registration has succeeded; after that, it removes the main item from
        /// each grow-tent shop that lists it.
        /// </summary>
        public static void AddToShops()
        {
            if (_definition == null || _failed) return;
            foreach (var shop in ShopManager.FindShopsByItem("growtent"))
                if (shop.HasItem(ItemId)) shop.RemoveItem(ItemId);
        }
    }

    internal static class TentRuntime
    {
        /// <summary>
        /// Left holds placed main tents and Right holds placed right bays, each keyed by GUID
        /// string; a pair is matched through PairIdentity, not stored together.
        /// </summary>
        static readonly Dictionary<string, Pot> Left = new(), Right = new();
        public static bool IsPrimary(BuildableItem item) => item != null && item.ItemInstance?.Definition?.ID == TentRegistration.ItemId;
        public static bool IsRight(BuildableItem item) => item != null && item.ItemInstance?.Definition?.ID == TentRegistration.RightId;
        public static void OnInitialized(BuildEventArgs args)
        {
            if (args.ItemId != TentRegistration.ItemId && args.ItemId != TentRegistration.RightId) return;
            Track(args.GameObject.GetComponent<Pot>());
        }
        /// <summary>
        /// Skips ghosts, uninitialized or destroyed Pots, and GUIDs that are empty or fail to
        /// parse. Keys use the hyphenated D format, a later Pot with the same GUID replaces the
        /// earlier entry, and Pots with neither ID are not stored.
        /// </summary>
        static void Track(Pot pot)
        {
            if (pot == null || pot.isGhost || !pot.Initialized || pot.IsDestroyed) return;
            if (!Guid.TryParse(pot.GUID.ToString(), out var guid) || guid == Guid.Empty) return;
            if (IsPrimary(pot)) Left[guid.ToString("D")] = pot;
            else if (IsRight(pot)) Right[guid.ToString("D")] = pot;
        }
        /// <summary>
        /// Rescans every Pot in the scene, then logs for each main tent whether its right bay was
        /// found; a missing bay is only reported, never recreated.
        /// </summary>
        public static void RecoverAfterLoad()
        {
            foreach (var pot in UnityEngine.Object.FindObjectsOfType<Pot>()) Track(pot);
            foreach (var pair in Left)
            {
                if (GetRight(pair.Value) != null) BrateVoMod.Log.Msg("Restored both growing bays for " + pair.Key + ".");
                else BrateVoMod.Log.Warning("Saved pair " + pair.Key + " is missing its right bay. Preserving the save; no replacement will be generated.");
            }
        }
        /// <summary>
        /// Stale keys are copied to an array first, since a Dictionary cannot change while it is
        /// being enumerated.
        /// </summary>
        public static void Tick()
        {
            foreach (var key in Left.Where(p => p.Value == null || p.Value.IsDestroyed).Select(p => p.Key).ToArray()) Left.Remove(key);
            foreach (var key in Right.Where(p => p.Value == null || p.Value.IsDestroyed).Select(p => p.Key).ToArray()) Right.Remove(key);
        }
        /// <summary>
        /// Derives the right bay's key from the main tent's GUID and returns null when that entry
        /// is missing or destroyed.
        /// </summary>
        public static Pot? GetRight(BuildableItem primary)
        {
            string key = PairIdentity.RightGuid(primary.GUID.ToString());
            return Right.TryGetValue(key, out var right) && right != null && !right.IsDestroyed ? right : null;
        }
        public static bool IsEmpty(Pot pot) => PairPolicy.IsEmpty(pot.Plant != null, pot.NormalizedSoilAmount,
            pot.NormalizedMoistureAmount, pot.AppliedAdditives.Count);
        /// <summary>
        /// A right bay linked to a tracked main tent is refused, and any other non-main item
        /// passes. A main tent needs its own Pot and any linked bay to be empty. The emptiness
        /// check runs before the server check, so a client with a planted bay gets the emptiness
        /// message.
        /// </summary>
        public static bool CanPack(BuildableItem item, out string reason)
        {
            reason = "";
            if (IsRight(item) && Left.Values.Any(left => GetRight(left) == item))
            { reason = ModText.T("Pack the legacy tent from its left bay."); return false; }
            if (!IsPrimary(item)) return true;
            var left = item.TryCast<Pot>(); var right = GetRight(item);
            if (left == null || !IsEmpty(left) || (right != null && !IsEmpty(right)))
            { reason = ModText.T("Empty both growing bays before packing the tent."); return false; }
            if (!Il2CppFishNet.InstanceFinder.IsServer) { reason = ModText.T("The host must pack the paired tent in this prototype."); return false; }
            return true;
        }
        /// <summary>
        /// Runs only on the server; destroys the right bay if it still exists and drops the map
        /// entries for the pair.
        /// </summary>
        public static void FinishPickup(string primaryGuid, Pot? right)
        {
            if (!Il2CppFishNet.InstanceFinder.IsServer) return;
            if (right != null && !right.IsDestroyed) { Right.Remove(right.GUID.ToString()); right.Destroy_Server(); }
            Left.Remove(primaryGuid);
            BrateVoMod.Log.Msg("Paired tent packed as one inventory item.");
        }
        public static void Clear() { Left.Clear(); Right.Clear(); }
    }
}
