/*
 * Track indexes each mixed meth strain by its prototype and its registered flask id. Allowed
 * refuses null, passes any untracked id, and passes a tracked one only when it is the registered
 * flask and the strain's key is in the saved registered set.
 */
using System;
using System.Collections.Generic;

namespace BrateVo
{
    // Crank-O-Nator flasks count as meth base only once their strain is registered with SON.
    internal static class MethMixerAccess
    {
        private static readonly Dictionary<string, StrainRecord> Items = new(StringComparer.Ordinal);

        internal static void Track(StrainRecord strain)
        {
            if (!MethMixerItemRules.IsMixedMeth(strain)) return;
            Items[MethMixerItemRules.PrototypeId(strain)] = strain;
            Items[MethMixerItemRules.RegisteredId(strain)] = strain;
        }

        internal static bool Allowed(string? id)
        {
            if (id == null) return false;
            if (!Items.TryGetValue(id, out var strain)) return true;
            return MethMixerItemRules.CanCook(id, strain, StrainPersistence.Data.Registered.Contains(strain.Key));
        }
    }
}
