/*
 * Immutable records for a purchasable catalog entry (price in cents, optional icon, run
 * requirements) and for a named property choice.
 */
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Delivery;

namespace BrateVo;

internal sealed record SonCatalogItem(string ItemId, string Name, string Description, StrainKind Category, long UnitPriceCents,
    UnityEngine.Sprite? Icon, bool RegisteredStrain = false, bool MixingIngredient = false, int RequiredPerRun = 1);
internal sealed record SonPropertyChoice(string Id, string Name);
