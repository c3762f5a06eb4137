/*
 * Holds the pure rules for native genetics mixing: batch and output sizes, when two normal full
 * syringes of the same base count as breeding, which record a mix produces, when the player must
 * name it, and whether output fits a slot. Next and SavedResult both go through Resolve, which
 * validates the source and then picks breeding, the legacy passthrough or an appended ingredient.
 * SavedResult keeps the source name and turns on the legacy case. NeedsNaming and ConfirmName
 * share the SporeBaseNamed flag, so a base spore asks for a name only once.
 */
namespace BrateVo;

public static class NativeMixRules
{
    public const int InitialPseudoQuality = 0;
    public const bool InstantMixing = true;
    /// <summary>
    /// Takes the smaller of input and ingredient, caps it at maximum, and never goes below zero;
    /// input 5, ingredient 3, maximum 10 gives 3, and maximum -2 gives 0.
    /// </summary>
    public static int Quantity(int input, int ingredient, int maximum) => Math.Max(0, Math.Min(Math.Min(input, ingredient), maximum));

    /// <summary>
    /// True only for a spore record with no ingredients, two full normal syringes, a base id not
    /// starting with "strainonator.", and an ingredient id equal to that base id.
    /// </summary>
    public static bool Breeding(StrainRecord source, string ingredient, bool customInput, bool fullSyringe, bool secondFullSyringe) =>
        source.Kind == StrainKind.Spores && source.Ingredients.Length == 0 && !customInput && fullSyringe && secondFullSyringe &&
        !source.BaseId.StartsWith("strainonator.", StringComparison.Ordinal) && ingredient == source.BaseId;

    /// <summary>
    /// Breeding caps a batch at one cycle, so input 5, ingredient 5, maximum 10 gives 1.
    /// </summary>
    public static int BatchQuantity(int input, int ingredient, int maximum, bool breeding) =>
        Quantity(input, ingredient, breeding ? Math.Min(1, maximum) : maximum);

    public static int OutputQuantity(int cycles, bool breeding)
    {
        // Multiplies in long so doubling a large cycle count cannot wrap; 3 cycles while breeding
        // gives 6, and zero or negative cycles throw.
        var result = (long)cycles * (breeding ? 2 : 1);
        if (result <= 0 || result > int.MaxValue)
            throw new InvalidOperationException(ModText.T("Invalid genetics batch size."));
        return (int)result;
    }

    /// <summary>
    /// Any result with no existing record needs a name, as does a base spore record whose existing
    /// entry has not been named yet.
    /// </summary>
    public static bool NeedsNaming(StrainRecord next, StrainRecord? existing) =>
        existing is null || (next.Kind == StrainKind.Spores && next.Ingredients.Length == 0 && !existing.SporeBaseNamed);

    public static bool CanReuseKnownName(bool stockBreeding, bool hasPropertyIngredient) =>
        !stockBreeding && hasPropertyIngredient;

    /// <summary>
    /// Once SporeBaseNamed is set it stays set, which is what stops NeedsNaming from asking again.
    /// </summary>
    public static StrainRecord ConfirmName(StrainRecord next, string name) => next with
    {
        Name = StrainRules.CleanName(name),
        SporeBaseNamed = next.SporeBaseNamed || (next.Kind == StrainKind.Spores && next.Ingredients.Length == 0)
    };

    public static StrainRecord Next(StrainRecord source, string ingredient, bool chamber, bool customInput,
        bool fullSyringe, bool mixingIngredient, string name, bool secondFullSyringe = false) =>
        Resolve(source, ingredient, chamber, customInput, fullSyringe, mixingIngredient, name, secondFullSyringe, false);

    public static StrainRecord SavedResult(StrainRecord source, string ingredient, bool chamber, bool customInput,
        bool fullSyringe, bool mixingIngredient, bool secondFullSyringe) =>
        Resolve(source, ingredient, chamber, customInput, fullSyringe, mixingIngredient,
            source.Name, secondFullSyringe, true);

    static StrainRecord Resolve(StrainRecord source, string ingredient, bool chamber, bool customInput,
        bool fullSyringe, bool mixingIngredient, string name, bool secondFullSyringe, bool legacy)
    {
        StrainRules.Validate(source);
        if (chamber)
        {
            if (source.Kind != StrainKind.Spores) throw new InvalidOperationException(ModText.T("Load a spore syringe."));
            // Breeding is checked before the legacy and general cases, so a matching same-base
            // pair never reaches the custom-syringe requirement.
            if (Breeding(source, ingredient, customInput, fullSyringe, secondFullSyringe))
            {
                // Breeding keeps the record as it is apart from the cleaned name; no ingredient is
                // appended.
                return source with { Name = StrainRules.CleanName(name) };
            }
            // Preserve records made before normal same-base genetics were enabled.
            if (legacy && !customInput && fullSyringe && source.Ingredients.Length == 0 &&
                !source.BaseId.StartsWith("strainonator.", StringComparison.Ordinal) &&
                ingredient == "strainonator.emptysyringe")
                return source;
            // Any other chamber mix needs a custom syringe, a full syringe and a mixing
            // ingredient, with no second full syringe.
            if (!customInput || !fullSyringe || !mixingIngredient || secondFullSyringe)
                throw new InvalidOperationException(ModText.T("Use two normal full syringes of the same base, or a custom syringe with one ingredient."));
        }
        else if (!customInput || source.Kind == StrainKind.Spores || !mixingIngredient)
            throw new InvalidOperationException(ModText.T("Use a male/custom seed or pseudo with one ingredient."));
        // Both the chamber custom-syringe path and the seed or pseudo path end here with the
        // ingredient appended under the given name.
        return StrainRules.Append(source, ingredient, name);
    }

    public static bool OutputFits(bool locked, bool playerAddLocked, int existing, int produced, int limit, bool compatible)
    {
        // The sum is taken in long to avoid overflow; existing 8, produced 3, limit 10 gives
        // false.
        return !locked && compatible && existing >= 0 && produced > 0 && limit > 0 && (long)existing + produced <= limit;
    }
}
