/*
 * Tints a head's mesh renderers cyan by swapping their shared materials between saved originals
 * and tinted copies. Construction copies every material of every renderer under the head,
 * including inactive ones. Set switches the arrays, and Dispose restores the originals before
 * destroying the copies.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BrateVo;

// Cyan highlight. Every material is a copy, and the copies are released on
// Dispose.
internal sealed class ReGenePlungerHighlight : IDisposable
{
    private readonly List<Binding> _bindings = [];
    private readonly List<Material> _copies = [];
    private bool _active;
    private bool _disposed;
    internal ReGenePlungerHighlight(Transform head)
    {
        foreach (MeshRenderer renderer in head.GetComponentsInChildren<MeshRenderer>(true))
        {
            // A separate array, so the untinted set can be reassigned later.
            Material[] original = renderer.sharedMaterials.ToArray();
            Material[] highlight = new Material[original.Length];
            for (int i = 0; i < original.Length; i++)
            {
                Material copy = new(original[i]);
                _copies.Add(copy);
                highlight[i] = copy;
                // Alpha comes from the original, so transparent materials stay transparent.
                Color color = new(.25f, .85f, 1f, original[i].color.a);
                // Sets whichever color property the shader has, covering shaders that use either
                // name.
                if (copy.HasProperty("_Color")) copy.SetColor("_Color", color);
                if (copy.HasProperty("_BaseColor")) copy.SetColor("_BaseColor", color);
                if (copy.HasProperty("_EmissionColor"))
                {
                    // The emission color shows only while this keyword is enabled.
                    copy.EnableKeyword("_EMISSION");
                    copy.SetColor("_EmissionColor", new(.2f, .68f, .8f));
                }
            }
            _bindings.Add(new(renderer, original, highlight));
        }
    }

    internal void Set(bool active)
    {
        // Repeated states and calls after Dispose touch no renderer.
        if (_disposed || _active == active) return;
        foreach (Binding b in _bindings)
            if (b.Renderer != null)
                b.Renderer.sharedMaterials = active ? b.Highlight : b.Original;
        _active = active;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Restores the originals before the copies are destroyed, so no renderer is left holding
        // destroyed materials.
        Set(false);
        foreach (Material copy in _copies) UnityEngine.Object.Destroy(copy);
        _copies.Clear();
        _bindings.Clear();
        // Set last, because Set(false) above returns early once this is true.
        _disposed = true;
    }

    private sealed record Binding(MeshRenderer Renderer, Material[] Original, Material[] Highlight);
}
