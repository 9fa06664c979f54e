/*
 * Serializes an Rgb24Canvas as a PNG held in memory. It writes the signature, an IHDR chunk, one
 * IDAT chunk and an empty IEND. The IDAT holds every row behind a zero filter byte, compressed by
 * ZLibStream. WriteChunk frames each chunk as a big-endian length, the type, the data and a CRC-32
 * over type and data, using the table built once when the type loads.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Pelrenia.Agent.Plotting;

/// <summary>Writes a canvas as an 8-bit RGB PNG: unfiltered rows in one zlib IDAT chunk.</summary>
public sealed class PngEncoder : IPngEncoder
{
    private static readonly uint[] CrcTable = BuildCrcTable();

    public byte[] Encode(Rgb24Canvas canvas)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        using var png = new MemoryStream();
        // The fixed eight-byte PNG signature.
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);

        byte[] header = new byte[13];
        WriteBigEndian(header, 0, (uint)canvas.Width);
        WriteBigEndian(header, 4, (uint)canvas.Height);
        header[8] = 8; // bit depth
        header[9] = 2; // colour type: RGB
        WriteChunk(png, "IHDR", header);

        using (var data = new MemoryStream())
        {
            // leaveOpen keeps data usable after the zlib stream is disposed. Disposing flushes the
            // compressed tail, so ToArray must come after this block.
            using (var zlib = new ZLibStream(data, CompressionLevel.Optimal, true))
            {
                int stride = canvas.Width * 3;
                for (int y = 0; y < canvas.Height; y++)
                {
                    zlib.WriteByte(0); // filter: none
                    // Each row is Width·3 bytes: a 2-pixel-wide canvas writes 1 + 6 bytes per row.
                    zlib.Write(canvas.Pixels, y * stride, stride);
                }
            }
            WriteChunk(png, "IDAT", data.ToArray());
        }

        WriteChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        byte[] typeBytes = Encoding.ASCII.GetBytes(type);
        byte[] number = new byte[4];
        WriteBigEndian(number, 0, (uint)data.Length);
        stream.Write(number);
        stream.Write(typeBytes);
        stream.Write(data);
        // The CRC starts at all ones, runs over type then data, and is inverted at the end. The
        // length field counts the data only.
        uint crc = Crc32(0xFFFFFFFFu, typeBytes);
        WriteBigEndian(number, 0, Crc32(crc, data) ^ 0xFFFFFFFFu);
        stream.Write(number);
    }

    private static void WriteBigEndian(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    private static uint Crc32(uint crc, byte[] data)
    {
        foreach (byte b in data)
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        uint[] table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
}
