/*
 * Builds a custom note paper once per load. It copies the game's material named "Cartel blank note
 * mat" and reads its texture back through a temporary render texture. It then covers part of the
 * header band with a row of ruling taken from lower on the page and blends an embedded monogram
 * image over the centre. The Material and Texture properties both run the same lazy build and
 * share the two cached objects, so the first access does all the work and later ones return the
 * cache. Clear destroys both so the next access rebuilds, and a failed build clears partial
 * results and rethrows.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Storage;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrateVo;

internal static class SonDeliveryNotePaper
{
    private static Material? _material;
    private static Texture2D? _texture;

    internal static Material Material { get { Ensure(); return _material!; } }
    internal static Texture2D Texture { get { Ensure(); return _texture!; } }

    private static void Ensure()
    {
        // Returns early only when both cached objects exist; otherwise the whole build runs again.
        if (_material != null && _texture != null) return;
        Material source = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m => m.name == "Cartel blank note mat")
            ?? throw new InvalidOperationException("The native note paper is not loaded.");
        Texture2D? sourceTexture = source.mainTexture?.TryCast<Texture2D>();
        if (sourceTexture is null) throw new InvalidOperationException("The native note texture is unavailable.");

        // The active render texture is saved here and restored in finally, because ReadPixels
        // below copies from whichever render texture is active.
        RenderTexture previous = RenderTexture.active;
        RenderTexture temporary = RenderTexture.GetTemporary(sourceTexture.width, sourceTexture.height, 0, RenderTextureFormat.Default);
        Texture2D? mark = null;
        try
        {
            // Blitting into a render texture first lets the pixels be read back even when the
            // source texture itself is not CPU-readable.
            Graphics.Blit(sourceTexture, temporary);
            RenderTexture.active = temporary;
            _texture = new Texture2D(sourceTexture.width, sourceTexture.height, TextureFormat.RGBA32, false)
            {
                name = "SON_Delivery_Note_Paper"
            };
            _texture.ReadPixels(new Rect(0, 0, sourceTexture.width, sourceTexture.height), 0, 0);
            _texture.Apply();

            // The vendor paper contains hand-drawn order details. Reuse its header
            // band and keep only the notebook ruling that runs into the band.
            var pixels = _texture.GetPixels();
            int width = sourceTexture.width;
            int height = sourceTexture.height;
            // Each row of the band is overwritten with row (int)(height * 0.25) over the same
            // column span; for a 1024-pixel square texture, rows 35 to 203 and columns 378 to 654
            // all take their colours from row 256.
            for (int y = (int)(height * 0.035f); y < (int)(height * 0.20f); y++)
                for (int x = (int)(width * 0.37f); x < (int)(width * 0.64f); x++)
                    pixels[y * width + x] = pixels[(int)(height * 0.25f) * width + x];
            using Stream resource = typeof(SonDeliveryNotePaper).Assembly.GetManifestResourceStream(
                "StrainONator.SonDeliveryNoteMark.png") ?? throw new InvalidOperationException("The shipping note monogram is missing.");
            using var encoded = new MemoryStream();
            resource.CopyTo(encoded);
            // The 2x2 size is only a starting size; LoadImage replaces it with the decoded image's
            // own size.
            mark = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(mark, encoded.ToArray()))
                throw new InvalidDataException("Invalid shipping note monogram.");
            int markWidth = (int)(width * 0.50f);
            // The monogram spans half the paper width and keeps its aspect ratio; for a 1024-wide
            // paper and a 400x100 image it is 512x128, placed at x 256 and centred on row 117, so
            // it starts at row 53.
            int markHeight = Math.Max(1, markWidth * mark.height / mark.width);
            int markX = (width - markWidth) / 2;
            int markY = (int)(height * 0.115f) - markHeight / 2;
            for (int row = 0; row < markHeight; row++)
            {
                for (int column = 0; column < markWidth; column++)
                {
                    // Bilinear sampling at pixel centres rescales the image to the target size,
                    // and the blend weight is the ink alpha, so alpha 0 leaves the paper untouched
                    // and alpha 1 writes the opaque ink colour.
                    Color ink = mark.GetPixelBilinear((column + 0.5f) / markWidth, (row + 0.5f) / markHeight);
                    int target = (markY + row) * width + markX + column;
                    pixels[target] = Color.Lerp(pixels[target], new Color(ink.r, ink.g, ink.b, 1), ink.a);
                }
            }
            _texture.SetPixels(pixels);
            _texture.Apply();
            _material = new Material(source) { name = "SON_Delivery_Note" };
            _material.mainTexture = _texture;
        }
        catch
        {
            // Destroys whatever part of the cache was already created, so the next access starts
            // over instead of returning a partial result.
            Clear();
            throw;
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);
            if (mark != null) Object.Destroy(mark);
        }
    }

    internal static void Clear()
    {
        if (_material != null) Object.Destroy(_material);
        if (_texture != null) Object.Destroy(_texture);
        _material = null;
        _texture = null;
    }
}
