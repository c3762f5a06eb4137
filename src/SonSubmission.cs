/*
 * Immutable records: one describes a selectable prototype priced in whole cents, the other pairs a
 * recipe key with a name.
 */
namespace BrateVo;

/// <summary>
/// StartingSalePriceCents is optional and stays null unless a caller passes a value.
/// </summary>
internal sealed record SonPrototypeChoice(
    string Key,
    string ItemId,
    string Name,
    StrainKind Kind,
    UnityEngine.Sprite Icon,
    string[] Effects,
    long UnitPriceCents,
    long? StartingSalePriceCents = null);

internal sealed record SonSubmission(string RecipeKey, string Name);
