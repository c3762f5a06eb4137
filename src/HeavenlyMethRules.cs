/*
 * Builds deterministic ids for generated quality-3 and quality-4 products, and recovers the
 * quality from an id by its prefix.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BrateVo
{
    public static class HeavenlyMethRules
    {
        public const string Prefix = "strainonator.neon.";
        public const string PremiumPrefix = "strainonator.premium.";
        public const byte LiquidAlpha=90;
        public static bool UseNeon(int resultingQuality) => resultingQuality == 4;
        public static bool UseTint(int quality) => quality is 3 or 4;
        /// <summary>
        /// Returns -1 for a null id or for an id that has neither prefix.
        /// </summary>
        public static int QualityForId(string id) => id?.StartsWith(Prefix, StringComparison.Ordinal) == true ? 4 :
            id?.StartsWith(PremiumPrefix, StringComparison.Ordinal) == true ? 3 : -1;
        /// <summary>
        /// Only qualities 3 and 4 have a prefix. Any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static string PrefixFor(int quality) => quality switch
        {
            3 => PremiumPrefix,
            4 => Prefix,
            _ => throw new ArgumentOutOfRangeException(nameof(quality)),
        };
        /// <summary>
        /// The id is built from the quality prefix, then the first 24 lowercase hex characters of
        /// the SHA-256 hash of the UTF-8 original id, then a suffix. The same input therefore
        /// always gives the same id.
        /// </summary>
        public static string BaseId(string originalBaseId, int quality=4)
            => PrefixFor(quality) + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(originalBaseId)))[..24].ToLowerInvariant() + ".base";
        public static string ProductId(string originalProductId, int quality=4)
            => PrefixFor(quality) + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(originalProductId)))[..24].ToLowerInvariant() + ".product";
    }
}
