/*
 * Matches capsule material names and derives RGB colors from a mixed flag and a quality level.
 */
namespace BrateVo
{
    internal static class PseudoAppearanceRules
    {
        internal static bool IsCapsuleMaterial(string name)
        {
            return name.Equals("Pills", System.StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("pill red mat", System.StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Strain-o-nator_Capsules", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Any quality other than 3 or 4, such as 0 or 7, collapses to 2.
        /// </summary>
        internal static int Palette(int quality)
        {
            return quality is 3 or 4 ? quality : 2;
        }

        internal static (float R, float G, float B) ColorFor(bool mixed, int quality = 2)
        {
            // Unmixed ignores quality and gives near-white; mixed gives green for 3, blue for 4
            // and red otherwise.
            return mixed
                ? quality switch
                {
                    3 => (0.16f, 0.78f, 0.25f),
                    4 => (0.12f, 0.42f, 0.95f),
                    _ => (0.90f, 0.12f, 0.12f),
                }
                : (0.96f, 0.96f, 0.96f);
        }
    }
}
