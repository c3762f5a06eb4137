using Il2CppInterop.Runtime;
using Il2CppScheduleOne.StationFramework;
using UnityEngine;

namespace BrateVo;

// The donors are the source's mesh and skinned renderers that lie outside
// the bottle.
internal sealed class ReGenePourGraphics
{
    private readonly PourableModule _source;
    private readonly Transform _liquid;
    private readonly Vector3 _fullScale;
    private readonly Renderer[] _donor;

    internal ReGenePourGraphics(PourableModule source, Transform bottle, Transform liquid)
    {
        _source = source;
        _liquid = liquid;
        _fullScale = liquid.localScale;
        // Inactive children are included, and anything under the bottle is skipped so that hiding
        // donors never hides the bottle or its liquid.
        _donor = [.. source.Draggable.GetComponentsInChildren<Renderer>(true).ToArray()
            .Where(r => !r.transform.IsChildOf(bottle) && (r.TryCast<MeshRenderer>() != null ||
                    r.TryCast<SkinnedMeshRenderer>() != null))];
    }

    // The native vessel stays hidden behind the bottle; the bottle's liquid drains as the reagent is poured.
    internal void Refresh(float poured)
    {
        foreach (var renderer in _donor)
            if (renderer != null && renderer.enabled) renderer.enabled = false;
        if (_liquid == null) return;
        // A non-finite amount counts as fully poured. Poured 0.25 leaves 0.75 of the full Y scale,
        // and values past 1 leave nothing.
        float left = 1f - Mathf.Clamp01(float.IsFinite(poured) ? poured : 1f);
        _liquid.localScale = new Vector3(_fullScale.x, _fullScale.y * left, _fullScale.z);
        _liquid.gameObject.SetActive(left > 0f);
    }
}
