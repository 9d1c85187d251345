/*
 * Reads a gzip-compressed glyph table into a map from code to row bytes: a five-byte ASCII header,
 * a little-endian 32-bit count between 1 and 200000, then per glyph a code, a width of 8 or 16 and
 * width * 2 bytes.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Veldalix
{
    public static class RpmUnicodeFontData
    {
        public static Dictionary<int, byte[]> Read(Stream source)
        {
            // Disposing the GZipStream also closes the source stream.
            using (var compressed = new GZipStream(source, CompressionMode.Decompress))
            using (var reader = new BinaryReader(compressed))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(5)) != "LNRF1")
                    throw new InvalidDataException("Invalid RPM font header");
                int count = reader.ReadInt32();
                if (count < 1 || count > 200000) throw new InvalidDataException("Invalid RPM font size");
                var glyphs = new Dictionary<int, byte[]>(count);
                for (var index = 0; index < count; index++)
                {
                    int code = reader.ReadInt32();
                    int width = reader.ReadByte();
                    if (width != 8 && width != 16) throw new InvalidDataException("Invalid RPM glyph width");
                    var rows = reader.ReadBytes(width * 2);
                    if (rows.Length != width * 2) throw new EndOfStreamException("Incomplete RPM glyph");
                    // A repeated code makes Dictionary.Add throw, rejecting the file.
                    glyphs.Add(code, rows);
                }
                return glyphs;
            }
        }
    }
}
