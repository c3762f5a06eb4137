/*
 * Builds a standalone copy of an item's visible model, scaled so its largest edge equals a
 * requested length and centred on its parent. CopyHierarchy first mirrors the whole transform tree
 * and fills a map from source instance IDs to the copies, and every later parent and bone lookup
 * goes through that map. Create then picks which renderers to copy, rebuilds each one on its
 * copied node, and gathers their corners in root space to scale and offset the root. Any failure
 * destroys the partial copy and rethrows.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DefinitionBase = Il2CppScheduleOne.ItemFramework.ItemDefinition;
using Bounds = UnityEngine.Bounds;
using GameObject = UnityEngine.GameObject;
using Material = UnityEngine.Material;
using MaterialPropertyBlock = UnityEngine.MaterialPropertyBlock;
using Mesh = UnityEngine.Mesh;
using Collections = Il2CppInterop.Runtime.InteropTypes.Arrays;
using Matrix4x4 = UnityEngine.Matrix4x4;
using MeshFilter = UnityEngine.MeshFilter;
using MeshRenderer = UnityEngine.MeshRenderer;
using Renderer = UnityEngine.Renderer;
using SkinnedMeshRenderer = UnityEngine.SkinnedMeshRenderer;
using StoredItem = Il2CppScheduleOne.Storage.StoredItem;
using StorableItemDefinition = Il2CppScheduleOne.ItemFramework.StorableItemDefinition;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;
using ProductItem = Il2CppScheduleOne.Product.ProductDefinition;

namespace BrateVo;

static class ProcessorIngredientGraphics
{
  internal static GameObject Create(Transform source, Transform? parent, float size)
  {
    var root = new GameObject("Processor_IngredientGraphics");
    root.transform.SetParent(parent, false);
    try
    {
      var map = new Dictionary<int, Transform>();
      // The copy of source sits at the root's origin, so source's own local offset is dropped
      // while its rotation and scale are kept.
      CopyHierarchy(source, root.transform, map).localPosition = Vector3.zero;
      // Only the first LOD level that has geometry is copied.
      var lod = new HashSet<int>();
      var selected = new HashSet<int>();
      foreach (var group in source.GetComponentsInChildren<UnityEngine.LODGroup>(true))
      {
        bool found = false;
        foreach (var level in group.GetLODs())
        {
          bool has = false;
          foreach (var r in level.renderers)
          {
            if (r == null) continue;
            lod.Add(r.GetInstanceID());
            if (MeshOf(r) != null)
            {
              has = true;
              if (!found) selected.Add(r.GetInstanceID());
            }
          }
          if (has) found = true;
        }
      }
      Bounds? bounds = null;
      foreach (var renderer in source.GetComponentsInChildren<Renderer>(true))
      {
        // A renderer is skipped when it is disabled, when it or an ancestor below source is
        // inactive, or when it sits in an LOD level that was not selected.
        if (!renderer.enabled || !Visible(renderer.transform, source) ||
            lod.Contains(renderer.GetInstanceID()) && !selected.Contains(renderer.GetInstanceID())) continue;
        var mesh = MeshOf(renderer);
        if (mesh == null) continue;
        var parentNode = map[renderer.transform.GetInstanceID()];
        Renderer created;
        Bounds localBounds;
        Transform boundsNode = parentNode;
        if (renderer.TryCast<SkinnedMeshRenderer>() is { } skinned)
        {
          var copy = parentNode.gameObject.AddComponent<SkinnedMeshRenderer>();
          copy.sharedMesh = mesh;
          // Bones are remapped so the skin deforms against the copied skeleton; a bone outside
          // source has no map entry, and the lookup throws into the catch below.
          copy.bones = skinned.bones.Select(b => b == null ? null! : map[b.GetInstanceID()]).ToArray();
          copy.rootBone = skinned.rootBone == null ? null : map[skinned.rootBone.GetInstanceID()];
          copy.localBounds = skinned.localBounds;
          copy.quality = skinned.quality;
          copy.updateWhenOffscreen = true;
          for (int i = 0; i < mesh.blendShapeCount; i++) copy.SetBlendShapeWeight(i, skinned.GetBlendShapeWeight(i));
          created = copy;
          localBounds = skinned.localBounds;
          // Skinned local bounds are given in the root bone's space, so the corners are
          // transformed from that node.
          if (skinned.rootBone != null) boundsNode = map[skinned.rootBone.GetInstanceID()];
        }
        else
        {
          parentNode.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
          created = parentNode.gameObject.AddComponent<MeshRenderer>();
          localBounds = mesh.bounds;
        }
        created.sharedMaterials = renderer.sharedMaterials;
        created.shadowCastingMode = renderer.shadowCastingMode;
        created.receiveShadows = renderer.receiveShadows;
        created.lightProbeUsage = renderer.lightProbeUsage;
        created.reflectionProbeUsage = renderer.reflectionProbeUsage;
        created.sortingLayerID = renderer.sortingLayerID;
        created.sortingOrder = renderer.sortingOrder;
        // The renderer-wide block is copied first, then each per-material block that holds values;
        // Clear keeps one slot's values out of the next read.
        if (renderer.HasPropertyBlock())
        {
          var block = new MaterialPropertyBlock();
          renderer.GetPropertyBlock(block);
          created.SetPropertyBlock(block);
          for (int i = 0; i < renderer.sharedMaterials.Length; i++)
          {
            block.Clear();
            renderer.GetPropertyBlock(block, i);
            if (!block.isEmpty) created.SetPropertyBlock(block, i);
          }
        }
        // The root is still unscaled here, so the combined box is measured in unscaled root space.
        var local = root.transform.worldToLocalMatrix * boundsNode.localToWorldMatrix;
        for (int i = 0; i < 8; i++)
        {
          // Bits 0, 1 and 2 of i pick the sign on x, y and z, so the loop visits all eight
          // corners; i = 5 gives (+1, -1, +1).
          var p = local.MultiplyPoint3x4(localBounds.center + Vector3.Scale(localBounds.extents,
            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
          var box = bounds ?? new Bounds(p, Vector3.zero);
          box.Encapsulate(p);
          bounds = box;
        }
      }
      if (bounds is null) throw new InvalidDataException("Processor ingredient has no visible native geometry.");
      var nativeBounds = bounds.Value;
      float nativeSize = System.Math.Max(nativeBounds.size.x,
        System.Math.Max(nativeBounds.size.y, nativeBounds.size.z));
      if (!float.IsFinite(size) || size <= 0 || !float.IsFinite(nativeSize) || nativeSize <= 0 ||
          !float.IsFinite(nativeBounds.center.x) || !float.IsFinite(nativeBounds.center.y) ||
          !float.IsFinite(nativeBounds.center.z))
        throw new InvalidDataException("Processor ingredient has invalid native dimensions.");
      // With nativeSize 0.3 and size 0.075 the scale is 0.25, and a centre of (0, 0.1, 0) gives
      // localPosition (0, -0.025, 0), which puts the scaled centre on the parent's origin.
      root.transform.localScale = Vector3.one * (size / nativeSize);
      root.transform.localPosition = -nativeBounds.center * (size / nativeSize);
      return root;
    }
    catch
    {
      UnityEngine.Object.Destroy(root);
      throw;
    }
  }

  static Transform CopyHierarchy(Transform source, Transform? parent, Dictionary<int, Transform> map)
  {
    var copy = new GameObject(source.name).transform;
    copy.SetParent(parent, false);
    copy.localPosition = source.localPosition;
    copy.localRotation = source.localRotation;
    copy.localScale = source.localScale;
    // The top copy stays active whatever source's state is; only descendants mirror their own
    // activeSelf.
    if (map.Count > 0) copy.gameObject.SetActive(source.gameObject.activeSelf);
    map.Add(source.GetInstanceID(), copy);
    for (int i = 0; i < source.childCount; i++) CopyHierarchy(source.GetChild(i), copy, map);
    return copy;
  }

  /// <summary>
  /// Any renderer other than a skinned renderer or a MeshRenderer with a MeshFilter yields null and
  /// is never copied.
  /// </summary>
  static Mesh? MeshOf(Renderer renderer) =>
    renderer.TryCast<SkinnedMeshRenderer>() is { } skinned ? skinned.sharedMesh :
    renderer.TryCast<MeshRenderer>() is not null && renderer.GetComponent<MeshFilter>() is { } filter ? filter.sharedMesh :
    null;

  /// <summary>
  /// The walk stops before source, so source's own active flag never hides its renderers.
  /// </summary>
  static bool Visible(Transform node, Transform source)
  {
    for (var item = node; item != source && item != null; item = item.parent)
      if (!item.gameObject.activeSelf) return false;
    return true;
  }
}
