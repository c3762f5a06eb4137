using System;

namespace BrateVo
{
    /// <summary>Pure policy for the Heisenberg-O-Nator: one quality level up per pass, one Cellurator per unit.</summary>
    public static class MethFiltrationRules
    {
        public const int Heavenly = 4;

        /// <summary>
        /// Qualities 0 to 3 can improve. Heavenly (4) and negative values cannot.
        /// </summary>
        public static bool CanImprove(int quality) => quality >= 0 && quality < Heavenly;

        public static int Improve(int quality)
        {
            if (!CanImprove(quality))
                throw new ArgumentOutOfRangeException(nameof(quality));
            return quality + 1;
        }

        /// <summary>
        /// The result is limited by input, reagent and mixer capacity, and never negative: 10, 6
        /// and 8 give 6.
        /// </summary>
        public static int BatchQuantity(int input, int reagent, int maxMix) =>
            Math.Max(0, Math.Min(input, Math.Min(reagent, maxMix)));
    }
}
