/*
 * Builds a free-standing copy of a beaker's static liquid mesh under a display transform, tinted
 * in a given color. Tinted materials live across scenes, keyed by definition id and color, so each
 * pair is cloned only once.
 */
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Product;
using UnityEngine;

namespace BrateVo;

// The liquid of a beaker staged on the refinery table, copied from its stored model in the input's color.
static class RefineryStagedLiquid
{
    static readonly Dictionary<(string, Color), Material> Materials = new();

    internal static bool TryCreate(LiquidMethDefinition definition, LiquidMethVisuals visual, Transform storedRoot, Transform displayRoot, Color color)
    {
        var source = visual?.StaticLiquidMesh;
        var mesh = source?.GetComponent<MeshFilter>()?.sharedMesh;
        if (source == null || mesh == null || source.sharedMaterial == null) return false;
        // A cached material that Unity has destroyed compares equal to null, so it is cloned and
        // cached again.
        if (!Materials.TryGetValue((definition.ID, color), out var material) || material == null)
        {
            material = new Material(source.sharedMaterial) { name = "Staged_" + definition.ID };
            RefineryLiquidColors.Apply(material, color);
            UnityEngine.Object.DontDestroyOnLoad(material);
            Materials[(definition.ID, color)] = material;
        }
        var copy = new GameObject(source.name);
        copy.transform.SetParent(displayRoot, false);
        // Position and rotation are taken relative to the stored model's root, so the copy sits in
        // the same place under the display root; scale copies the source's world scale.
        copy.transform.localPosition = storedRoot.InverseTransformPoint(source.transform.position);
        copy.transform.localRotation = Quaternion.Inverse(storedRoot.rotation) * source.transform.rotation;
        copy.transform.localScale = source.transform.lossyScale;
        copy.AddComponent<MeshFilter>().sharedMesh = mesh;
        copy.AddComponent<MeshRenderer>().sharedMaterial = material;
        return true;
    }
}
