/*
 * Validates a tent footprint, derives its width, and finds the cell one width to the right, with
 * checked arithmetic so that overflow throws instead of wrapping.
 */
namespace BrateVo
{
    /// <summary>Pure grid geometry for tent footprints.</summary>
    internal static class TentFootprint
    {
        /// <summary>
        /// For example, {(0,0), (1,0), (1,1)} gives width 2; empty, negative, duplicate or
        /// origin-less input throws.
        /// </summary>
        public static int GetWidth(IReadOnlyCollection<(int X, int Y)> coordinates)
        {
            if (coordinates.Count == 0 || !coordinates.Contains((0, 0))
                || coordinates.Any(c => c.X < 0 || c.Y < 0)
                || coordinates.Distinct().Count() != coordinates.Count)
            {
                throw new ArgumentException(
                    "Tent footprint requires unique nonnegative coordinates including its origin.",
                    nameof(coordinates));
            }
            return checked(coordinates.Max(c => c.X) + 1);
        }

        /// <summary>
        /// For example, (2, 5) with width 2 gives (4, 5).
        /// </summary>
        public static (int X, int Y) RightCoordinate((int X, int Y) source, int width)
            => (checked(source.X + width), source.Y);
    }
}
