/*
 * Sizes canvases and sets color rules for liquid-style item icons built from sprites.
 */
namespace BrateVo;
public static class LiquidIconRules
{
    public static (int Width, int Height, int X, int Y) Canvas(int width, int height, int trimX, int trimY, bool crystal)
    {
        if (width < 1 || height < 1 || trimX < 0 || trimY < 0 || trimX >= width || trimY >= height)
            throw new ArgumentOutOfRangeException(nameof(width), "Invalid native sprite canvas.");
        int x = crystal ? CrystalPadding(width) : 0, y = crystal ? CrystalPadding(height) : 0;
        // For example, a 50×30 crystal sprite trimmed at (4,2) gets padding of 10 and 6, so it
        // sits on a 70×42 canvas with the trim at (14,8).
        return (width + 2 * x, height + 2 * y, trimX + x, trimY + y);
    }
    public static int Padding(int size) => Math.Max(1, (int)Math.Ceiling(size * .1));
    public static int CrystalPadding(int size) => Math.Max(1, (int)Math.Ceiling(size * .2));
    public static float CrystalSaturation(float target, float original, float value) =>
        original < .12f && value > .85f ? target * .25f : target;
    /// <summary>
    /// Hue distance wraps around, so hues .95 and .05 differ by .1 and count as a match.
    /// </summary>
    public static bool IsLiquidPixel(float sourceHue, float sourceSaturation,
        float hue, float saturation, byte alpha) => alpha >= 16 && saturation >= .2f &&
        ((Math.Min(Math.Abs(sourceHue - hue), 1 - Math.Abs(sourceHue - hue)) <= .12f && sourceSaturation >= .1f) ||
        (hue >= .04f && hue <= .2f));
}
