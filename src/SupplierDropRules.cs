/*
 * Pure rules with no game objects: the strain family a supplier accepts, a registered product's
 * price, how the fee is split across cash stacks, and the product noun used in replies.
 */
namespace BrateVo;

internal static class SupplierDropRules
{
    internal static StrainKind? Family(bool salvador, bool phil, IEnumerable<StrainKind> catalogKinds)
    {
        if (salvador) return StrainKind.Coca;
        if (phil) return StrainKind.Spores;
        var kinds = catalogKinds.Distinct().ToArray();
        // The catalog decides only when it holds exactly one kind: {Weed, Weed} gives Weed, while
        // {Weed, Coca} or no kinds give null.
        return kinds.Length == 1 ? kinds[0] : null;
    }

    /// <summary>
    /// Meth starts at 110 and others at 50, plus 8 per ingredient for Weed or Coca and 10
    /// otherwise. Coca with 3 ingredients gives 74, and Meth with 2 gives 130.
    /// </summary>
    internal static float Price(StrainRecord strain) => (strain.Kind == StrainKind.Meth ? 110 : 50) +
        strain.Ingredients.Length * (strain.Kind is StrainKind.Weed or StrainKind.Coca ? 8 : 10);

    internal static float[] DeductCash(IReadOnlyList<float> balances)
    {
        // The sum is taken as double. Non-finite or negative stacks, or a short total, are refused
        // before any split.
        if (balances.Any(b => !float.IsFinite(b) || b < 0) || balances.Sum(b => (double)b) < StrainRules.RegistrationFee)
            throw new InvalidOperationException(ModText.T("Put $500 cash in this supplier's drop box."));
        var result = balances.ToArray();
        var remaining = StrainRules.RegistrationFee;
        // Greedy in slot order. With a fee of 500, [300, 400] becomes [0, 200].
        for (var i = 0; i < result.Length && remaining > 0; i++)
        {
            var used = Math.Min(result[i], remaining);
            result[i] -= used;
            remaining -= used;
        }
        if (remaining != 0) throw new InvalidOperationException(ModText.T("Could not reserve the registration fee."));
        // The amount taken is recomputed in double and rounded to cents. Float subtraction on
        // large stacks can fall off the fee, and that split is refused.
        if (Math.Round(balances.Select((balance, index) => (double)balance - result[index]).Sum(), 2, MidpointRounding.AwayFromZero) != StrainRules.RegistrationFee)
            throw new InvalidOperationException(ModText.T("This deposit cannot pay exactly $500 at native cash precision. Use smaller cash stacks."));
        return result;
    }

    /// <summary>
    /// Any kind outside the four listed throws ArgumentOutOfRangeException.
    /// </summary>
    internal static string Product(StrainKind kind) => kind switch
    {
        StrainKind.Weed => ModText.T("custom weed seed"),
        StrainKind.Coca => ModText.T("custom coca seed"),
        StrainKind.Meth => ModText.T("custom pseudo"),
        StrainKind.Spores => ModText.T("custom spore syringe"),
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };
}
