// Stand-in for Il2CppScheduleOne.Effects.EffectMixCalculator: mixing an ingredient's effect into a product adds it once, up to the limit.
using Il2CppScheduleOne.Product;

namespace Il2CppScheduleOne.Effects
{
    public static class EffectMixCalculator
    {
        public const int MAX_PROPERTIES = 8;

        /// <summary>
        /// Only appends and ignores drugType; in the game, mixing can also transform existing
        /// effects.
        /// </summary>
        public static Il2CppSystem.Collections.Generic.List<Effect> MixProperties(Il2CppSystem.Collections.Generic.List<Effect> existingProperties, Effect newProperty, EDrugType drugType)
        {
            var result = new Il2CppSystem.Collections.Generic.List<Effect>();
            foreach (var property in existingProperties)
            {
                result.Add(property);
            }
            if (newProperty != null && result.Count < MAX_PROPERTIES && !result.ToArray().Any(p => p != null && p.ID == newProperty.ID))
            {
                result.Add(newProperty);
            }
            return result;
        }
    }
}
