/*
 * Swaps the liquid materials under a root object for per-instance clones, so tinting them leaves
 * the shared source materials untouched. The constructor picks renderers by their parent's name,
 * using the output or the input name test. It clones each distinct source material once and
 * records that material's starting colour. Set then pushes one colour to every clone, or brings
 * back the recorded colours, and Dispose destroys the clones.
 */
using UnityEngine;

namespace BrateVo;

/// <summary>Renderer-only tint of a cloned refinery liquid, inputs or output. Works on cloned materials,
/// never the source ones; without a colour the original colour comes back with its alpha capped.</summary>
internal sealed class RefineryInputTint : IDisposable
{
    private sealed record Tint(Material Material, Color Color);
    private readonly List<Tint> _materials = [];
    private Color? _color;

    internal RefineryInputTint(GameObject root, bool output = false)
    {
        // Keyed by source material, so a material used by several renderers gets one clone and one
        // recorded colour.
        var clones = new Dictionary<Material, Material>();
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            // A renderer without a parent gets an empty role, which fails both name tests and is
            // skipped.
            var role = renderer.transform.parent?.name ?? "";
            if (output ? !OutputNode(role) : !InputNode(role)) continue;
            // The getter hands back an array copy, so the swapped clones only reach the renderer
            // when the array is assigned back below.
            var materials = renderer.sharedMaterials;
            for (var i = 0; i < materials.Length; i++)
            {
                var source = materials[i];
                if (!clones.TryGetValue(source, out var clone))
                {
                    clone = new Material(source);
                    clones.Add(source, clone);
                    _materials.Add(new Tint(clone, source.color));
                }
                materials[i] = clone;
            }
            renderer.sharedMaterials = materials;
        }
    }

    internal static bool InputNode(string name) =>
        name.EndsWith("_Round_Flask_Contents", StringComparison.Ordinal)
        || name.EndsWith("_Conical_Flask_Contents", StringComparison.Ordinal)
        || name.EndsWith("_Ripple_Conical", StringComparison.Ordinal)
        || new[] { "_PourMeth_", "_Liquid_Core_Spiral_Condenser_", "_Liquid_Core_Coil_To_Flask_",
            "_Flow_Spiral_Condenser_", "_Flow_Coil_To_Flask_", "_Drip_Conical_" }
            .Any(role => name.Contains(role, StringComparison.Ordinal));

    internal static bool OutputNode(string name) =>
        name.EndsWith("_Receiver_Beaker_Contents", StringComparison.Ordinal)
        || name.EndsWith("_Ripple_Receiver", StringComparison.Ordinal)
        || name.Contains("_Liquid_Core_Distillation_Arm_", StringComparison.Ordinal)
        || name.Contains("_Flow_Distillation_Arm_", StringComparison.Ordinal)
        || name.Contains("_Drip_Receiver_", StringComparison.Ordinal);

    internal void Set(Color? color)
    {
        // Because _color starts null, a first Set(null) returns here, and the clones keep their
        // source colour with its full alpha.
        if (_color == color) return;
        _color = color;
        foreach (var tint in _materials)
        {
            var target = color ?? tint.Color;
            // An alpha of 1 becomes 90/255, about 0.353; an alpha already below that stays as it
            // is.
            if (color == null) target.a = Math.Min(target.a, 90f / 255f);
            RefineryLiquidColors.Apply(tint.Material, target);
        }
    }

    public void Dispose()
    {
        foreach (var tint in _materials) UnityEngine.Object.Destroy(tint.Material);
        // Clearing the list makes a second Dispose, or a later Set, touch nothing.
        _materials.Clear();
    }
}
