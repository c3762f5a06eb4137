/*
 * Validates a request to start a seed-regeneration cycle, turns it into a fixed plan, and reports
 * how far a cycle has run. Finish checks the settings, input kind, base id, stock counts and
 * ingredient order before building the plan; Progress maps elapsed time onto 0..1 against a
 * duration such as the plan's ProcessingSeconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateVo;

public sealed record ReGeneRecipePlan(StrainKind Kind, string BaseId, string[] OrderedIngredients, int SeedVials,
        int EmptyVials, int MaryJane, int Prototypes, double ProcessingSeconds);

public static class ReGeneRules
{
    // A prepared supplier seed is the sole input; prototypes can never restart a cycle.
    public static ReGeneRecipePlan Finish(ReGeneInputKind input, string baseId, IEnumerable<string> orderedIngredients,
            int seedVials, int emptyVials, int maryJane, SonSettings settings)
    {
        settings.Validate();
        if (input is not (ReGeneInputKind.PreparedWeedSeedVial or ReGeneInputKind.PreparedCocaSeedVial))
            throw new InvalidOperationException(ModText.T("Only a prepared supplier seed vial may start a cycle; prototypes cannot be reinserted."));
        if (string.IsNullOrWhiteSpace(baseId) || baseId.Length > 128)
            throw new ArgumentException(ModText.T("A known supplier seed base is required."), nameof(baseId));
        if (seedVials < 1 || emptyVials < 1 || maryJane < 1)
            throw new InvalidOperationException(ModText.T("A prepared seed vial, empty custom vial and Mary Jane or Snowcap are required."));
        ArgumentNullException.ThrowIfNull(orderedIngredients);
        // Taking at most 17 stops the enumeration early but still lets the length check below
        // reject a list longer than 16.
        string[] recipe = orderedIngredients.Take(17).ToArray();
        if (recipe.Length is < 1 or > 16 || recipe.Any(id => string.IsNullOrWhiteSpace(id) || id.Length > 128))
            throw new ArgumentException(ModText.T("Add 1..16 known mixing ingredients in the desired order."), nameof(orderedIngredients));
        // A weed seed vial yields a Regular strain and a coca seed vial a Rare one; the plan
        // records one of each input and one prototype, even when larger counts were supplied.
        return new(input == ReGeneInputKind.PreparedWeedSeedVial ? StrainKind.Regular : StrainKind.Rare,
            baseId, recipe, 1, 1, 1, 1, settings.ReGeneProcessingSeconds);
    }

    public static double Progress(double elapsedSeconds, double durationSeconds)
    {
        if (!double.IsFinite(elapsedSeconds) || !double.IsFinite(durationSeconds) ||
            elapsedSeconds < 0 || durationSeconds <= 0)
            throw new ArgumentOutOfRangeException(nameof(elapsedSeconds));
        // Overrun is clamped, so 90 seconds into a 60-second cycle reports 1, not 1.5.
        return Math.Clamp(elapsedSeconds / durationSeconds, 0, 1);
    }
}
