/*
 * Draws the tray icon for each probe state and packages it as PNG, ICO or ICNS bytes. RenderRgba
 * paints a tinted disc with a white glyph, and RenderTemplateRgba paints an alpha-only mask; both
 * test 16 sample points per pixel against geometric shapes in a unit square. CreatePng, CreateIco
 * and CreateIcns render one RGBA buffer per requested size and pass it to EncodePng. The ICO and
 * ICNS encoders then wrap those PNGs with directory headers. PNG chunks are checksummed through a
 * CRC lookup table that is built once, when the static fields are initialised.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using TokensUsage.Companion.Monitoring;

namespace TokensUsage.Companion.Ui;

/// <summary>
/// Dessine l'icône de chaque état du sondeur et l'encode en PNG, ICO ou ICNS.
/// </summary>
public static class IconFactory
{
    /// <summary>
    /// Tailles rangées dans le fichier <c>.ico</c>.
    /// </summary>
    public static readonly int[] IcoSizes = [16, 32, 48, 256];

    /// <summary>
    /// Default edge length, in pixels, of the macOS template image produced by CreateTemplatePng.
    /// </summary>
    public const int TemplateSize = 44;

    /// <summary>
    /// Couleur de fond de chaque état.
    /// </summary>
    public static (byte R, byte G, byte B) StateColor(ProbeState state) => state switch
    {
        ProbeState.Ok => (0x00, 0x7D, 0x4C),
        ProbeState.Attention => (0xB4, 0x53, 0x09),
        _ => (0xB1, 0x2A, 0x26),
    };

    /// <summary>
    /// Suréchantillonnage : 4 × 4 points par pixel pour lisser les bords.
    /// </summary>
    private const int Samples = 4;

    /// <summary>
    /// Icône en couleur : un disque teinté selon l'état, portant un symbole blanc.
    /// </summary>
    public static byte[] RenderRgba(ProbeState state, int size)
    {
        var (red, green, blue) = StateColor(state);
        // Four bytes per pixel in R, G, B, A order; pixels that no sample covers keep all zeros
        // and so stay fully transparent.
        var buffer = new byte[size * size * 4];

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Coverage counts the samples inside the disc, and the colour sums add up only
                // those samples.
                double coverage = 0, sumRed = 0, sumGreen = 0, sumBlue = 0;

                for (var sy = 0; sy < Samples; sy++)
                {
                    for (var sx = 0; sx < Samples; sx++)
                    {
                        // Sample positions sit at the centres of a 4 × 4 sub-grid, normalised to
                        // 0..1. For size 16 and pixel (0,0), the first sample is (0 + 0.125) / 16
                        // ≈ 0.0078.
                        var fx = (x + (sx + 0.5) / Samples) / size;
                        var fy = (y + (sy + 0.5) / Samples) / size;

                        // Samples more than 0.48 from the centre lie outside the disc. At pixel
                        // (0,0) the distance is about 0.69, so every sample is skipped and
                        // coverage stays 0.
                        if (Distance(fx, fy, 0.5, 0.5) > 0.48)
                        {
                            continue;
                        }

                        coverage += 1;

                        if (IsGlyph(state, fx, fy))
                        {
                            sumRed += 255; sumGreen += 255; sumBlue += 255;
                        }
                        else
                        {
                            sumRed += red; sumGreen += green; sumBlue += blue;
                        }
                    }
                }

                var offset = (y * size + x) * 4;

                if (coverage == 0)
                {
                    continue;
                }

                // Colour is averaged over covered samples only, so edge pixels keep the full tint
                // and fade through alpha alone.
                buffer[offset] = (byte)Math.Round(sumRed / coverage);
                buffer[offset + 1] = (byte)Math.Round(sumGreen / coverage);
                buffer[offset + 2] = (byte)Math.Round(sumBlue / coverage);
                // Alpha is the covered fraction of the 16 samples: 16 gives 255, and 8 gives
                // Math.Round(127.5) = 128.
                buffer[offset + 3] = (byte)Math.Round(255 * coverage / (Samples * Samples));
            }
        }

        return buffer;
    }

    /// <summary>
    /// Masque pour macOS : seul le canal alpha compte, le système choisit la couleur.
    /// </summary>
    public static byte[] RenderTemplateRgba(ProbeState state, int size)
    {
        // Only byte 3 of each pixel is written, so the mask's colour channels stay black.
        var buffer = new byte[size * size * 4];

        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var inked = 0;

                for (var sy = 0; sy < Samples; sy++)
                {
                    for (var sx = 0; sx < Samples; sx++)
                    {
                        var fx = (x + (sx + 0.5) / Samples) / size;
                        var fy = (y + (sy + 0.5) / Samples) / size;

                        if (IsTemplateInk(state, fx, fy))
                        {
                            inked++;
                        }
                    }
                }

                // Same coverage rule as RenderRgba, except that the ink test decides inclusion and
                // there is no separate disc clip.
                buffer[(y * size + x) * 4 + 3] = (byte)Math.Round(255.0 * inked / (Samples * Samples));
            }
        }

        return buffer;
    }

    public static byte[] CreateTemplatePng(ProbeState state, int size = TemplateSize) =>
        EncodePng(size, size, RenderTemplateRgba(state, size), pixelsPerMeter: 5669);

    public static byte[] CreatePng(ProbeState state, int size) => EncodePng(size, size, RenderRgba(state, size));

    /// <summary>
    /// Renders one PNG for each entry of IcoSizes, in that order, and wraps them in one ICO.
    /// </summary>
    public static byte[] CreateIco(ProbeState state) =>
        EncodeIco([.. IcoSizes.Select(size => (Size: size, Png: CreatePng(state, size)))]);

    /// <summary>
    /// Archive <c>.icns</c> : une image PNG par type.
    /// </summary>
    public static byte[] CreateIcns(ProbeState state) =>
        EncodeIcns([.. IcnsImages.Select(image => (Type: image.Type, Png: CreatePng(state, image.Size)))]);

    /// <summary>
    /// PNG RGBA 8 bits, avec un bloc <c>pHYs</c> facultatif.
    /// </summary>
    public static byte[] EncodePng(int width, int height, byte[] rgba, int? pixelsPerMeter = null)
    {
        using var output = new MemoryStream();

        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);

        var header = new byte[13];

        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(0, 4), width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4, 4), height);
        // Bit depth 8 and colour type 6 (RGBA) under the PNG standard; the compression, filter and
        // interlace bytes stay zero.
        header[8] = 8;
        header[9] = 6;
        WriteChunk(output, "IHDR", header);

        // The pHYs chunk gives the same density on both axes, and unit byte 1 means pixels per
        // metre.
        if (pixelsPerMeter is { } density)
        {
            var physical = new byte[9];

            BinaryPrimitives.WriteInt32BigEndian(physical.AsSpan(0, 4), density);
            BinaryPrimitives.WriteInt32BigEndian(physical.AsSpan(4, 4), density);
            physical[8] = 1;
            WriteChunk(output, "pHYs", physical);
        }

        using var pixels = new MemoryStream();
        // The zlib stream must be disposed before pixels.ToArray runs so that its compressed tail
        // is flushed; leaveOpen keeps the target stream usable afterwards.
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
        {
            var stride = width * 4;

            for (var y = 0; y < height; y++)
            {
                // Each scanline starts with filter type 0, so rows are stored unfiltered; rgba
                // must hold at least width × height × 4 bytes.
                zlib.WriteByte(0);
                zlib.Write(rgba, y * stride, stride);
            }
        }

        WriteChunk(output, "IDAT", pixels.ToArray());
        WriteChunk(output, "IEND", []);

        return output.ToArray();
    }

    /// <summary>
    /// Fichier <c>.icns</c> : un en-tête puis une entrée par image PNG.
    /// </summary>
    public static byte[] EncodeIcns(IReadOnlyList<(string Type, byte[] Png)> images)
    {
        using var output = new MemoryStream();
        // Total length counts the 8-byte file header plus, for each image, an 8-byte entry header
        // and its PNG.
        var length = 8 + images.Sum(image => 8 + image.Png.Length);

        output.Write(Encoding.ASCII.GetBytes("icns"));
        WriteInt32BigEndian(output, length);

        foreach (var (type, png) in images)
        {
            // Each entry carries a 4-character type code followed by a big-endian length that
            // includes those 8 header bytes.
            output.Write(Encoding.ASCII.GetBytes(type));
            WriteInt32BigEndian(output, 8 + png.Length);
            output.Write(png);
        }

        return output.ToArray();
    }

    /// <summary>
    /// ICO dont chaque image est un PNG 32 bits par pixel.
    /// </summary>
    public static byte[] EncodeIco(IReadOnlyList<(int Size, byte[] Png)> images)
    {
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output);

        writer.Write((ushort)0);        // réservé
        writer.Write((ushort)1);        // type : icône
        writer.Write((ushort)images.Count);

        // Image data begins after the 6-byte header and one 16-byte directory entry per image.
        // With the four IcoSizes, the first PNG starts at byte 70.
        var offset = 6 + 16 * images.Count;

        foreach (var (size, png) in images)
        {
            // A width or height byte of 0 stands for 256 in the ICO directory, because one byte
            // cannot hold 256.
            writer.Write((byte)(size >= 256 ? 0 : size));
            writer.Write((byte)(size >= 256 ? 0 : size));
            writer.Write((byte)0);      // palette
            writer.Write((byte)0);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            // BinaryWriter writes little-endian, which ICO requires for the data size and offset.
            writer.Write(png.Length);
            writer.Write(offset);
            offset += png.Length;
        }

        foreach (var (_, png) in images)
        {
            writer.Write(png);
        }

        writer.Flush();

        return output.ToArray();
    }

    private static bool IsTemplateInk(ProbeState state, double x, double y)
    {
        // The Ok and error shapes use a radius of 0.46, against 0.48 for the coloured disc, and
        // the error ring's inner edge sits at 0.37.
        const double cx = 0.5, cy = 0.5, r = 0.46;

        return state switch
        {
            // Disque plein, coche évidée.
            ProbeState.Ok => Distance(x, y, cx, cy) <= r
                && SegmentDistance(x, y, 0.27, 0.52, 0.43, 0.68) > 0.055
                && SegmentDistance(x, y, 0.43, 0.68, 0.74, 0.34) > 0.055,

            // Triangle plein, point d'exclamation évidé.
            ProbeState.Attention => InTriangle(x, y)
                && !(x is >= 0.45 and <= 0.55 && y is >= 0.38 && y <= 0.68)
                && Distance(x, y, 0.5, 0.8) > 0.065,

            // Anneau barré d'une croix.
            _ => Distance(x, y, cx, cy) <= r && Distance(x, y, cx, cy) >= 0.37
                || SegmentDistance(x, y, 0.33, 0.33, 0.67, 0.67) <= 0.05
                || SegmentDistance(x, y, 0.67, 0.33, 0.33, 0.67) <= 0.05,
        };
    }

    /// <summary>
    /// Triangle d'avertissement, pointe en haut.
    /// </summary>
    private static bool InTriangle(double x, double y)
        => y >= 0.06 && y <= 0.92 && Math.Abs(x - 0.5) <= (y - 0.06) / 0.86 * 0.46;

    /// <summary>
    /// Returns true where the white symbol covers a sample; RenderRgba calls it only for samples
    /// already inside the disc.
    /// </summary>
    private static bool IsGlyph(ProbeState state, double x, double y) => state switch
    {
        // Coche.
        ProbeState.Ok => SegmentDistance(x, y, 0.27, 0.52, 0.43, 0.68) <= 0.06
            || SegmentDistance(x, y, 0.43, 0.68, 0.74, 0.34) <= 0.06,

        // Point d'exclamation.
        ProbeState.Attention => x is >= 0.455 and <= 0.545 && y is >= 0.2 and <= 0.58
            || Distance(x, y, 0.5, 0.73) <= 0.07,

        // Carré.
        _ => x is >= 0.32 and <= 0.68 && y is >= 0.32 and <= 0.68,
    };

    private static double Distance(double x, double y, double cx, double cy)
        => Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));

    /// <summary>
    /// Projects the point onto segment AB and clamps the parameter to 0..1, so points past either
    /// end measure to the nearest endpoint. Thick strokes therefore get rounded caps.
    /// </summary>
    private static double SegmentDistance(double x, double y, double ax, double ay, double bx, double by)
    {
        var dx = bx - ax;
        var dy = by - ay;
        var d = Math.Clamp(((x - ax) * dx + (y - ay) * dy) / (dx * dx + dy * dy), 0, 1);

        return Distance(x, y, ax + d * dx, ay + d * dy);
    }

    private static void WriteChunk(Stream output, string type, byte[] data)
    {
        var length = new byte[4];

        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        output.Write(length);

        var kind = Encoding.ASCII.GetBytes(type);

        output.Write(kind);
        output.Write(data);

        // The CRC covers the chunk type followed by its data but not the length field. It starts
        // from all ones and is inverted at the end, and chaining the two calls treats type and
        // data as one stream.
        var crc = Crc32(Crc32(0xFFFF_FFFF, kind), data) ^ 0xFFFF_FFFF;
        var checksum = new byte[4];

        // The unchecked cast keeps the CRC's 32-bit pattern when it is stored as a signed
        // big-endian int.
        BinaryPrimitives.WriteInt32BigEndian(checksum, unchecked((int)crc));
        output.Write(checksum);
    }

    private static void WriteInt32BigEndian(byte[] buffer, int offset, int value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    private static void WriteInt32BigEndian(Stream output, int value)
    {
        var buffer = new byte[4];

        WriteInt32BigEndian(buffer, 0, value);
        output.Write(buffer);
    }

    /// <summary>
    /// Declared before IcnsImages; static initialisers run in textual order, so the table exists
    /// before any public method can run.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// Pairs each ICNS type code with the pixel size that CreateIcns renders for it.
    /// </summary>
    public static readonly (string Type, int Size)[] IcnsImages =
    [
        ("ic07", 128),
        ("ic08", 256),
        ("ic09", 512),
        ("ic10", 1024),
    ];

    /// <summary>
    /// Builds the byte-indexed table for the reflected CRC-32 that PNG uses; each entry is the byte
    /// value shifted through eight rounds of the polynomial.
    /// </summary>
    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];

        for (uint n = 0; n < 256; n++)
        {
            var value = n;

            for (var bit = 0; bit < 8; bit++)
            {
                value = (value & 1) != 0 ? 0xEDB8_8320 ^ (value >> 1) : value >> 1;
            }

            table[n] = value;
        }

        return table;
    }

    /// <summary>
    /// Processes one byte per step through the table without the final inversion, so calls can be
    /// chained and WriteChunk inverts once at the end.
    /// </summary>
    private static uint Crc32(uint crc, byte[] data)
    {
        foreach (var b in data)
        {
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return crc;
    }
}
