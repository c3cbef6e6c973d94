/*
 * Turns PNG bytes into straight 8-bit RGBA pixels, writes such pixels back as a PNG, and resizes
 * or rotates them. Decode checks the size and signature, then Read walks the chunks and collects
 * the header, palette, transparency and compressed data. Read inflates that data to the exact byte
 * count the header implies, undoes each row's filter and converts every pixel, placing interlaced
 * passes at their spread-out positions. Failures return null with a localized message in error
 * rather than an exception. Resize and Rotate work on premultiplied floats and convert back, so
 * transparent pixels add no colour; Read and Encode share one CRC routine.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

using GarteVia.Core.Localization;

namespace GarteVia.Core.Crosshair;

/// <summary>
/// Reads the PNG files used as crosshair images into RGBA pixels, and resizes and rotates those pixels.
/// </summary>
public static class CrosshairPng
{
    /// <summary>The largest file <see cref="Decode"/> accepts: 8 MB.</summary>
    public const int MaxFileBytes = 8 * 1024 * 1024;

    /// <summary>The largest width or height, in pixels, an image may have.</summary>
    public const int MaxSide = 2048;

    /// <summary>
    /// The fixed PNG file signature; Decode compares the file's first bytes with it and Encode
    /// writes it first.
    /// </summary>
    private static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// Returns the pixels with error left null, or null with error set to a localized message. Size
    /// and signature are checked here before any parsing, and parse exceptions of the listed types
    /// become the damaged-file message.
    /// </summary>
    public static CrosshairPixels? Decode(ReadOnlySpan<byte> png, out string? error)
    {
        error = null;
        if (png.Length > MaxFileBytes)
        {
            error = Loc.T("That file is too big for a crosshair image (the most is 8 MB).");
            return null;
        }

        // The signature, then at least one whole IHDR chunk (12 bytes of framing, 13 of body).
        if (png.Length < Signature.Length + 12 + 13 || !png[..Signature.Length].SequenceEqual(Signature))
        {
            error = Loc.T("That file isn't a PNG image. Pick a .png file.");
            return null;
        }

        try
        {
            // Read sees only the chunk stream after the signature; tooBig separates an over-size
            // IHDR from every other rejection, so the two get different messages.
            CrosshairPixels? image = Read(png[Signature.Length..], out bool tooBig);
            if (image == null)
            {
                error = tooBig
                    ? Loc.T("That image is too big. The most is 2048 × 2048 pixels.")
                    : Loc.T("That PNG is damaged or uses something Combo's Tweaks can't read. Save it again as a PNG and try once more.");
                return null;
            }

            return image;
        }
        catch (Exception e) when (e is InvalidDataException or IOException or ArgumentException or OverflowException)
        {
            error = Loc.T("That PNG is damaged or uses something Combo's Tweaks can't read. Save it again as a PNG and try once more.");
            return null;
        }
    }

    /// <summary>
    /// Parses chunks in order, each framed as a 4-byte big-endian length, a 4-byte type, the body
    /// and a 4-byte CRC. Returns null when any rule is broken, with tooBig set only when IHDR's
    /// width or height is over MaxSide.
    /// </summary>
    private static CrosshairPixels? Read(ReadOnlySpan<byte> chunks, out bool tooBig)
    {
        tooBig = false;
        Header? header = null;
        byte[]? palette = null;
        byte[]? paletteAlpha = null;
        // tRNS colour key: one grey sample for colour type 0, or red, green and blue samples for
        // type 2, kept at the image's own bit depth so they compare directly with raw samples.
        int[]? key = null;
        // IDAT bodies are appended here in order, since one zlib stream may be split across any
        // number of IDAT chunks.
        using var idat = new MemoryStream();
        bool first = true, ended = false;
        // Stops at IEND, or when fewer than 12 bytes remain for a chunk's framing; in that second
        // case ended stays false and the image is rejected below. Bytes after IEND are never
        // looked at.
        while (chunks.Length >= 12 && !ended)
        {
            uint length = BinaryPrimitives.ReadUInt32BigEndian(chunks);
            // Checked before any slicing: the body plus its 12 framing bytes must fit in what is
            // left. The comparison is done without wrapping, so a length above int.MaxValue is
            // refused here too.
            if (length > chunks.Length - 12)
                return null;

            ReadOnlySpan<byte> type = chunks.Slice(4, 4);
            ReadOnlySpan<byte> body = chunks.Slice(8, (int)length);
            // The CRC covers the type and body but not the length field.
            if (BinaryPrimitives.ReadUInt32BigEndian(chunks[(8 + (int)length)..]) != Crc(chunks.Slice(4, 4 + (int)length)))
                return null;

            string name = Encoding.ASCII.GetString(type);
            // Advances past the whole chunk before dispatching on its type, so every case below
            // can simply break.
            chunks = chunks[(12 + (int)length)..];

            // IHDR comes first, and only once.
            if (first != (name == "IHDR"))
                return null;
            first = false;

            switch (name)
            {
                case "IHDR":
                    // An IHDR body must be exactly 13 bytes; ReadHeader checks the fields.
                    Header? read = length == 13 ? ReadHeader(body) : null;
                    if (read == null)
                        return null;
                    if (read.Width > MaxSide || read.Height > MaxSide)
                    {
                        tooBig = true;
                        return null;
                    }
                    header = read;
                    break;

                case "PLTE":
                    // PLTE must hold whole RGB triples, at most 256 entries, appear once and come
                    // before any IDAT data. It is stored for every colour type, but PixelAt only
                    // uses it for type 3.
                    if (length == 0 || length % 3 != 0 || length > 768 || palette != null || idat.Length > 0)
                        return null;
                    palette = body.ToArray();
                    break;

                case "tRNS":
                    // header is set here, because the first-chunk check above rejects any file
                    // that does not start with IHDR.
                    switch (header!.ColourType)
                    {
                        case 0:
                            if (length != 2)
                                return null;
                            key = [BinaryPrimitives.ReadUInt16BigEndian(body)];
                            break;
                        case 2:
                            if (length != 6)
                                return null;
                            key =
                            [
                                BinaryPrimitives.ReadUInt16BigEndian(body),
                                BinaryPrimitives.ReadUInt16BigEndian(body[2..]),
                                BinaryPrimitives.ReadUInt16BigEndian(body[4..])
                            ];
                            break;
                        case 3:
                            // Palette alpha needs PLTE already read and can't list more entries
                            // than the palette has; indices past its end stay opaque in PixelAt.
                            if (palette == null || length > palette.Length / 3)
                                return null;
                            paletteAlpha = body.ToArray();
                            break;
                        default:
                            return null;
                    }
                    break;

                case "IDAT":
                    idat.Write(body);
                    break;

                case "IEND":
                    ended = true;
                    break;

                default:
                    // An unknown critical chunk can't be skipped; ancillary ones can.
                    if (char.IsUpper(name[0]))
                        return null;
                    break;
            }
        }

        // A file with no IHDR, no IEND, no IDAT data, or a palette image without PLTE can't be
        // decoded.
        if (header == null || !ended || idat.Length == 0 || header.ColourType == 3 && palette == null)
            return null;

        List<Pass> passes = Passes(header);
        // Each row of a non-empty pass is one filter byte plus its packed samples; e.g. a 10 × 3
        // 8-bit RGB image expects 3 × (1 + 30) = 93 bytes. Empty passes of small interlaced images
        // contribute no rows at all.
        long expected = passes.Sum(p => p.Width == 0 || p.Height == 0 ? 0L : (long)p.Height * (1 + header.RowBytes(p.Width)));
        // Inflating to exactly this count means the row loop below never reads past the end of
        // raw.
        byte[]? raw = Inflate(idat.ToArray(), expected);
        if (raw == null)
            return null;

        // With both sides at most MaxSide this is at most 2048 × 2048 × 4 bytes, about 16 MB,
        // within int range.
        var rgba = new byte[header.Width * header.Height * 4];
        // at walks raw across all passes, since each pass's rows follow directly after the
        // previous pass's.
        int at = 0;
        foreach (Pass pass in passes)
        {
            if (pass.Width == 0 || pass.Height == 0)
                continue;

            int rowBytes = header.RowBytes(pass.Width);
            // previous starts all zero for each pass, because the first row of a pass has no row
            // above it and the filters treat that missing row as zeros. After each row the two
            // arrays swap, so the row just finished becomes the row above.
            var previous = new byte[rowBytes];
            var row = new byte[rowBytes];
            for (int y = 0; y < pass.Height; y++)
            {
                byte filter = raw[at];
                Array.Copy(raw, at + 1, row, 0, rowBytes);
                at += 1 + rowBytes;
                // An unknown filter type rejects the whole file.
                if (!Unfilter(filter, row, previous, header.FilterStep))
                    return null;

                for (int x = 0; x < pass.Width; x++)
                {
                    (byte r, byte g, byte b, byte a) = PixelAt(row, x, header, palette, paletteAlpha, key);
                    // Maps the pass pixel back into the full image: in the Adam7 pass starting at
                    // X 4 with StepX 8, pass pixel x 1 on pass row 0 lands at image column 4 + 1 ×
                    // 8 = 12, row 0. Without interlacing the mapping is the identity.
                    int i = ((pass.Y + y * pass.StepY) * header.Width + pass.X + x * pass.StepX) * 4;
                    rgba[i] = r;
                    rgba[i + 1] = g;
                    rgba[i + 2] = b;
                    rgba[i + 3] = a;
                }

                (row, previous) = (previous, row);
            }
        }

        return new CrosshairPixels(header.Width, header.Height, rgba);
    }

    private static Header? ReadHeader(ReadOnlySpan<byte> b)
    {
        uint width = BinaryPrimitives.ReadUInt32BigEndian(b);
        uint height = BinaryPrimitives.ReadUInt32BigEndian(b[4..]);
        // The remaining fields sit at fixed offsets 8 to 12 of the 13-byte IHDR body.
        int depth = b[8], colourType = b[9], compression = b[10], filter = b[11], interlace = b[12];
        // Only the bit depths PNG permits for each colour type pass; e.g. a 16-bit palette or
        // 4-bit RGB is rejected.
        bool allowed = colourType switch
        {
            0 => depth is 1 or 2 or 4 or 8 or 16,
            2 or 4 or 6 => depth is 8 or 16,
            3 => depth is 1 or 2 or 4 or 8,
            _ => false
        };
        // Compression and filter method must be 0, and interlace 0 (none) or 1 (Adam7). Sizes up
        // to int.MaxValue pass here; the caller applies the MaxSide limit.
        if (width == 0 || height == 0 || width > int.MaxValue || height > int.MaxValue || !allowed
            || compression != 0 || filter != 0 || interlace > 1)
            return null;

        return new Header((int)width, (int)height, depth, colourType, interlace == 1);
    }

    /// <summary>
    /// Parsed IHDR fields, plus the sample and byte counts the row code derives from them.
    /// </summary>
    private sealed record Header(int Width, int Height, int Depth, int ColourType, bool Interlaced)
    {
        /// <summary>
        /// Samples per pixel: grey 1, RGB 3, palette index 1, grey-alpha 2, and 4 for colour type
        /// 6, the only other type ReadHeader lets through.
        /// </summary>
        public int Channels =>
            ColourType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 };

        /// <summary>Bits per pixel.</summary>
        public int BitsPerPixel => Channels * Depth;

        /// <summary>The `bpp` of the filtering rules: at least one byte, so that filter 3 (Average) stays defined for 1- and 2-bit pixels.</summary>
        public int FilterStep => Math.Max(1, BitsPerPixel / 8);

        /// <summary>A filtered row's width in bytes, without its filter byte.</summary>
        public int RowBytes(int width) =>
            (int)(((long)width * BitsPerPixel + 7) / 8);
    }

    /// <summary>
    /// One pass of the image: pixels from `(X, Y)` every `(StepX, StepY)`, `Width` × `Height` of them.
    /// </summary>
    private readonly record struct Pass(int X, int Y, int StepX, int StepY, int Width, int Height);

    /// <summary>
    /// Lists the passes whose rows follow one another in the inflated data: one pass covering the
    /// whole image, or the seven Adam7 passes.
    /// </summary>
    private static List<Pass> Passes(Header h)
    {
        if (!h.Interlaced)
            return [new Pass(0, 0, 1, 1, h.Width, h.Height)];

        // Adam7: X, Y, StepX and StepY of each of the seven passes.
        int[][] adam7 = [[0, 0, 8, 8], [4, 0, 8, 8], [0, 4, 4, 8], [2, 0, 4, 4], [0, 2, 2, 4], [1, 0, 2, 2], [0, 1, 1, 2]];
        // Each pass's size counts how many of X, X + Step, … fall inside the image, a rounded-up
        // division; e.g. width 10 with X 4 and StepX 8 gives (10 − 4 + 7) / 8 = 1, and width 1
        // gives 0, so that pass is skipped.
        return adam7.Select(p => new Pass(p[0], p[1], p[2], p[3],
            Math.Max(0, (h.Width - p[0] + p[2] - 1) / p[2]),
            Math.Max(0, (h.Height - p[1] + p[3] - 1) / p[3]))).ToList();
    }

    /// <summary>Exactly <paramref name="expected"/> bytes out of the zlib stream, or null.</summary>
    private static byte[]? Inflate(byte[] packed, long expected)
    {
        // A zero count means no rows at all; the upper cap bounds the single allocation. Images
        // within MaxSide need at most 2048 × (1 + 16384) bytes, about 33.6 MB, for 16-bit RGBA.
        if (expected <= 0 || expected > 1073741823)
            return null;

        using var zlib = new ZLibStream(new MemoryStream(packed), CompressionMode.Decompress);
        var result = new byte[expected];
        int read = 0, n;
        // Read may return fewer bytes than asked, so this loops until the buffer is full or the
        // stream ends; any data after the expected count is left unread.
        while (read < result.Length && (n = zlib.Read(result, read, result.Length - read)) > 0)
            read += n;
        // A stream that ends early gives null; corrupt deflate data surfaces as an
        // InvalidDataException, which Decode catches.
        return read == result.Length ? result : null;
    }

    /// <summary>
    /// Reverses the row's filter in place, byte by byte, with the byte step positions back as the
    /// left neighbour. Byte addition wraps modulo 256, as the filters require.
    /// </summary>
    private static bool Unfilter(byte filter, byte[] row, byte[] previous, int step)
    {
        switch (filter)
        {
            case 0:
                return true;
            case 1:
                // Sub: the first step bytes have no left neighbour and stay as they are.
                for (int i = step; i < row.Length; i++)
                    row[i] += row[i - step];
                return true;
            case 2:
                for (int i = 0; i < row.Length; i++)
                    row[i] += previous[i];
                return true;
            case 3:
                for (int i = 0; i < row.Length; i++)
                {
                    // Average adds the floor of the mean of left and up, summed in int so two
                    // bytes don't wrap before halving.
                    int left = i < step ? 0 : row[i - step];
                    row[i] += (byte)((left + previous[i]) / 2);
                }
                return true;
            case 4:
                for (int i = 0; i < row.Length; i++)
                {
                    // On the first pixel both left and upper-left count as zero.
                    byte left = i >= step ? row[i - step] : (byte)0;
                    byte upLeft = i >= step ? previous[i - step] : (byte)0;
                    row[i] += Paeth(left, previous[i], upLeft);
                }
                return true;
            default:
                // Filter types above 4 are not defined.
                return false;
        }
    }

    /// <summary>
    /// Picks whichever neighbour is nearest to left + up − upLeft, with ties going to left, then
    /// up. E.g. left 10, up 20, upLeft 15: p is 15, the distances are 5, 5 and 0, so upLeft is
    /// returned.
    /// </summary>
    private static byte Paeth(byte left, byte up, byte upLeft)
    {
        int p = left + up - upLeft;
        int pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - upLeft);
        if (pa <= pb && pa <= pc)
            return left;
        return pb <= pc ? up : upLeft;
    }

    /// <summary>One channel of one pixel of an unfiltered row, at the image's own depth.</summary>
    private static int Sample(byte[] row, int x, int channel, Header h)
    {
        // Position in samples from the row start; at 8 and 16 bits it is also a byte or byte-pair
        // index, big-endian for 16.
        int index = x * h.Channels + channel;
        switch (h.Depth)
        {
            case 8:
                return row[index];
            case 16:
                return row[index * 2] << 8 | row[index * 2 + 1];
        }

        // Smaller depths pack samples from the high bits down. E.g. depth 2, x 5: bit 10, so byte
        // 1, shift 8 − 2 − 2 = 4, mask 3. Only grey and palette images reach these depths, so each
        // pixel has one channel.
        int bit = index * h.Depth;
        int shift = 8 - h.Depth - bit % 8;
        return (row[bit / 8] >> shift) & ((1 << h.Depth) - 1);
    }

    /// <summary>
    /// Scales a sample at the given depth to 0–255. 16-bit values round to nearest, so 65535 gives
    /// 255 and 128 gives 0; smaller depths stretch to the full range, e.g. the 2-bit sample 1 gives
    /// 85.
    /// </summary>
    private static byte To8(int sample, int depth) => depth switch
    {
        8 => (byte)sample,
        16 => (byte)((sample * 255 + 32767) / 65535),
        _ => (byte)(sample * 255 / ((1 << depth) - 1))
    };

    /// <summary>
    /// Converts one pixel to straight 8-bit RGBA. The colour key compares raw samples at full
    /// depth, before any scaling to 8 bits.
    /// </summary>
    private static (byte R, byte G, byte B, byte A) PixelAt(byte[] row, int x, Header h, byte[]? palette, byte[]? paletteAlpha, int[]? key)
    {
        switch (h.ColourType)
        {
            case 0:
            {
                int grey = Sample(row, x, 0, h);
                byte v = To8(grey, h.Depth);
                return (v, v, v, key != null && grey == key[0] ? (byte)0 : (byte)255);
            }
            case 2:
            {
                int r = Sample(row, x, 0, h), g = Sample(row, x, 1, h), b = Sample(row, x, 2, h);
                bool transparent = key != null && r == key[0] && g == key[1] && b == key[2];
                return (To8(r, h.Depth), To8(g, h.Depth), To8(b, h.Depth), transparent ? (byte)0 : (byte)255);
            }
            case 3:
            {
                int index = Sample(row, x, 0, h);
                // A packed index can point past a short palette; such a pixel throws
                // InvalidDataException, which Decode reports as a damaged file.
                if (index * 3 >= palette!.Length)
                    throw new InvalidDataException("A colour that isn't in the palette.");
                byte alpha = paletteAlpha != null && index < paletteAlpha.Length ? paletteAlpha[index] : (byte)255;
                return (palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2], alpha);
            }
            case 4:
            {
                byte v = To8(Sample(row, x, 0, h), h.Depth);
                return (v, v, v, To8(Sample(row, x, 1, h), h.Depth));
            }
            default:
                // Colour type 6: four samples, with straight alpha taken as stored.
                return (To8(Sample(row, x, 0, h), h.Depth), To8(Sample(row, x, 1, h), h.Depth),
                    To8(Sample(row, x, 2, h), h.Depth), To8(Sample(row, x, 3, h), h.Depth));
        }
    }

    /// <summary>The pixels as a PNG file: 8-bit RGBA, rows unfiltered, the same pixels always giving the same bytes.</summary>
    public static byte[] Encode(CrosshairPixels pixels)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        using var file = new MemoryStream();
        file.Write(Signature);
        // Bit depth 8 and colour type 6 (RGBA); compression, filter and interlace stay 0.
        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(header, (uint)pixels.Width);
        BinaryPrimitives.WriteUInt32BigEndian(header[4..], (uint)pixels.Height);
        header[8] = 8;
        header[9] = 6;
        WriteChunk(file, "IHDR", header);
        using var packed = new MemoryStream();
        // leaveOpen keeps packed usable after the zlib stream is disposed. Disposing it flushes
        // the last compressed block, so packed.ToArray() has to come after this using block.
        using (var zlib = new ZLibStream(packed, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            for (int y = 0; y < pixels.Height; y++)
            {
                // Filter type 0 before each row; Rgba is read as tightly packed rows of Width × 4
                // bytes.
                zlib.WriteByte(0);
                zlib.Write(pixels.Rgba, y * pixels.Width * 4, pixels.Width * 4);
            }
        }
        // All compressed data goes into one IDAT chunk.
        WriteChunk(file, "IDAT", packed.ToArray());
        WriteChunk(file, "IEND", []);
        return file.ToArray();
    }

    /// <summary>
    /// Writes the length, type, body and a CRC over type and body. Type and body are copied into
    /// one buffer so Crc can run over both in a single pass.
    /// </summary>
    private static void WriteChunk(Stream to, string name, ReadOnlySpan<byte> body)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(number, (uint)body.Length);
        to.Write(number);
        var typed = new byte[4 + body.Length];
        Encoding.ASCII.GetBytes(name.AsSpan(), typed);
        body.CopyTo(typed.AsSpan(4));
        to.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc(typed));
        to.Write(number);
    }

    /// <summary>
    /// Built once, when the class is first used; Crc looks up one entry per byte.
    /// </summary>
    private static readonly uint[] CrcTable = MakeCrcTable();

    /// <summary>
    /// The reflected CRC-32 table PNG chunk CRCs use: each entry is its own index run through eight
    /// shift-and-xor steps.
    /// </summary>
    private static uint[] MakeCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ c >> 1 : c >> 1;
            table[n] = c;
        }
        return table;
    }

    private static uint Crc(ReadOnlySpan<byte> bytes)
    {
        // Starts with all bits set and inverts the result at the end, as PNG's CRC-32 requires.
        uint crc = uint.MaxValue;
        foreach (byte b in bytes)
            crc = CrcTable[(crc ^ b) & 0xFF] ^ crc >> 8;
        return crc ^ uint.MaxValue;
    }

    /// <summary>
    /// Returns source itself when the size is unchanged, otherwise a new image. Width is resized
    /// first on the premultiplied floats, then height on that result, and only then is it converted
    /// back to bytes.
    /// </summary>
    public static CrosshairPixels Resize(CrosshairPixels source, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        if (width == source.Width && height == source.Height)
            return source;

        return Unpremultiply(ResizeAxis(ResizeAxis(Premultiply(source), source.Width, source.Height, width, true),
            width, source.Height, height, false), width, height);
    }

    /// <summary>Premultiplied, so translucent pixels blend as light rather than their colour.</summary>
    private static float[] Premultiply(CrosshairPixels p)
    {
        // Colour is scaled by alpha as a 0–1 fraction while alpha stays in 0–255; e.g. colour 200
        // with alpha 128 becomes about 100.4, and Unpremultiply's 255 / 128 scale brings it back
        // to 200.
        var f = new float[p.Rgba.Length];
        for (int i = 0; i < f.Length; i += 4)
        {
            float a = p.Rgba[i + 3] / 255f;
            f[i] = p.Rgba[i] * a;
            f[i + 1] = p.Rgba[i + 1] * a;
            f[i + 2] = p.Rgba[i + 2] * a;
            f[i + 3] = p.Rgba[i + 3];
        }
        return f;
    }

    private static CrosshairPixels Unpremultiply(float[] f, int width, int height)
    {
        var p = new byte[width * height * 4];
        for (int i = 0; i < f.Length; i += 4)
        {
            // Alpha below 0.5 after resampling rounds to 0, and the pixel is skipped.
            float a = Math.Clamp(MathF.Round(f[i + 3]), 0, 255);
            if (a == 0)
                continue; // nothing of this was covered: left all zero
            // Dividing by the unrounded alpha exactly undoes Premultiply's scaling; the colour is
            // clamped because rounding can push it just past 255.
            float scale = 255f / f[i + 3];
            p[i] = (byte)Math.Clamp(MathF.Round(f[i] * scale), 0, 255);
            p[i + 1] = (byte)Math.Clamp(MathF.Round(f[i + 1] * scale), 0, 255);
            p[i + 2] = (byte)Math.Clamp(MathF.Round(f[i + 2] * scale), 0, 255);
            p[i + 3] = (byte)a;
        }
        return new CrosshairPixels(width, height, p);
    }

    /// <summary>
    /// One 1-D pass. Shrinking averages the source pixels falling in each destination pixel, weighted by how much
    /// of it each one covers; enlarging takes the nearest source pixel.
    /// </summary>
    private static float[] ResizeAxis(float[] from, int width, int height, int to, bool horizontal)
    {
        // longAxis is the dimension being resized and across is the one kept. An unchanged length
        // returns the input array itself.
        int longAxis = horizontal ? width : height;
        if (to == longAxis)
            return from;
        int across = horizontal ? height : width;
        int outLong = horizontal ? to : width;
        // Starts at zero, so each destination value is the sum of the weighted contributions Add
        // makes to it.
        var result = new float[(horizontal ? to * height : width * to) * 4];

        void Add(int s, float weight, int o, int target)
        {
            // Index of source position s on line o. Row length is width, which during the vertical
            // pass is already the new width.
            int n = (horizontal ? o * width + s : s * width + o) * 4;
            for (int k = 0; k < 4; k++)
                result[target + k] += from[n + k] * weight;
        }

        double scale = (double)longAxis / to; // source pixels per destination pixel
        for (int o = 0; o < across; o++)
            for (int d = 0; d < to; d++)
            {
                int target = (horizontal ? o * outLong + d : d * outLong + o) * 4;
                if (to > longAxis)
                {
                    // Enlarging maps the destination centre d + 0.5 into the source. E.g. from 2
                    // to 5 pixels the scale is 0.4, so d 2 lands on 2.5 × 0.4 = 1.0, source pixel
                    // 1. Min guards against rounding past the far end.
                    Add(Math.Min(longAxis - 1, (int)((d + 0.5) * scale)), 1f, o, target);
                    continue;
                }
                // Shrinking: destination d covers the source interval a to b. E.g. from 4 to 3
                // pixels the scale is 4/3, so d 1 covers 1.33 to 2.67 and overlaps pixels 1 and 2
                // by 0.67 each. Each gets weight 0.67 / 1.33 = 0.5, and one destination pixel's
                // weights sum to 1.
                double a = d * scale, b = (d + 1) * scale;
                for (int s = (int)a; s < Math.Min(longAxis, (int)Math.Ceiling(b)); s++)
                {
                    double w = Math.Min(b, s + 1) - Math.Max(a, s);
                    if (w > 0)
                        Add(s, (float)(w / scale), o, target);
                }
            }
        return result;
    }

    /// <summary>
    /// Turns the image by <paramref name="degrees"/> into a <paramref name="width"/> × <paramref name="height"/>
    /// canvas, centred. Right angles are copied pixel for pixel; any other angle is sampled bilinearly.
    /// </summary>
    public static CrosshairPixels Rotate(CrosshairPixels source, int degrees, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Normalises any angle, negative ones included, to 0–359; e.g. −90 becomes 270.
        int turn = ((degrees % 360) + 360) % 360;
        if (turn % 90 == 0)
            return Quarter(source, turn / 90, width, height);

        float[] from = Premultiply(source);
        // The canvas size is independent of the source; canvas pixels that map outside the source
        // get nothing and stay transparent.
        var to = new float[width * height * 4];
        double radians = turn * Math.PI / 180, cos = Math.Cos(radians), sin = Math.Sin(radians);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                // Back through the rotation to the source pixel each destination pixel looks at, centres to centres.
                double dx = x + 0.5 - width / 2.0, dy = y + 0.5 - height / 2.0;
                // Inverse rotation into source coordinates with y pointing down, so a positive
                // angle turns the image clockwise on screen, the same direction as Quarter's 90°.
                double sx = cos * dx + sin * dy + source.Width / 2.0 - 0.5;
                double sy = -sin * dx + cos * dy + source.Height / 2.0 - 0.5;
                Sample(from, source.Width, source.Height, sx, sy, to.AsSpan((y * width + x) * 4, 4));
            }
        return Unpremultiply(to, width, height);
    }

    /// <summary>Bilinear, on premultiplied colour and with a missing neighbour counting as nothing, so the edges fade out softly.</summary>
    private static void Sample(float[] p, int width, int height, double x, double y, Span<float> into)
    {
        // Outside the source every channel reads 0, which is fully transparent in premultiplied
        // form.
        float At(int px, int py, int g)
        {
            return px >= 0 && py >= 0 && px < width && py < height ? p[(py * width + px) * 4 + g] : 0;
        }

        // Math.Floor rather than a cast, so points left of or above the image pick the right
        // neighbour pair; e.g. x −0.5 blends half of an empty pixel with half of pixel 0.
        int left = (int)Math.Floor(x), top = (int)Math.Floor(y);
        float tx = (float)(x - left), ty = (float)(y - top);
        for (int g = 0; g < 4; g++)
            into[g] = At(left, top, g) * (1 - tx) * (1 - ty) + At(left + 1, top, g) * tx * (1 - ty)
                + At(left, top + 1, g) * (1 - tx) * ty + At(left + 1, top + 1, g) * tx * ty;
    }

    /// <summary>
    /// Copies each source pixel to its turned position, shifted by ox and oy to centre the turned
    /// image; if the canvas is smaller, the offsets go negative and pixels outside it are dropped.
    /// E.g. a 3 × 1 image turned once into a 1 × 3 canvas: offsets 0, and source (2, 0) lands at
    /// (0, 2).
    /// </summary>
    private static CrosshairPixels Quarter(CrosshairPixels source, int quarters, int width, int height)
    {
        int w = source.Width, h = source.Height;
        var destination = new byte[width * height * 4];
        // Odd numbers of quarter turns swap the image's width and height.
        int turnedWidth = quarters % 2 == 0 ? w : h, turnedHeight = quarters % 2 == 0 ? h : w;
        int ox = (width - turnedWidth) / 2, oy = (height - turnedHeight) / 2;
        for (int sy = 0; sy < h; sy++)
            for (int sx = 0; sx < w; sx++)
            {
                (int dx, int dy) = quarters switch
                {
                    1 => (h - 1 - sy, sx),               // 90° clockwise: the source's left edge becomes the new top
                    2 => (w - 1 - sx, h - 1 - sy),
                    3 => (sy, w - 1 - sx),               // 270: its right edge becomes the top
                    _ => (sx, sy)
                };
                dx += ox;
                dy += oy;
                if (dx < 0 || dy < 0 || dx >= width || dy >= height)
                    continue;
                Array.Copy(source.Rgba, (sy * w + sx) * 4, destination, (dy * width + dx) * 4, 4);
            }
        return new CrosshairPixels(width, height, destination);
    }
}
