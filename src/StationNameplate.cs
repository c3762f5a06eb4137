/*
 * Loads a nameplate model for a station from StationNameplates/<name>.glb under the given parent,
 * names it, offsets it and moves all its children onto the parent's layer. On any failure the
 * partial asset is disposed, a warning is logged and false is returned. A name that failed once is
 * kept in a static set and not tried again.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateVo;

internal static class StationNameplate
{
    private static readonly HashSet<string> Unavailable = [];

    internal static bool TryCreate(Transform parent, string name, Vector3 offset, out ReGeneAsset asset)
    {
        asset = null!;
        if (Unavailable.Contains(name)) return false;
        try
        {
            asset = new ReGeneAsset("StationNameplates/" + name + ".glb", parent);
            asset.Root.name = "StationNameplate_" + name;
            asset.Root.transform.localPosition = offset;
            foreach (var tr in asset.Root.GetComponentsInChildren<Transform>(true))
                tr.gameObject.layer = parent.gameObject.layer;
            return true;
        }
        catch (System.Exception ex)
        {
            asset?.Dispose();
            asset = null!;
            Unavailable.Add(name);
            BrateVoMod.Log.Warning("Engraved placard unavailable for " + name + ": " + ex.Message +
                                     ". Legacy lettering stays hidden.");
            return false;
        }
    }
}
