/*
 * Holds fixed rules for the Cellurator bottle supplier: a supplier check, a mapping for bottle
 * label texture coordinates, and the release of trash bottles from a refinery batch, one bottle
 * and one derived ID per call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BrateVo
{
    static class CelluratorRules
    {
        internal const string Name = "Cellurator";
        internal const string LabelResource = "StrainONator.CelluratorLabel.png";

        internal static bool IsSupplier(bool nativeShirley, string id)
        {
            return nativeShirley || string.Equals(id, "shirley_watts", StringComparison.OrdinalIgnoreCase);
        }

        internal static (float, float) LabelUv(float u, float v)
        {
            if (!float.IsFinite(u) || !float.IsFinite(v))
                throw new InvalidDataException("Invalid bottle label UV.");
            // The axes swap: v is scaled by three, and u becomes one minus its share of the
            // constant, clamped, so u = 0 gives 1 and any u at or past the constant gives 0.
            return (v * 3f, Math.Clamp(1f - u / 0.17222172f, 0f, 1f));
        }
    }

    static class CelluratorWasteRules
    {
        internal static bool ReleaseOne(RefineryBatch batch, Func<string, bool> create)
        {
            // Release happens only while processing with both fractions exactly 1, and stops once
            // the released count reaches the batch quantity.
            if (!batch.Processing || batch.ReagentFraction != 1f || batch.MethFraction != 1f
                || batch.TrashBottlesReleased >= batch.Quantity)
                return false;
            if (batch.TrashToken.Length == 0) batch.TrashToken = Guid.NewGuid().ToString("N");
            // The ID comes from the token plus the release counter, so a failed create retries
            // with the same ID and each later bottle gets a new one.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(batch.TrashToken + ":" + batch.TrashBottlesReleased.ToString()));
            var id = new Guid(hash.AsSpan(0, 16)).ToString();
            if (!create(id)) return false;
            batch.TrashBottlesReleased++;
            return true;
        }
    }
}
