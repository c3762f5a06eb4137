// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture, Sprite, ImageConversion and Graphics: textures keep their pixels; PNG bytes are decoded; nothing is drawn.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Texture : Object
    {
        public Texture()
        {
        }

        public Texture(IntPtr pointer) : base(pointer)
        {
        }

        public virtual int width { get; set; }

        public virtual int height { get; set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; }

        public int anisoLevel { get; set; } = 1;

        public int mipmapCount { get; protected set; } = 1;

        public bool isReadable { get; protected set; } = true;

        internal Color32[] Pixels { get; set; } = Array.Empty<Color32>();

        internal Color32 PixelAt(int x, int y)
        {
            if (width <= 0 || height <= 0 || Pixels.Length < width * height)
            {
                return default;
            }
            x = Math.Clamp(x, 0, width - 1);
            y = Math.Clamp(y, 0, height - 1);
            return Pixels[y * width + x];
        }

        internal override Object ShallowClone()
        {
            var copy = (Texture)base.ShallowClone();
            copy.Pixels = (Color32[])Pixels.Clone();
            return copy;
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = Math.Max(0, width);
            this.height = Math.Max(0, height);
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)MathF.Floor(MathF.Log2(Math.Max(1, Math.Max(width, height)))) : 1;
            Pixels = new Color32[this.width * this.height];
            name = string.Empty;
        }

        public Texture2D(IntPtr pointer) : base(pointer)
        {
        }

        public TextureFormat format { get; private set; }

        public byte[] EncodedBytes { get; internal set; }

        /// <summary>
        /// Clamps at the edges whatever wrapMode is set, unlike Unity, where Repeat wraps the
        /// samples.
        /// </summary>
        public Color GetPixelBilinear(float u, float v)
        {
            if (width <= 0 || height <= 0)
            {
                return default;
            }
            var x = u * width - 0.5f;
            var y = v * height - 0.5f;
            var x0 = (int)MathF.Floor(x);
            var y0 = (int)MathF.Floor(y);
            var fx = x - x0;
            var fy = y - y0;
            var bottom = Color.Lerp(PixelAt(x0, y0), PixelAt(x0 + 1, y0), fx);
            var top = Color.Lerp(PixelAt(x0, y0 + 1), PixelAt(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                Pixels[y * width + x] = color;
            }
        }

        /// <summary>
        /// Reads still work after Apply marks the texture non-readable, unlike Unity, which refuses
        /// to read such a texture.
        /// </summary>
        public Il2CppStructArray<Color> GetPixels() => Pixels.Select(p => (Color)p).ToArray();

        public Il2CppStructArray<Color32> GetPixels32() => (Color32[])Pixels.Clone();

        public void SetPixels(Il2CppStructArray<Color> colors)
        {
            var count = Math.Min(colors.Length, Pixels.Length);
            for (var i = 0; i < count; i++)
            {
                Pixels[i] = colors[i];
            }
        }

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            var count = Math.Min(colors.Length, Pixels.Length);
            for (var i = 0; i < count; i++)
            {
                Pixels[i] = colors[i];
            }
        }

        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }

        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var from = RenderTexture.active;
            // With no active render texture nothing is copied, unlike Unity, which then reads from
            // the screen.
            if (from == null)
            {
                return;
            }
            for (var row = 0; row < (int)source.height; row++)
            {
                for (var column = 0; column < (int)source.width; column++)
                {
                    SetPixel(destX + column, destY + row, from.PixelAt((int)source.x + column, (int)source.y + row));
                }
            }
        }

        internal void LoadPixels(int width, int height, Color32[] pixels)
        {
            this.width = width;
            this.height = height;
            Pixels = pixels;
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly System.Collections.Generic.List<RenderTexture> Pool = new();

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
            Pixels = new Color32[width * height];
        }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }

        public RenderTextureFormat format { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            lock (Pool)
            {
                var found = Pool.FirstOrDefault(t => t && t.width == width && t.height == height && t.format == format);
                if (found != null)
                {
                    Pool.Remove(found);
                    found.Pixels = new Color32[width * height];
                    return found;
                }
            }
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null)
            {
                return;
            }
            lock (Pool)
            {
                if (!Pool.Contains(temp))
                {
                    Pool.Add(temp);
                }
            }
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies by nearest pixel without filtering or a material and leaves RenderTexture.active
        /// unchanged, unlike Unity, whose Blit filters the source and makes dest the active target.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null || dest.width <= 0 || dest.height <= 0)
            {
                return;
            }
            var pixels = new Color32[dest.width * dest.height];
            for (var y = 0; y < dest.height; y++)
            {
                for (var x = 0; x < dest.width; x++)
                {
                    pixels[y * dest.width + x] = source.PixelAt(x * Math.Max(1, source.width) / dest.width, y * Math.Max(1, source.height) / dest.height);
                }
            }
            dest.Pixels = pixels;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => LoadImage(tex, data, false);

        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            if (tex == null || data == null)
            {
                return false;
            }
            var bytes = data.ToArray();
            // Only PNG data is decoded and markNonReadable is ignored, unlike Unity, which also
            // loads JPG and can mark the texture non-readable.
            if (!PngDecoder.TryDecode(bytes, out var width, out var height, out var pixels))
            {
                return false;
            }
            tex.LoadPixels(width, height, pixels);
            tex.EncodedBytes = bytes;
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public Rect textureRect => rect;

        public Vector2 textureRectOffset => Vector2.zero;

        public Vector2 pivot { get; private set; }

        public float pixelsPerUnit { get; private set; } = 100f;

        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null)
            {
                return null;
            }
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
                name = texture.name,
            };
        }
    }

    public enum SpriteMeshType
    {
        FullRect,
        Tight,
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        DXT1 = 10,
        DXT5 = 12,
        BGRA32 = 14,
        RGBAHalf = 17,
        RGBAFloat = 20,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
        DefaultHDR = 9,
        ARGBFloat = 11,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce,
    }
}
