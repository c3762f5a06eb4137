/*
 * Decodes a WAV stream into float samples and accepts only 16-bit mono PCM at 22050 Hz. It walks
 * the chunks, reads the format and data chunks, skips all others and throws InvalidDataException
 * on anything malformed.
 */
using System.IO;
using System.Text;

namespace BrateVo;

internal static class StationSoundPcm
{
    internal static float[] Decode(Stream stream, out int rate)
    {
        using var reader = new BinaryReader(stream, Encoding.ASCII, true);
        // The header's size field must equal the stream length minus 8.
        if (reader.ReadUInt32() != 0x46464952 || reader.ReadUInt32() != stream.Length - 8 || reader.ReadUInt32() != 0x45564157)
            throw new InvalidDataException("Invalid station sound RIFF header.");
        rate = 0;
        byte[]? data = null;
        while (stream.Position + 8 <= stream.Length)
        {
            var id = reader.ReadUInt32();
            var size = reader.ReadInt32();
            // A chunk size larger than the bytes left in the stream is rejected before anything is
            // read.
            if (size < 0 || size > stream.Length - stream.Position) throw new InvalidDataException("Invalid station sound chunk.");
            var next = stream.Position + size;
            if (id == 0x20746D66)
            {
                // The format chunk must be exactly 16 bytes, with format code 1 and one channel.
                if (size != 16 || reader.ReadUInt16() != 1 || reader.ReadUInt16() != 1)
                    throw new InvalidDataException("Station sounds require mono PCM.");
                rate = reader.ReadInt32();
                // The byte rate must equal rate times 2, with a block align of 2 and 16 bits per
                // sample.
                if (rate != 22050 || reader.ReadInt32() != rate * 2 || reader.ReadUInt16() != 2 || reader.ReadUInt16() != 16)
                    throw new InvalidDataException("Station sound PCM format is invalid.");
            }
            else if (id == 0x61746164) data = reader.ReadBytes(size);
            // Chunks with an odd size are followed by a pad byte, so a size of 5 moves the
            // position forward by 6.
            stream.Position = next + (size & 1);
        }
        // The 220500-byte limit is 110250 samples, which is 5 seconds at 22050 Hz.
        if (rate == 0 || data == null || data.Length < 2 || data.Length > 220500 || data.Length % 2 != 0)
            throw new InvalidDataException("Station sound samples are missing or too large.");
        var samples = new float[data.Length / 2];
        // Each sample is a little-endian signed 16-bit value scaled into [-1, 1). For example, the
        // bytes 0x00 and 0x80 give -32768, which becomes -1.0.
        for (var n = 0; n < samples.Length; n++) samples[n] = (short)(data[n * 2] | data[n * 2 + 1] << 8) / 32768f;
        return samples;
    }
}
