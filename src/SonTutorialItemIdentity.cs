using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.ItemFramework;

namespace BrateVo;

/// <summary>
/// Maps a meth item id back to the strain route key it was produced from.
/// </summary>
internal static class SonTutorialItemIdentity
{
    internal static string CanonicalMeth(string id, string strainKey)
    {
        // Ids with no quality, or matching no route, come back unchanged.
        int quality = HeavenlyMethRules.QualityForId(id);
        if (quality < 0) return id;
        string route = strainKey + ".product";
        if (id == HeavenlyMethRules.ProductId(route, quality)) return route;
        // Refined forms are matched by base id, not product id.
        foreach (string suffix in new[] { ".liquid", ".methflask" })
        {
            string refined = strainKey + suffix;
            if (id == HeavenlyMethRules.BaseId(refined, quality)) return refined;
        }
        return id;
    }
}
