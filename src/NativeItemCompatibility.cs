using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateVo;

internal static class NativeItemCompatibility
{
    /// <summary>Accepts a substitute only when its donor base item is accepted.</summary>
    internal static bool AcceptsSubstitute(bool whitelist, IEnumerable<string> accepted,
        string itemId, IReadOnlyDictionary<string, string> donors) =>
        whitelist && donors.TryGetValue(itemId, out var base_) &&
        accepted.Contains(base_, StringComparer.Ordinal);

    /// <summary>Lists stock spore syringes plus active custom ones whose base is present, each once.</summary>
    internal static string[] SporeSyringes(IEnumerable<string> existing,
        IEnumerable<(string Strain, string Base)> active)
    {
        // Existing custom entries are dropped so only active ones are re-added below.
        var ordinary = existing
            .Where(id => !id.StartsWith("strainonator.", StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal).ToArray();
        // Bases are checked against stock ids only, so a custom strain never counts as another's
        // base.
        var validBases = ordinary.ToHashSet(StringComparer.Ordinal);
        // Stock ids come first in input order; repeated strains appear once.
        return ordinary
            .Concat(active.Where(s => validBases.Contains(s.Base)).Select(s => s.Strain))
            .Distinct(StringComparer.Ordinal).ToArray();
    }
}
