using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateVo
{
    // Pure policy for the Crank-O-Nator's flasks: a prototype before SON registration, a cookable flask after.
    public static class MethMixerItemRules
    {
        /// <summary>
        /// For a strain key "k" this is "k.methprototype", and RegisteredId gives "k.methflask".
        /// </summary>
        public static string PrototypeId(StrainRecord strain) => strain.Key + ".methprototype";

        public static string RegisteredId(StrainRecord strain) => strain.Key + ".methflask";

        public static bool IsMixedMeth(StrainRecord strain) =>
            strain != null && strain.Kind == StrainKind.Meth && strain.Ingredients.Length > 0;

        /// <summary>
        /// Without a record, any id with the "strainonator." prefix and the prototype suffix
        /// matches. With a record, only its exact prototype id matches.
        /// </summary>
        public static bool IsPrototype(string id, StrainRecord? record = null) =>
            id != null && (record == null
                ? id.StartsWith("strainonator.", StringComparison.Ordinal) && id.EndsWith(".methprototype", StringComparison.Ordinal)
                : IsMixedMeth(record) && id == PrototypeId(record));

        // A mixed flask of this save goes back into the mixer as its input.
        public static bool TryInput(IEnumerable<StrainRecord> strains, string id, out StrainRecord record)
        {
            // The first matching strain wins. With no match, record is null and the result is
            // false.
            record = strains.FirstOrDefault(s => IsMixedMeth(s) && (id == PrototypeId(s) || id == RegisteredId(s)));
            return record != null;
        }

        // Only the registered flask of a registered strain cooks into its product.
        public static bool CanCook(string flaskId, StrainRecord strain, bool registered) =>
            registered && IsMixedMeth(strain) && flaskId == RegisteredId(strain);
    }
}
