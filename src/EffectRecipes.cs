/*
 * Computes the effects of a product mixed with a sequence of ingredients, applying each
 * ingredient's properties one at a time through the game's mix calculator. Normalize runs after
 * every mix step, so the running list never holds a duplicate effect ID.
 */
using System;
using System.IO;
using Il2CppScheduleOne.Effects;

namespace BrateVo;
using Il2CppSystem.Collections.Generic;

static class EffectRecipes
{
    /// <summary>
    /// Keeps the first effect for each ID in order and drops later repeats, e.g. [A, B, A] gives
    /// [A, B]; a null effect or empty ID throws instead of being skipped.
    /// </summary>
    internal static List<Effect> Normalize(List<Effect> source)
    {
        var result = new List<Effect>();
        var ids = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        var values = source.GetEnumerator();
        while (values.MoveNext())
        {
            var effect = values.Current;
            if (effect == null || string.IsNullOrEmpty(effect.ID))
                throw new InvalidDataException("Mixture has an invalid effect.");
            if (ids.Add(effect.ID))
                result.Add(effect);
        }
        return result;
    }

    internal static List<Effect> Evaluate(Il2CppScheduleOne.Product.ProductDefinition source, System.Collections.Generic.IEnumerable<string> ingredients)
    {
        // Starts from the product's own properties.
        var result = Normalize(source.Properties);
        foreach (var id in ingredients)
        {
            // Every ingredient ID must resolve to a property item, or the whole evaluation throws.
            var product = GeneticsItems.Get(id).TryCast<Il2CppScheduleOne.Product.PropertyItemDefinition>() ??
                          throw new InvalidOperationException(id + " is not a mixing ingredient.");
            var properties = product.Properties.GetEnumerator();
            while (properties.MoveNext())
                result = Normalize(EffectMixCalculator.MixProperties(
                    result, properties.Current, source.DrugType));
        }
        return result;
    }
}
