/*
 * Picks an optional requirement note for a store item row and sizes the row to fit it. RowHeight
 * takes Note's result, adding height only when a note exists.
 */
using System.Globalization;
namespace BrateVo;

internal static class SonStoreRequirements {
    internal const int NoteFontSize = 12;
    internal const float NoteHeight = 18.0f;
    internal const float BaseRowHeight = 78.0f;
    /// <summary>
    /// Rules are checked in order and the first match wins, so a registered spore strain gets the
    /// fixed two-per-run text even when it is also a mixing ingredient.
    /// </summary>
    internal static string? Note(string itemId, StrainKind category, bool registeredStrain,
        bool mixingIngredient, bool allProducts, int requiredPerRun = 1) {
        if (itemId == "strainonator.emptyseedvial" &&
            (allProducts || category is StrainKind.Weed or StrainKind.Cocaine)) {
            return ModText.T("Seed strains: 2 vials");
        }
        if (category == StrainKind.Spores &&
            (registeredStrain || itemId == "sporesyringe")) {
            return ModText.T("Spore mixing: 2 per run");
        }
        if (mixingIngredient && (allProducts || category == StrainKind.Spores)) {
            return ModText.T("Spore mixing: ") +
                SporeChamberRules.IngredientCost.ToString(CultureInfo.InvariantCulture) + ModText.T(" per run");
        }
        // With the default requiredPerRun of 1, meth gets no note.
        return registeredStrain && category == StrainKind.Meth && requiredPerRun > 1
            ? ModText.T("Meth cooking: ") + requiredPerRun.ToString(CultureInfo.InvariantCulture) + ModText.T(" per run")
            : null;
    }
    /// <summary>
    /// With a note: 78 + 18 + 1 = 97; without: 78.
    /// </summary>
    internal static float RowHeight(string? note) =>
        BaseRowHeight + (note is null ? 0.0f : NoteHeight + 1.0f);
}
