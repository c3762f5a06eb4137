/*
 * Font sizes, slot width and localized labels for station panels.
 */
namespace BrateVo;

internal static class StationTextRules
{
    internal const int TitleSize = 24;
    internal const int BodySize = 16;
    internal const int SlotWidth = 110;
    internal static string SporeProduct(bool custom) => custom ? ModText.T("Custom Syringe") : ModText.T("Full Syringe");
    internal static string SporeMixer(bool custom, bool legacyTransfer = false) =>
        custom ? ModText.T("Mixer") : legacyTransfer ? ModText.T("Empty Syringe") : ModText.T("Full Syringe");

    /// <summary>
    /// Only the "Preview: x" prefix is translated. For example, Meth, "Blue" and 3 give the prefix
    /// followed by "3 Blue Pseudo"; Spores ends in Syringe and every other kind in Seed.
    /// </summary>
    internal static string MixPreview(StrainKind kind, string name, int produced) => ModText.T("Preview: x") + produced + $" {name}" + kind switch
    {
        StrainKind.Spores => " Syringe",
        StrainKind.Meth => " Pseudo",
        _ => " Seed"
    };
}
