using System.Buffers.Binary;
using System.IO.Compression;
using MediaAnalyzer.Amiga.Formats;

namespace MediaAnalyzer.Pictures;

/// <summary>The C64's own picture files - Koala, Advanced Art Studio, Art Studio and Doodle.</summary>
public static class C64Picture
{
    public static bool IsPicture(ReadOnlySpan<byte> d)
    {
        return Of(d) != null;
    }

    enum Kind { Koala, AdvancedArtStudio, ArtStudio, Doodle }

    record Layout(Kind Kind, string Name, int Load, int Length, bool Multicolour,
                  int Bitmap, int Screen, int ColourRam, int Background);

    static readonly Layout[] Layouts =
    [
        new(Kind.Koala, "Koala Painter", 0x6000, 10003, true, 0, 8000, 9000, 10000),
        new(Kind.AdvancedArtStudio, "Advanced Art Studio", 0x2000, 10018, true, 0, 8000, 9016, 9001),
        // Art Studio carries no background byte
        new(Kind.ArtStudio, "Art Studio", 0x2000, 9009, false, 0, 8000, -1, -1),
        // Doodle loads to $5C00: the screen colours first, the bitmap 1024 bytes on
        new(Kind.Doodle, "Doodle!", 0x5C00, 9218, false, 1024, 0, -1, -1),
    ];

    static Layout? Of(ReadOnlySpan<byte> d)
    {
        if (d.Length < 2) return null;
        int load = d[0] | d[1] << 8;
        foreach (var l in Layouts)
            if (l.Load == load && l.Length == d.Length) return l;
        return null;
    }

    /// <summary>The 16 colours of the C64, as 0x00RRGGBB.</summary>
    public static readonly int[] Palette =
    [
        0x000000, 0xFFFFFF, 0x68372B, 0x70A4B2, 0x6F3D86, 0x588D43, 0x352879, 0xB8C76F,
        0x6F4F25, 0x433900, 0x9A6759, 0x444444, 0x6C6C6C, 0x9AD284, 0x6C5EB5, 0x959595,
    ];

    public static Amiga.Formats.Picture Decode(ReadOnlySpan<byte> file)
    {
        var l = Of(file) ?? throw new FormatException("not a C64 picture this viewer knows");
        var d = file[2..];                                           // strip the load address
        var bgra = new byte[320 * 200 * 4];

        void Put(int x, int y, int colour)
        {
            // Multicolour pixels are drawn twice wide, so the picture is 160 by 200
            int c = Palette[colour & 15];
            int at = (y * 320 + x) * 4;
            bgra[at] = (byte)c;
            bgra[at + 1] = (byte)(c >> 8);
            bgra[at + 2] = (byte)(c >> 16);
            bgra[at + 3] = 255;
        }

        int bg = l.Multicolour ? d[l.Background] & 15 : 0;
        for (int cell = 0; cell < 1000; cell++)
        {
            // 8000 bytes, the bitmap laid out in 8 by 8 cells
            int x0 = (cell % 40) * 8, y0 = (cell / 40) * 8;
            int screen = d[l.Screen + cell], c1 = screen >> 4, c2 = screen & 15;
            int c3 = l.Multicolour ? d[l.ColourRam + cell] & 15 : 0;
            for (int row = 0; row < 8; row++)
            {
                byte bits = d[l.Bitmap + cell * 8 + row];
                if (l.Multicolour)
                    for (int p = 0; p < 4; p++)
                    {
                        int colour = ((bits >> (6 - p * 2)) & 3) switch
                        {
                            0 => bg, 1 => c1, 2 => c2, _ => c3,
                        };
                        Put(x0 + p * 2, y0 + row, colour);
                        Put(x0 + p * 2 + 1, y0 + row, colour);
                    }
                else
                    for (int b = 0; b < 8; b++)
                        Put(x0 + b, y0 + row, ((bits >> (7 - b)) & 1) != 0 ? c1 : c2);

            }
        }

        string how = l.Multicolour
            ? $"{l.Name}, multicolour, 160 × 200, drawn two pixels wide"
            : $"{l.Name}, hires, 320 × 200";
        return new Amiga.Formats.Picture(320, 200, bgra, how);
    }
}

/// <summary>ZSoft PCX - a picture with a 128-byte header and a run-encoded body.</summary>
public static class PcxPicture
{
    // The standard 16 EGA colours, for files whose header holds no palette
    static readonly int[] Ega =
        [0x000000, 0x0000AA, 0x00AA00, 0x00AAAA, 0xAA0000, 0xAA00AA, 0xAA5500, 0xAAAAAA,
         0x555555, 0x5555FF, 0x55FF55, 0x55FFFF, 0xFF5555, 0xFF55FF, 0xFFFF55, 0xFFFFFF];

    public static bool IsPcx(ReadOnlySpan<byte> d)
    {
        if (d.Length <= 128 || d[0] != 10 || d[1] is not (0 or 2 or 3 or 4 or 5)
            || d[2] > 1 || d[3] is not (1 or 2 or 4 or 8)
            || d[65] is < 1 or > 4
            || BinaryPrimitives.ReadUInt16LittleEndian(d[8..]) < BinaryPrimitives.ReadUInt16LittleEndian(d[4..])
            || BinaryPrimitives.ReadUInt16LittleEndian(d[10..]) < BinaryPrimitives.ReadUInt16LittleEndian(d[6..]))
            return false;
        return BinaryPrimitives.ReadUInt16LittleEndian(d[66..]) > 0;
    }

    public static Amiga.Formats.Picture Decode(ReadOnlySpan<byte> d)
    {
        if (!IsPcx(d)) throw new FormatException("not a PCX picture");
        int version = d[1], bpp = d[3], planes = d[65];
        int w = BinaryPrimitives.ReadUInt16LittleEndian(d[8..]) - BinaryPrimitives.ReadUInt16LittleEndian(d[4..]) + 1;
        int h = BinaryPrimitives.ReadUInt16LittleEndian(d[10..]) - BinaryPrimitives.ReadUInt16LittleEndian(d[6..]) + 1;
        int stride = BinaryPrimitives.ReadUInt16LittleEndian(d[66..]);
        if ((long)stride * 8 < (long)w * bpp)
            throw new FormatException("its lines are narrower than the picture");
        if ((long)stride * planes * h > Array.MaxLength || (long)w * h * 4 > Array.MaxLength)
            throw new FormatException("the picture is larger than can be held");

        // 256 colour files end with the palette behind a marker byte of 12
        bool vga = bpp == 8 && planes == 1 && d.Length >= 128 + 769 && d[^769] == 12;
        int bodyEnd = vga ? d.Length - 769 : d.Length;

        int row = stride * planes, total = row * h;
        var data = new byte[total];
        int at = 128, filled = 0;
        if (d[2] == 1)
            while (at < bodyEnd && filled < total)
            {
                byte b = d[at++];
                if ((b & 0xC0) == 0xC0)
                {
                    if (at >= bodyEnd) break;
                    int runLen = Math.Min(b & 0x3F, total - filled);
                    data.AsSpan(filled, runLen).Fill(d[at++]);
                    filled += runLen;
                }
                else data[filled++] = b;
            }
        else
        {
            // An uncompressed body is copied as it stands
            filled = Math.Min(total, bodyEnd - 128);
            d.Slice(128, filled).CopyTo(data);
        }

        // Build the colours and where they go
        var palette = new int[256];
        string how;
        if (bpp == 8 && planes >= 3)
        {
            how = "24-bit";
        }
        else if (bpp == 8)
        {
            int p = d.Length - 768;
            for (int i = 0; i < 256; i++)
                palette[i] = vga
                    ? (d[p + i * 3] << 16) | (d[p + i * 3 + 1] << 8) | d[p + i * 3 + 2]
                    : i * 0x010101;                                  // greyscale pictures have no palette
            how = vga ? "256 colours" : "256 greys, no palette";
        }
        else if (bpp == 1 && planes == 1)
        {
            palette[1] = 0xFFFFFF;
            how = "black and white";
        }
        else
        {
            // CGA/EGA pictures keep their 16 colours in the header itself
            for (int i = 0; i < 16; i++)
                palette[i] = version == 3 ? Ega[i] : (d[16 + i * 3] << 16) | (d[16 + i * 3 + 1] << 8) | d[16 + i * 3 + 2];
            how = $"{1 << (bpp * planes)} colours";
        }

        var bgra = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
        {
            int o = y * planes * stride;
            for (int x = 0; x < w; x++)
            {
                int c;
                if (bpp == 8 && planes >= 3) c = (data[o + x] << 16) | (data[o + stride + x] << 8) | data[o + 2 * stride + x];
                else
                {
                    int index = 0;
                    for (int p = 0; p < planes; p++)
                    {
                        int xn = x * bpp;
                        int bits = (data[o + p * stride + (xn >> 3)] >> (8 - bpp - (xn & 7))) & ((1 << bpp) - 1);
                        index |= bits << (p * bpp);
                    }
                    c = palette[index & 255];
                }
                int px = (y * w + x) * 4;
                bgra[px] = (byte)c; bgra[px + 1] = (byte)(c >> 8); bgra[px + 2] = (byte)(c >> 16); bgra[px + 3] = 255;
            }
        }

        string version_ = $"PCX version {version}, {w}×{h}, {how}";
        if (filled < total) version_ += $", cut short: {filled / Math.Max(1, planes * stride):N0} of {h:N0} rows";
        return new Amiga.Formats.Picture(w, h, bgra, version_);
    }
}

/// <summary>
/// One image in a picture - what is on screen and how long it stays there.
/// The drawing waits until asked, which matters to an animation.
/// </summary>
public sealed class PictureFrame
{
    readonly Func<byte[]> draw;
    public PictureFrame(TimeSpan duration, Func<byte[]> draw)
    { this.draw = draw; Duration = duration; }
    public TimeSpan Duration { get; }
    public byte[] Bgra() => draw();
}

/// <summary>
/// A picture - a single image, or an animation of them. An animated one plays its frames;
/// a still one is a single frame held indefinitely.
/// </summary>
public sealed record PictureFile(int Width, int Height, IReadOnlyList<PictureFrame> Frames, string Description);

/// <summary>
/// Reads whatever picture a file is - an animation, or one image in any of the formats
/// that can carry one. Anything else comes back as nothing.
/// </summary>
public static class PictureReader
{
    public static bool IsPicture(ReadOnlySpan<byte> data)
        => IffAnim.IsAnim(data) || IffPicture.IsIlbm(data) || PcxPicture.IsPcx(data)
        || C64Picture.IsPicture(data) || WindowsPicture.Kind(data) != null;

    public static PictureFile? Read(byte[] data)
    {
        if (IffAnim.IsAnim(data)) return IffAnim.Decode(data);
        if (IffPicture.IsIlbm(data)) return Still(IffPicture.Decode(data));
        if (PcxPicture.IsPcx(data)) return Still(PcxPicture.Decode(data));
        if (C64Picture.IsPicture(data)) return Still(C64Picture.Decode(data));
        if (WindowsPicture.Kind(data) != null) return WindowsPicture.Decode(data);
        return null;
    }

    public static PictureFile Still(Amiga.Formats.Picture p)
    {
        var bgra = p.Bgra;
        return new PictureFile(p.Width, p.Height,
            [new PictureFrame(TimeSpan.Zero, () => bgra)], p.Description);
    }
}
