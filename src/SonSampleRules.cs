/*
 * Defines how many prototype samples each strain kind consumes per pickup, how a stack is checked
 * against that, and how lock flags are lifted around a write.
 */
namespace BrateVo;

internal static class SonSampleRules
{
    /// <summary>
    /// Spores need two; other kinds need one. A negative value cast to uint becomes huge and
    /// throws.
    /// </summary>
    internal static int Required(StrainKind kind) => kind switch
    {
        StrainKind.Seed => 1,
        StrainKind.Clone => 1,
        StrainKind.Spores => 2,
        _ when (uint)kind <= 2 => 1,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    internal static int Remaining(StrainKind kind, int available)
    {
        var required = Required(kind);
        if (available < required) throw new InvalidOperationException(kind == StrainKind.Spores
            ? ModText.T("Place two matching spore prototype syringes in one stack, then deposit them together.")
            : ModText.T("A prototype is required for this pickup."));
        // Example: Spores with 5 available leaves 3; with 1 available it throws the spore-stack
        // message.
        return available - required;
    }

    /// <summary>
    /// For Spores, a receipt of either 1 or 2 is accepted.
    /// </summary>
    internal static bool ValidReceipt(StrainKind kind, int quantity)
        => quantity == Required(kind) || kind == StrainKind.Spores && quantity == 1;

    internal static void WriteReserved(bool addLocked, bool removalLocked, Action<bool, bool> setLocks, Action write)
    {
        // Both locks are cleared for the write and restored to the given values in finally, even
        // if the write throws.
        try { setLocks(false, false); write(); }
        finally { setLocks(addLocked, removalLocked); }
    }
}
