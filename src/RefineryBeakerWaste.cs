/*
 * Turns a refinery batch's spent input vessels into native throwable trash. ReleaseOne derives a
 * repeatable ID for each vessel and hands it to the caller's create callback. Ensure builds an
 * empty beaker or flask prefab from the native glass bottle, caches it statically and registers it
 * in TrashManager.TrashPrefabs. The GetTrashPrefab prefix calls Ensure for the two refinery IDs,
 * so the prefab is in place before the native lookup runs.
 */
using System;
using System.Linq;
using Il2CppScheduleOne.Trash;
using UnityEngine;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Storage;
using UnityEngine.Rendering;
using StationFramework = Il2CppScheduleOne.StationFramework;
using System.Security.Cryptography;
using System.Text;

namespace BrateVo;

/// <summary>Single-use native glass kept in its clear liquid-meth colors.</summary>
internal static class RefineryBeakerWaste
{
    internal const string BeakerId = "strainonator.refinery.emptybeaker";
    internal const string FlaskId = "strainonator.refinery.emptyflask";
    /// <summary>
    /// Static caches outlive any one TrashManager; Ensure rebuilds only while a cache is null.
    /// </summary>
    private static TrashItem? _beaker, _flask;
    private static RefineryFlaskView? _flaskView;

    /// <summary>
    /// Releases at most one vessel per call, and only while the batch is processing with both
    /// fractions exactly 1 and below its InputVesselWaste quota. The counter advances only when
    /// create succeeds, so a refused call retries with the same ID.
    /// </summary>
    internal static bool ReleaseOne(RefineryBatch batch, Func<string, bool> create)
    {
        if (!batch.Processing || batch.MethFraction != 1 ||
            batch.ReagentFraction != 1 ||
            batch.TrashBeakersReleased >= RefineryRules.InputVesselWaste(batch)) return false;
        if (batch.TrashToken.Length == 0)
            batch.TrashToken = Guid.NewGuid().ToString("N");
        // The ID is the first 16 bytes of SHA-256 over the token, a tag and the release count, so
        // vessels 0 and 1 of one batch get different but repeatable IDs.
        var material = Encoding.UTF8.GetBytes(
            batch.TrashToken + ":meth-input:" + batch.TrashBeakersReleased);
        var id = new Guid(SHA256.HashData(material).AsSpan(0, 16)).ToString();
        if (!create(id) ) return false;
        batch.TrashBeakersReleased++;
        return true;
    }

    /// <summary>
    /// Builds the prefab on first use, then checks registration on every call, so a TrashPrefabs
    /// array that lacks the cached prefab gets it appended again. Throws if the glass bottle or its
    /// Rigidbody is missing, or if another prefab owns the ID.
    /// </summary>
    internal static TrashItem Ensure(TrashManager manager, bool conical)
    {
        var id = conical ? FlaskId : BeakerId;
        var cached = conical ? _flask : _beaker;
        if (cached == null)
        {
            var glass = manager.TrashPrefabs.ToArray().FirstOrDefault(t => t != null && t.ID == "glassbottle")
                ?? throw new InvalidOperationException("Native glass trash is not ready.");
            var item = UnityEngine.Object.Instantiate(glass, GeneticsItems.Root);
            RefineryFlaskView? flaskView = null;
            try
            {
                item.Id = id;
                // The bottle's own visuals and colliders are disabled, which leaves only the child
                // graphics and the capsule below.
                foreach (var group in item.GetComponentsInChildren<LODGroup>(true)) group.enabled = false;
                foreach (var renderer in item.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                foreach (var collider in item.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                var graphics = new GameObject("Empty_Input_Vessel");
                graphics.transform.SetParent(item.transform, false);
                graphics.layer = item.gameObject.layer;
                if (conical)
                {
                    flaskView = new RefineryFlaskView(graphics.transform, Vector3.zero);
                    flaskView.SetFill(0f);
                }
                else CopyEmptyBeaker(graphics.transform);
                // Example: bounds of 0.08 × 0.10 × 0.06 give radius 0.04 and height max(0.10,
                // 0.08) = 0.10; the floor keeps the height at least one diameter.
                var collisionBounds = RefineryFlaskView.BoundsIn(item.transform,
                    graphics.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled
                        && VisibleUnder(r.transform, graphics.transform)));
                var capsule = item.gameObject.AddComponent<CapsuleCollider>();
                capsule.direction = 1;
                capsule.center = collisionBounds.center;
                capsule.radius = Math.Max(collisionBounds.size.x, collisionBounds.size.z) / 2f;
                capsule.height = Math.Max(collisionBounds.size.y, capsule.radius * 2f);
                capsule.isTrigger = false;
                var body = item.GetComponent<Rigidbody>() ?? throw new InvalidOperationException("Native trash has no rigidbody.");
                body.isKinematic = false;
                body.useGravity = true;
                item.gameObject.SetActive(true);
                if (conical) { _flask = item; _flaskView = flaskView; } else _beaker = item;
                cached = item;
            }
            catch
            {
                // Tearing down the half-built clone keeps the caches null, so the next call starts
                // over.
                flaskView?.Dispose();
                UnityEngine.Object.Destroy(item.gameObject);
                throw;
            }
        }
        var existing = manager.TrashPrefabs.ToArray().FirstOrDefault(t => t != null && t.ID == id);
        if (existing != null && existing != cached)
            throw new InvalidOperationException("Refinery trash ID is already owned by another prefab.");
        if (existing == null) manager.TrashPrefabs = manager.TrashPrefabs.ToArray().Append(cached).ToArray();
        return cached!;
    }

    /// <summary>
    /// True when each node from node up to root, but not root itself, is activeSelf.
    /// </summary>
    private static bool VisibleUnder(Transform? node, Transform root)
    {
        for (; node != null && node != root; node = node.parent)
            if (!node.gameObject.activeSelf) return false;
        return true;
    }

    /// <summary>
    /// Copies only the static glass of the native liquid-meth item. Disabled, hidden, mesh-less and
    /// _LOD-named renderers are skipped, as are the liquid meshes and anything under a
    /// LiquidContainer.
    /// </summary>
    private static void CopyEmptyBeaker(Transform target)
    {
        var beaker = GeneticsItems.Get("liquidmeth").Cast<Il2CppScheduleOne.ItemFramework.StorableItemDefinition>().StoredItem
            ?? throw new InvalidOperationException("Native beaker graphics are not ready.");
        var liquidRenderers = beaker.GetComponentsInChildren<LiquidMethVisuals>(true)
            .Select(v => v.StaticLiquidMesh).Where(r => r != null).ToArray();
        var gauges = beaker.GetComponentsInChildren<StationFramework.LiquidContainer>(true).ToArray();
        foreach (var renderer in beaker.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if (!renderer.enabled || mesh == null ||
                !VisibleUnder(renderer.transform, beaker.transform) ||
                renderer.name.Contains("_LOD", StringComparison.OrdinalIgnoreCase) ||
                liquidRenderers.Any(r => r == renderer) ||
                gauges.Any(v => renderer.transform.IsChildOf(v.transform))) continue;
            var copy = new GameObject(renderer.name);
            copy.transform.SetParent(target, false);
            copy.layer = target.gameObject.layer;
            // The pose is taken relative to the beaker root. Scale divides per axis, so a lossy
            // scale of 2 under a root of 0.5 becomes 4.
            copy.transform.localPosition = beaker.transform.InverseTransformPoint(renderer.transform.position);
            copy.transform.localRotation = Quaternion.Inverse(beaker.transform.rotation) * renderer.transform.rotation;
            var parentScale = beaker.transform.lossyScale;
            copy.transform.localScale = Vector3.Scale(renderer.transform.lossyScale,
                new Vector3(1 / parentScale.x, 1 / parentScale.y, 1 / parentScale.z));
            copy.AddComponent<MeshFilter>().sharedMesh = mesh;
            copy.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
        }
    }
}

/// <summary>Native merged-pool query boundary; retained caches are never enumerated.</summary>
[HarmonyLib.HarmonyPatch(typeof(TrashManager), nameof(TrashManager.GetTrashPrefab), new Type[] { typeof(string) })]
internal static class RefineryBeakerWasteLookup
{
    // Other IDs pass straight through to the native lookup.
    private static void Prefix(TrashManager __instance, string __0)
    {
        if (__0 == RefineryBeakerWaste.BeakerId || __0 == RefineryBeakerWaste.FlaskId)
            RefineryBeakerWaste.Ensure(__instance, __0 == RefineryBeakerWaste.FlaskId);
    }
}
