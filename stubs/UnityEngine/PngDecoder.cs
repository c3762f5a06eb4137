// Stand-in helper for UnityEngine.ImageConversion: decodes non-interlaced 8-bit PNG files into bottom-up RGBA pixels.
namespace UnityEngine
{
    internal static class PngDecoder
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        internal static bool TryDecode(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = 0;
            height = 0;
            pixels = null;
            if (data.Length < 33 || !data.Take(8).SequenceEqual(Signature))
            {
                return false;
            }
            int bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null;
            byte[] transparency = null;
            using var idat = new System.IO.MemoryStream();
            var offset = 8;
            while (offset + 8 <= data.Length)
            {
                var length = (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
                var type = System.Text.Encoding.ASCII.GetString(data, offset + 4, 4);
                var body = offset + 8;
                if (length < 0 || body + length > data.Length)
                {
                    return false;
                }
                switch (type)
                {
                    case "IHDR":
                        width = ReadInt(data, body);
                        height = ReadInt(data, body + 4);
                        bitDepth = data[body + 8];
                        colorType = data[body + 9];
                        interlace = data[body + 12];
                        break;
                    case "PLTE":
                        palette = data.Skip(body).Take(length).ToArray();
                        break;
                    case "tRNS":
                        transparency = data.Skip(body).Take(length).ToArray();
                        break;
                    case "IDAT":
                        idat.Write(data, body, length);
                        break;
                }
                if (type == "IEND")
                {
                    break;
                }
                offset = body + length + 4;
            }
            if (width <= 0 || height <= 0 || bitDepth != 8 || interlace != 0)
            {
                return false;
            }
            var channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0 || (colorType == 3 && palette == null))
            {
                return false;
            }
            idat.Position = 0;
            byte[] raw;
            try
            {
                using var inflater = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionMode.Decompress);
                using var output = new System.IO.MemoryStream();
                inflater.CopyTo(output);
                raw = output.ToArray();
            }
            catch (System.IO.InvalidDataException)
            {
                return false;
            }
            var stride = width * channels;
            if (raw.Length < (stride + 1) * height)
            {
                return false;
            }
            var previous = new byte[stride];
            var current = new byte[stride];
            pixels = new Color32[width * height];
            for (var row = 0; row < height; row++)
            {
                var filter = raw[row * (stride + 1)];
                Array.Copy(raw, row * (stride + 1) + 1, current, 0, stride);
                Unfilter(filter, current, previous, channels);
                var target = (height - 1 - row) * width;
                for (var x = 0; x < width; x++)
                {
                    var i = x * channels;
                    pixels[target + x] = colorType switch
                    {
                        0 => new Color32(current[i], current[i], current[i], 255),
                        2 => new Color32(current[i], current[i + 1], current[i + 2], 255),
                        3 => FromPalette(current[i], palette, transparency),
                        4 => new Color32(current[i], current[i], current[i], current[i + 1]),
                        _ => new Color32(current[i], current[i + 1], current[i + 2], current[i + 3]),
                    };
                }
                (previous, current) = (current, previous);
            }
            return true;
        }

        private static Color32 FromPalette(byte index, byte[] palette, byte[] transparency)
        {
            var p = index * 3;
            if (p + 2 >= palette.Length)
            {
                return default;
            }
            var alpha = transparency != null && index < transparency.Length ? transparency[index] : (byte)255;
            return new Color32(palette[p], palette[p + 1], palette[p + 2], alpha);
        }

        private static void Unfilter(byte filter, byte[] line, byte[] previous, int bpp)
        {
            for (var i = 0; i < line.Length; i++)
            {
                var left = i >= bpp ? line[i - bpp] : 0;
                var up = previous[i];
                var upLeft = i >= bpp ? previous[i - bpp] : 0;
                line[i] = filter switch
                {
                    1 => (byte)(line[i] + left),
                    2 => (byte)(line[i] + up),
                    3 => (byte)(line[i] + ((left + up) >> 1)),
                    4 => (byte)(line[i] + Paeth(left, up, upLeft)),
                    _ => line[i],
                };
            }
        }

        private static int Paeth(int a, int b, int c)
        {
            var p = a + b - c;
            var pa = Math.Abs(p - a);
            var pb = Math.Abs(p - b);
            var pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static int ReadInt(byte[] data, int offset) =>
            (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }
}
