using System.Buffers.Binary;

namespace MediaAnalyzer.Amiga.Formats;

/// <summary>
/// An IFF ILBM picture. The BMHD chunk says how wide and how deep the picture is
/// and how the body is stored; CAMG and CMAP give the screen mode and the colours.
/// </summary>
public static class IffPicture
{
    /// <summary>"FORM" — every IFF file starts with it.</summary>
    internal const uint Form = 0x464F524D;
    /// <summary>"ILBM" — the planar picture form itself.</summary>
    internal const uint Ilbm = 0x494C424D;
    /// <summary>"BMHD" — the picture header.</summary>
    internal const uint Bmhd = 0x424D4844;
    /// <summary>"CMAP" — standard IFF colour map.</summary>
    internal const uint Cmap = 0x434D4150;
    /// <summary>"CAMG" — the Amiga mode word, where HAM and EHB are said.</summary>
    internal const uint Camg = 0x43414D47;
    /// <summary>"BODY" — the picture data.</summary>
    internal const uint Body = 0x424F4459;

    /// <summary>CAMG mode bit: Hold And Modify.</summary>
    private const uint CamgHam = 0x800;
    /// <summary>CAMG mode bit: Extra Half-Brite.</summary>
    private const uint CamgEhb = 0x80;

    /// <summary>True when <paramref name="data"/> is an IFF ILBM picture.</summary>
    public static bool IsIlbm(ReadOnlySpan<byte> data) =>
        data.Length >= 12 && BinaryPrimitives.ReadUInt32BigEndian(data) == Form &&
        BinaryPrimitives.ReadUInt32BigEndian(data[8..]) == Ilbm;

    /// <summary>Decodes an ILBM picture, planar or byte-run packed.</summary>
    public static Picture Decode(ReadOnlySpan<byte> data)
    {
        if (!IsIlbm(data))
            throw new FormatException("not an IFF ILBM picture");

        var chunks = Chunks(data, 12, FormEnd(data, 0), out var cut);
        var look = ReadLook(data, chunks);
        if (look == null)
        {
            foreach (var (id, at, length) in chunks)
                if (id == Form && IsIlbm(data.Slice(at - 8, Math.Min(data.Length - at + 8, length + 8))))
                    return Decode(data.Slice(at - 8, Math.Min(data.Length - at + 8, length + 8)));
            if (Find(chunks, Cmap) is (_, var swatchesAt, var swatchesLength) && swatchesLength >= 3)
                return Swatches(data.Slice(swatchesAt, swatchesLength));
            throw new FormatException("no BMHD chunk");
        }

        if (Find(chunks, Body) is not (_, var bodyAt, var bodyLength))
            throw new FormatException("no BODY chunk");

        var planar = new byte[look.PlaneSize * look.Planes];
        var rows = ReadBody(look, data.Slice(bodyAt, bodyLength), planar);
        var note = $"IFF ILBM, {look.Width}×{look.Height}, {look.Kind}";
        if (cut || rows < look.Height)
            note += $", cut short: {rows:N0} of {look.Height:N0} rows, {data.Length:N0} of {FormEnd(data, 0, true):N0} bytes";
        return new(look.Width, look.Height, Render(look, planar, look.Colours(look.Cmap)), note);
    }

    /// <summary>Reads the look a BMHD (and the CAMG and CMAP around it) describes.</summary>
    internal static Look ReadLook(ReadOnlySpan<byte> data, List<(uint Id, int At, int Length)> chunks)
    {
        if (Find(chunks, Bmhd) is not (_, var bmhdAt, var bmhdLength) || bmhdLength < 20)
            return null;
        var bmhd = data.Slice(bmhdAt, bmhdLength);
        var look = new Look
        {
            Width = BinaryPrimitives.ReadUInt16BigEndian(bmhd),
            Height = BinaryPrimitives.ReadUInt16BigEndian(bmhd[2..]),
            Planes = bmhd[8],
            Masking = bmhd[9],
            Compression = bmhd[10],
        };
        if (look.Width == 0 || look.Height == 0 || look.Planes == 0)
            return null;
        if (look.Planes > 8 && look.Planes != 24)
            throw new FormatException($"{look.Planes} bitplanes are not decoded");
        if (look.Compression > 1)
            throw new FormatException($"compression {look.Compression} is not known");
        if ((long)look.RowBytes * (look.Planes + 1) * look.Height > Array.MaxLength ||
            (long)look.Width * look.Height * 4 > Array.MaxLength)
            throw new FormatException($"{look.Width}×{look.Height} with {look.Planes} bitplanes is too large to decode");
        if (Find(chunks, Camg) is (_, var camgAt, var camgLength) && camgLength >= 4)
            look.CamgValue = BinaryPrimitives.ReadUInt32BigEndian(data[camgAt..]);
        if (Find(chunks, Cmap) is (_, var cmapAt, var cmapLength))
            look.Cmap = data.Slice(cmapAt, cmapLength).ToArray();
        return look;
    }

    /// <summary>
    /// Lists the chunks from <paramref name="pos"/> to <paramref name="end"/>. A chunk
    /// cut short by the end of the file is kept and sets <paramref name="cut"/>.
    /// </summary>
    internal static List<(uint Id, int At, int Length)> Chunks(ReadOnlySpan<byte> data, int pos, int end, out bool cut)
    {
        var chunks = new List<(uint, int, int)>();
        cut = false;
        while (pos + 8 <= end)
        {
            var id = BinaryPrimitives.ReadUInt32BigEndian(data[pos..]);
            var length = (long)BinaryPrimitives.ReadUInt32BigEndian(data[(pos + 4)..]);
            var at = pos + 8;
            if (at + length > data.Length)
            {
                // A chunk cut short still says what it was and where it starts; what
                // its size claims but the file lacks runs to the end.
                cut = true;
                chunks.Add((id, at, data.Length - at));
                break;
            }
            chunks.Add((id, at, (int)length));
            pos = at + (int)length + (int)(length & 1);
        }
        return chunks;
    }

    /// <summary>Where a FORM says it ends, before the file is known to reach there.</summary>
    internal static long FormEnd(ReadOnlySpan<byte> data, int at, bool whole) =>
        at + 8 + BinaryPrimitives.ReadUInt32BigEndian(data[(at + 4)..]);

    internal static int FormEnd(ReadOnlySpan<byte> data, int at) =>
        (int)Math.Min(data.Length, FormEnd(data, at, true));

    internal static (uint Id, int At, int Length)? Find(List<(uint Id, int At, int Length)> chunks, uint id)
    {
        foreach (var chunk in chunks)
            if (chunk.Id == id)
                return chunk;
        return null;
    }

    /// <summary>
    /// Reads a BODY into the planes it was saved as, byte-run packed or not.
    /// Returns how many whole rows came out — a picture cut short still yields the
    /// rows it has.
    /// </summary>
    internal static int ReadBody(Look look, ReadOnlySpan<byte> body, byte[] planar)
    {
        var planes = look.Planes + (look.Masking == 1 ? 1 : 0);
        var rowBytes = look.RowBytes * planes;
        var bytes = look.Compression == 0 ? body.ToArray() : ByteRun1(body, rowBytes * look.Height);
        var have = look.Compression == 0 ? bytes.Length : ByteRun1Length(body, rowBytes * look.Height);
        var rows = Math.Min(look.Height, have / rowBytes);
        // The masking plane is skipped: it is not part of the picture.
        for (var row = 0; row < look.Height; row++)
            for (var plane = 0; plane < look.Planes; plane++)
            {
                var from = (row * planes + plane) * look.RowBytes;
                if (from >= bytes.Length)
                    return rows;
                var n = Math.Min(look.RowBytes, bytes.Length - from);
                Array.Copy(bytes, from, planar, plane * look.PlaneSize + row * look.RowBytes, n);
            }
        return rows;
    }

    /// <summary>Turns planes and a palette into pixels, line by line.</summary>
    internal static byte[] Render(Look look, byte[] planar, (int R, int G, int B)[] colours)
    {
        var (width, height, depth) = (look.Width, look.Height, look.Planes);
        var rowBytes = look.RowBytes;
        var planeSize = look.PlaneSize;
        var ham = look.Ham;
        var rgba = new byte[width * height * 4];
        var values = new int[width];
        for (var y = 0; y < height; y++)
        {
            Array.Clear(values);
            for (var plane = 0; plane < depth; plane++)
            {
                var from = plane * planeSize + y * rowBytes;
                for (var x = 0; x < width; x++)
                    if ((planar[from + (x >> 3)] & (0x80 >> (x & 7))) != 0)
                        values[x] |= 1 << plane;
            }
            int red = 0, green = 0, blue = 0;
            for (var x = 0; x < width; x++)
            {
                var value = values[x];
                if (depth == 24)
                {
                    (red, green, blue) = (value & 0xFF, value >> 8 & 0xFF, value >> 16 & 0xFF);
                }
                else if (ham)
                {
                    // The top two bits say what the low ones do: control 0 takes a
                    // palette colour, the rest hold the last colour and change one
                    // of its components.
                    var control = value >> (depth - 2);
                    var data = value & ((1 << (depth - 2)) - 1);
                    var scaled = depth == 6 ? data * 17 : data << 2 | data >> 4;
                    switch (control)
                    {
                        case 0: (red, green, blue) = colours[Math.Min(data, colours.Length - 1)]; break;
                        case 1: blue = scaled; break;
                        case 2: red = scaled; break;
                        default: green = scaled; break;
                    }
                }
                else
                {
                    (red, green, blue) = colours[Math.Min(value, colours.Length - 1)];
                }
                var at = (y * width + x) * 4;
                rgba[at] = (byte)blue;
                rgba[at + 1] = (byte)green;
                rgba[at + 2] = (byte)red;
                rgba[at + 3] = 255;
            }
        }
        return rgba;
    }

    /// <summary>
    /// The colours of a CMAP, padded out to what the screen mode shows: Extra-
    /// Half-Brite repeats the colours halved in the second 32, and colours the
    /// CMAP lacks otherwise become a gray ramp.
    /// </summary>
    private static (int R, int G, int B)[] Palette(byte[] cmap, int planes, bool ehb)
    {
        var colours = new (int, int, int)[Math.Max(Math.Max(1, cmap == null ? 0 : cmap.Length / 3),
            planes <= 8 ? 1 << Math.Min(planes, 8) : 1)];
        for (var i = 0; i < colours.Length; i++)
        {
            if (cmap != null && i * 3 + 2 < cmap.Length)
                colours[i] = (cmap[i * 3], cmap[i * 3 + 1], cmap[i * 3 + 2]);
            else if (ehb && i is >= 32 and < 64)
            {
                var (r, g, b) = colours[i - 32];
                colours[i] = (r / 2, g / 2, b / 2);
            }
            else
            {
                var gray = colours.Length > 1 ? i * 255 / (colours.Length - 1) : 0;
                colours[i] = (gray, gray, gray);
            }
        }
        return colours;
    }

    /// <summary>
    /// A form with a CMAP but no BMHD holds only a palette. The colours alone,
    /// sixteen to a row with a gap so the edges show under any background.
    /// </summary>
    private static Picture Swatches(ReadOnlySpan<byte> cmap)
    {
        var count = cmap.Length / 3;
        var columns = Math.Min(count, 16);
        var rows = (count + 15) / 16;
        const int scale = 17;
        var width = columns * scale - 1;
        var height = rows * scale - 1;
        var rgba = new byte[width * height * 4];
        for (var i = 0; i < count; i++)
        {
            var (left, top) = (i % 16 * scale, i / 16 * scale);
            for (var y = top; y < top + scale - 1; y++)
                for (var x = left; x < left + scale - 1; x++)
                {
                    var at = (y * width + x) * 4;
                    rgba[at] = cmap[i * 3 + 2];
                    rgba[at + 1] = cmap[i * 3 + 1];
                    rgba[at + 2] = cmap[i * 3];
                    rgba[at + 3] = 255;
                }
        }
        return new(width, height, rgba, $"IFF ILBM palette, {count} colours");
    }

    /// <summary>
    /// PackBits, as IFF uses it: a counted run, or one value many times. Running
    /// out of output ends it, because real files carry a little padding.
    /// </summary>
    internal static byte[] ByteRun1(ReadOnlySpan<byte> src, int expected)
    {
        var dst = new byte[expected];
        int i = 0, n = 0;
        while (i < src.Length && n < expected)
        {
            var control = (sbyte)src[i++];
            if (control >= 0)
            {
                var run = Math.Min(control + 1, Math.Min(expected - n, src.Length - i));
                src.Slice(i, run).CopyTo(dst.AsSpan(n));
                i += control + 1;
                n += run;
            }
            else if (control != -128 && i < src.Length)
            {
                var value = src[i++];
                var run = Math.Min(1 - control, expected - n);
                dst.AsSpan(n, run).Fill(value);
                n += run;
            }
        }
        return dst;
    }

    /// <summary>How many bytes a ByteRun1 stream unpacks to, at most <paramref name="expected"/>.</summary>
    private static int ByteRun1Length(ReadOnlySpan<byte> src, int expected)
    {
        int i = 0, n = 0;
        while (i < src.Length && n < expected)
        {
            var control = (sbyte)src[i++];
            if (control >= 0)
            {
                var run = Math.Min(control + 1, src.Length - i);
                i += control + 1;
                n += run;
            }
            else if (control != -128 && i < src.Length)
            {
                i++;
                n += 1 - control;
            }
        }
        return Math.Min(n, expected);
    }

    /// <summary>What the header and the chunks around it say a picture is.</summary>
    internal sealed class Look
    {
        public int Width, Height, Planes, Masking, Compression;
        public uint CamgValue;
        public byte[] Cmap;

        public int RowBytes => (Width + 15) / 16 * 2;
        public int PlaneSize => RowBytes * Height;
        public bool Ham => (CamgValue & CamgHam) != 0 && Planes is 6 or 8;
        public bool Ehb => (CamgValue & CamgEhb) != 0 || (Planes == 6 && !Ham && (Cmap?.Length ?? 0) / 3 <= 32);
        public string Kind => Planes == 24 ? "24-bit" : Ham ? $"HAM{Planes}" : Ehb && Planes == 6
            ? "Extra-Half-Brite" : $"{1 << Planes} colours";

        public (int R, int G, int B)[] Colours(byte[] cmap) => Palette(cmap, Planes, Ehb);
    }
}
