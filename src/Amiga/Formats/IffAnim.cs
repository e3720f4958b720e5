using System.Buffers.Binary;
using MediaAnalyzer.Pictures;

namespace MediaAnalyzer.Amiga.Formats;

/// <summary>
/// IFF <c>ANIM</c> files: a first picture followed by delta frames, each <c>DLTA</c> changing the bit-planes
/// of the frame before it.
/// </summary>
/// <see href="https://wiki.multimedia.cx/index.php/Amiga_IFF_ANIM"/>
public static class IffAnim {
    private const uint Anim = 0x414E494Du;
    private const uint Anhd = 0x414E4844u;
    private const uint Dlta = 0x444C5441u;

    /// <summary><c>RelTime</c> counts jiffies, sixty to a second.</summary>
    private const double Jiffy = 1.0 / 60.0;

    public static bool IsAnim(ReadOnlySpan<byte> data) =>
        data.Length >= 12 && BinaryPrimitives.ReadUInt32BigEndian(data) == IffPicture.Form
        && BinaryPrimitives.ReadUInt32BigEndian(data[8..]) == Anim;

    /// <summary>
    /// Decodes every frame: the first picture, then each frame's delta applied to a copy of the frame it counts
    /// back to (two frames, for the double-buffered playback the format was made for, unless the header says
    /// otherwise). A frame that cannot be decoded ends the animation there, and the description says so.
    /// </summary>
    public static PictureFile Decode(byte[] data) {
        if (!IsAnim(data))
            throw new FormatException("not an IFF ANIM");
        IffPicture.Look? look = null;
        var states = new List<byte[]>();
        var times = new List<uint>();
        var methods = new List<string>();
        string? stopped = null;
        var forms = IffPicture.Chunks(data, 12, IffPicture.FormEnd(data, 0), out bool cut);
        foreach (var (id, at, length) in forms) {
            if (id != IffPicture.Form || length < 4)
                continue;
            var chunks = IffPicture.Chunks(data, at + 4, at + length, out _);
            var header = IffPicture.Find(chunks, Anhd) is (_, var headerAt, var headerLength) && headerLength >= 20
                ? ReadHeader(data.AsSpan(headerAt, headerLength)) : null;
            if (look == null) {
                look = IffPicture.ReadLook(data, chunks) ?? throw new FormatException("the first picture has no BMHD chunk");
                if (IffPicture.Find(chunks, IffPicture.Body) is not (_, var bodyAt, var bodyLength))
                    throw new FormatException("the first picture has no BODY chunk");
                var first = new byte[look.PlaneSize * look.Planes];
                IffPicture.ReadBody(look, data.AsSpan(bodyAt, bodyLength), first);
                states.Add(first);
                times.Add(header?.RelTime ?? 0);
                continue;
            }
            if (header == null)
                continue;
            try {
                // Whole frames and XOR frames carry a BODY, the others a DLTA.
                var (_, deltaAt, deltaLength) = IffPicture.Find(chunks, header.Operation is 0 or 1 ? IffPicture.Body : Dlta)
                    ?? throw new FormatException("the frame holds no delta");
                var delta = data.AsSpan(deltaAt, deltaLength);
                var back = states[Math.Max(0, states.Count - (header.Interleave == 0 ? 2 : header.Interleave))];
                var state = header.Operation == 0 ? new byte[back.Length] : (byte[])back.Clone();
                if (header.Operation == 0)
                    IffPicture.ReadBody(look, delta, state);
                else if (header.Operation == 1)
                    XorBody(look, header, delta, state);
                else
                    ApplyDelta(look, header, delta, state);
                if (Method(header.Operation) is { } method && !methods.Contains(method))
                    methods.Add(method);
                states.Add(state);
                times.Add(header.RelTime);
            }
            catch (FormatException e) {
                stopped = $"stops at frame {states.Count + 1}: {e.Message}";
                break;
            }
        }
        if (look == null)
            throw new FormatException("the ANIM holds no picture");

        // A frame with no time of its own is shown as long as the first that has one.
        uint usual = times.FirstOrDefault(t => t > 0, 1u);
        var colours = look.Colours(look.Cmap);
        var frames = states.Select((state, i) => new PictureFrame(TimeSpan.FromSeconds((times[i] > 0 ? times[i] : usual) * Jiffy),
            () => IffPicture.Render(look, state, colours))).ToList();
        var note = $"IFF ANIM, {look.Width}×{look.Height}, {look.Kind}, {frames.Count:N0} frames";
        if (methods.Count > 0)
            note += ", " + string.Join(", ", methods);
        if (stopped != null)
            note += ", " + stopped;
        else if (cut)
            note += ", cut short";
        return new PictureFile(look.Width, look.Height, frames, note);
    }

    /// <summary>A name for a compression method, or null for one that is not known.</summary>
    private static string? Method(int op) => op switch {
        0 => "whole frames (op 0)",
        1 => "XOR (op 1)",
        2 => "Long Delta (op 2)",
        3 => "Short Delta (op 3)",
        4 => "General Delta (op 4)",
        5 => "Byte Vertical Delta (op 5)",
        6 => "Stereo Byte Vertical Delta (op 6)",
        7 => "Short/Long Vertical Delta (op 7)",
        8 => "Word/Long Vertical Delta (op 8)",
        74 => "Delta J (op J)",
        100 => "Scala Long Vertical (op 100)",
        101 => "Scala Short Vertical (op 101)",
        _ => null
    };

    private sealed record Header(int Operation, int Mask, int W, int H, int X, int Y, uint RelTime,
        int Interleave, uint Bits) {
        public bool Long => (Bits & 1) != 0;
        public bool Xor => (Bits & 2) != 0;
    }

    private static Header ReadHeader(ReadOnlySpan<byte> a) => new(
        a[0], a[1], BinaryPrimitives.ReadUInt16BigEndian(a[2..]), BinaryPrimitives.ReadUInt16BigEndian(a[4..]),
        BinaryPrimitives.ReadInt16BigEndian(a[6..]), BinaryPrimitives.ReadInt16BigEndian(a[8..]),
        BinaryPrimitives.ReadUInt32BigEndian(a[14..]), a[18], a.Length >= 24 ? BinaryPrimitives.ReadUInt32BigEndian(a[20..]) : 0);

    private static void ApplyDelta(IffPicture.Look look, Header h, ReadOnlySpan<byte> dlta, byte[] state) {
        switch (h.Operation) {
            case 2: LongShortDelta(look, dlta, state, 4); break;
            case 3: LongShortDelta(look, dlta, state, 2); break;
            case 4: GeneralDelta(look, h, dlta, state); break;
            case 5:
            case 6: ByteVertical(look, h, dlta, state); break;
            case 7: SeparateListVertical(look, h, dlta, state); break;
            case 8: WordLongVertical(look, h, dlta, state); break;
            case 74: DeltaJ(look, h, dlta, state); break;
            case 100: ScalaVertical(look, h, dlta, state, 4); break;
            case 101: ScalaVertical(look, h, dlta, state, 2); break;
            default: throw new FormatException($"compression method {h.Operation} is not known");
        }
    }

    private static uint Read(ReadOnlySpan<byte> s, int at, int size) {
        if (at < 0 || at + size > s.Length)
            throw new FormatException("the delta runs past the end of its chunk");
        return size switch { 1 => s[at], 2 => BinaryPrimitives.ReadUInt16BigEndian(s[at..]),
            _ => BinaryPrimitives.ReadUInt32BigEndian(s[at..]) };
    }

    /// <summary>An element read as a signed number.</summary>
    private static int Signed(uint value, int size) => size switch {
        1 => unchecked((sbyte)value),
        2 => unchecked((short)value),
        _ => unchecked((int)value)
    };

    /// <summary>One element of a delta, at a plane's own offset; anything off the bitmap is skipped, not clamped.</summary>
    private static void Put(byte[] state, IffPicture.Look look, int plane, long offset, uint value, int size, bool xor) {
        if (offset < 0 || offset + size > look.PlaneSize)
            return;
        int at = plane * look.PlaneSize + (int)offset;
        for (int b = 0; b < size; b++) {
            byte v = (byte)(value >> 8 * (size - 1 - b));
            if (xor) state[at + b] ^= v; else state[at + b] = v;
        }
    }

    /// <summary>The pointers at the head of a delta, by bit-plane.</summary>
    private static int[] Pointers(ReadOnlySpan<byte> dlta, int count) {
        int[] p = new int[count];
        for (int i = 0; i < count; i++)
            p[i] = (int)Read(dlta, i * 4, 4);
        return p;
    }

    /// <remarks>An XOR body: for each row the planes the mask selects, one after another, placed at the header's position.</remarks>
    private static void XorBody(IffPicture.Look look, Header h, ReadOnlySpan<byte> body, byte[] state) {
        int planes = Enumerable.Range(0, look.Planes).Count(p => (h.Mask & (1 << p)) != 0);
        int width = (h.W + 15) / 16 * 2;
        int size = width * planes * h.H;
        byte[] bits = look.Compression == 1 ? IffPicture.ByteRun1(body, size) : body.ToArray();
        int at = 0;
        for (int y = 0; y < h.H; y++)
            for (int p = 0; p < look.Planes; p++) {
                if ((h.Mask & (1 << p)) == 0)
                    continue;
                for (int x = 0; x < h.W; x++) {
                    int column = at + (x >> 3);
                    if (column >= bits.Length || (bits[column] & (0x80 >> (x & 7))) == 0)
                        continue;
                    int ax = h.X + x, ay = h.Y + y;
                    if (ax >= 0 && ay >= 0 && ax < look.Width && ay < look.Height)
                        state[p * look.PlaneSize + ay * look.RowBytes + (ax >> 3)] ^= (byte)(0x80 >> (ax & 7));
                }
                at += width;
            }
    }

    /// <summary>The long and short delta methods, opcodes 2 and 3.</summary>
    /// <remarks>
    /// Eight pointers, one per plane, each to a list of signed words: a non-negative one advances the offset
    /// and is followed by one element; −1 closes the list; any other −n advances the offset by n − 2 and is
    /// followed by a count and that many consecutive elements.  A plane with no list keeps last frame's state.
    /// </remarks>
    private static void LongShortDelta(IffPicture.Look look, ReadOnlySpan<byte> dlta, byte[] state, int unit) {
        int[] p = Pointers(dlta, 8);
        for (int plane = 0; plane < Math.Min(look.Planes, 8); plane++) {
            int at = p[plane];
            if (at == 0)
                continue;
            long off = 0;
            while (true) {
                int n = Signed(Read(dlta, at, 2), 2);
                at += 2;
                if (n == -1)
                    break;
                if (n >= 0) {
                    off += n;
                    Put(state, look, plane, off * unit, Read(dlta, at, unit), unit, false);
                    at += unit;
                }
                else {
                    off += -n - 2;
                    int elements = (int)Read(dlta, at, 2);
                    at += 2;
                    for (int i = 0; i < elements; i++) {
                        Put(state, look, plane, (off + i) * unit, Read(dlta, at, unit), unit, false);
                        at += unit;
                    }
                    off += Math.Max(0, elements - 1);
                }
            }
        }
    }

    /// <summary>The general delta, opcode 4.</summary>
    /// <remarks>
    /// Sixteen pointers, counted in words: eight to each plane's data and eight to its control, which holds
    /// pairs of an offset (all ones closes) and a signed count.  A positive count takes that many data
    /// elements, a negative one repeats a single element −count times.  Bit 5 of the header's bits makes the
    /// control four bytes wide, bit 4 steps a whole row from one element to the next.
    /// </remarks>
    private static void GeneralDelta(IffPicture.Look look, Header h, ReadOnlySpan<byte> dlta, byte[] state) {
        int unit = h.Long ? 4 : 2;
        int wordSize = (h.Bits & 32) != 0 ? 4 : 2;
        int rowStep = (h.Bits & 16) != 0 ? look.RowBytes : unit;   // bit 4 steps down the column instead of across
        uint eod = wordSize == 4 ? 0xffffffffu : 0xffff;
        int[] ptrs = Pointers(dlta, 16);
        for (int plane = 0; plane < Math.Min(look.Planes, 8); plane++) {
            if (ptrs[plane + 8] == 0)
                continue;
            int data = ptrs[plane] * 2, at = ptrs[plane + 8] * 2;
            while (true) {
                uint offset = Read(dlta, at, wordSize);
                if (offset == eod)
                    break;
                int count = Signed(Read(dlta, at + wordSize, wordSize), wordSize);
                at += wordSize * 2;
                long put = offset * unit;
                if (count < 0) {
                    uint v = Read(dlta, data, unit);
                    data += unit;
                    for (int i = count; i < 0; i++) {
                        Put(state, look, plane, put, v, unit, h.Xor);
                        put += rowStep;
                    }
                }
                else
                    for (int i = 0; i < count; i++) {
                        Put(state, look, plane, put, Read(dlta, data, unit), unit, h.Xor);
                        put += rowStep;
                        data += unit;
                    }
            }
        }
    }

    /// <summary>Byte vertical, opcodes 5 and 6.</summary>
    /// <remarks>
    /// Eight pointers to per-plane lists with one entry per byte column: an op count, then the ops.  Zero is
    /// followed by a run length and a byte repeated down the column, an op with the top bit set by that many
    /// literal bytes, and any other op skips that many rows.
    /// </remarks>
    private static void ByteVertical(IffPicture.Look look, Header h, ReadOnlySpan<byte> dlta, byte[] state) {
        int[] p = Pointers(dlta, 8);
        for (int plane = 0; plane < Math.Min(look.Planes, 8); plane++) {
            int at = p[plane];
            if (at == 0)
                continue;
            for (int column = 0; column < look.RowBytes; column++) {
                int skip = (int)Read(dlta, at++, 1), y = 0;
                for (int i = 0; i < skip; i++) {
                    int op = (int)Read(dlta, at++, 1);
                    if (op == 0) {
                        int repeat = (int)Read(dlta, at++, 1);
                        uint v = Read(dlta, at++, 1);
                        for (int r = 0; r < repeat; r++) {
                            Put(state, look, plane, (long)y * look.RowBytes + column, v, 1, h.Xor);
                            y++;
                        }
                    }
                    else if ((op & 0x80) != 0) {
                        for (int c = 0; c < (op & 0x7f); c++) {
                            Put(state, look, plane, (long)y * look.RowBytes + column, Read(dlta, at++, 1), 1, h.Xor);
                            y++;
                        }
                    }
                    else
                        y += op;
                }
            }
        }
    }

    /// <summary>The columns of a row, the last two bytes taken as one when a delta's unit leaves some over.</summary>
    private static IEnumerable<(int At, int Size)> Columns(IffPicture.Look look, int unit) {
        int at = 0;
        for (; at + unit <= look.RowBytes; at += unit)
            yield return (at, unit);
        if (at < look.RowBytes)
            yield return (at, 2);
    }

    /// <summary>Separate column-list vertical, opcode 7.</summary>
    /// <remarks>
    /// As <see cref="ByteVertical"/>, but the ops sit in one list per plane and the data, in elements of four
    /// or two bytes, in a second list that the other eight pointers address.
    /// </remarks>
    private static void SeparateListVertical(IffPicture.Look look, Header h, ReadOnlySpan<byte> dlta, byte[] state) {
        int[] ctl = Pointers(dlta, 16);
        for (int plane = 0; plane < Math.Min(look.Planes, 8); plane++) {
            int at = ctl[plane], data = ctl[plane + 8];
            if (at == 0)
                continue;
            foreach ((int column, int unit) in Columns(look, h.Long ? 4 : 2)) {
                int skip = (int)Read(dlta, at++, 1), y = 0;
                for (int i = 0; i < skip; i++) {
                    int op = (int)Read(dlta, at++, 1);
                    if (op == 0) {
                        int repeat = (int)Read(dlta, at++, 1);
                        uint v = Read(dlta, data, unit);
                        data += unit;
                        for (int r = 0; r < repeat; r++) {
                            Put(state, look, plane, (long)y * look.RowBytes + column, v, unit, false);
                            y++;
                        }
                    }
                    else if ((op & 0x80) != 0) {
                        for (int c = 0; c < (op & 0x7f); c++) {
                            Put(state, look, plane, (long)y * look.RowBytes + column, Read(dlta, data, unit), unit, false);
                            y++;
                            data += unit;
                        }
                    }
                    else
                        y += op;
                }
            }
        }
    }

    /// <summary>Word/long vertical, opcode 8.</summary>
    /// <remarks>
    /// Per column an op count, then the ops, all in elements of four or two bytes: zero is followed by a run
    /// length and a value repeated down the column (never past the last row), an op with the top bit set by
    /// that many literal elements, and any other op skips that many rows.
    /// </remarks>
    private static void WordLongVertical(IffPicture.Look look, Header h, ReadOnlySpan<byte> dlta, byte[] state) {
        int[] p = Pointers(dlta, 8);
        for (int plane = 0; plane < Math.Min(look.Planes, 8); plane++) {
            int at = p[plane];
            if (at == 0)
                continue;
            foreach ((int column, int unit) in Columns(look, h.Long ? 4 : 2)) {
                uint literal = unit == 4 ? 0x80000000 : 0x8000;
                long rows = Read(dlta, at, unit);
                long y = 0;
                at += unit;
                for (long r = 0; r < rows; r++) {
                    uint add = Read(dlta, at, unit);
                    at += unit;
                    if (add == 0) {
                        uint skip = Read(dlta, at, unit);
                        uint v = Read(dlta, at + unit, unit);
                        at += unit * 2;
                        for (uint s = 0; s < skip && y < look.Height; s++, y++)
                            Put(state, look, plane, y * look.RowBytes + column, v, unit, h.Xor);
                    }
                    else if ((add & literal) != 0) {
                        uint count = add & ~literal;
                        for (uint i = 0; i < count; i++) {
                            Put(state, look, plane, y * look.RowBytes + column, Read(dlta, at, unit), unit, h.Xor);
                            y++;
                            at += unit;
                        }
                    }
                    else
                        y += add;
                }
            }
        }
    }

    /// <summary>Delta J, opcode 74.</summary>
    /// <remarks>
    /// A series of commands of a word each: 1 is followed by a row count, 2 by a row count and a width in
    /// bytes, and either by an entry count; anything else ends the delta.  Each entry is a word offset and
    /// then, for every row and plane, that many bytes, padded to a word.  The offsets assume rows of 40 bytes
    /// and are moved, centred, onto a bitmap narrower than 320 pixels.
    /// </remarks>
    private static void DeltaJ(IffPicture.Look look, Header h, ReadOnlySpan<byte> dlta, byte[] state) {
        int kludge = look.Width < 320 ? (320 - look.Width) / 8 / 2 : 0;
        long Where(uint offset) {
            if (kludge == 0)
                return offset;
            return (offset / 40u * look.RowBytes) + (offset % 40u) - kludge;
        }
        int at = 0;
        while (at + 2 <= dlta.Length) {
            uint opt = Read(dlta, at, 2);
            at += 2;
            if (opt is not (1 or 2))
                break;
            int each, repeat, count;
            if (opt == 1) {
                each = (int)Read(dlta, at, 2);
                repeat = 1;
                at += 2;
            }
            else {
                each = (int)Read(dlta, at, 2);
                repeat = (int)Read(dlta, at + 2, 2);
                at += 4;
            }
            count = (int)Read(dlta, at, 2);
            at += 2;
            for (int i = 0; i < count; i++) {
                int entry = at;
                long put = Where(Read(dlta, at, 2));
                at += 2;
                for (int r = 0; r < each; r++)
                    for (int p = 0; p < look.Planes; p++)
                        for (int b = 0; b < repeat; b++)
                            Put(state, look, p, put + r * look.RowBytes + b, Read(dlta, at++, 1), 1, h.Xor);
                if ((at - entry & 1) != 0)
                    at++;
            }
        }
    }

    /// <summary>Scala vertical, opcodes 100 and 101.</summary>
    /// <remarks>
    /// One pointer per plane (−1 ends the planes), each to an element count, then per element a signed count
    /// and a four byte plane offset: a positive count repeats one following value, a negative one takes that
    /// many values.  Bit 6 of the header's bits doubles the step from row to row.
    /// </remarks>
    private static void ScalaVertical(IffPicture.Look look, Header h, ReadOnlySpan<byte> dlta, byte[] state, int unit) {
        int[] ptrs = Pointers(dlta, 8);
        int down = look.RowBytes * ((h.Bits & 64) != 0 ? 2 : 1);
        for (int plane = 0; plane < Math.Min(look.Planes, 8); plane++) {
            int at = ptrs[plane];
            if (at == -1)
                break;
            if (at == 0)
                continue;
            long count = Read(dlta, at, unit);
            at += unit;
            for (long i = 0; i < count; i++) {
                int n = Signed(Read(dlta, at, unit), unit);
                long put = Read(dlta, at + unit, 4);
                at += unit + 4;
                if (n > 0) {
                    uint v = Read(dlta, at, unit);
                    at += unit;
                    for (int r = 0; r < n; r++) {
                        Put(state, look, plane, put, v, unit, false);
                        put += down;
                    }
                }
                else
                    for (int r = 0; r < -n; r++) {
                        Put(state, look, plane, put, Read(dlta, at, unit), unit, false);
                        put += down;
                        at += unit;
                    }
            }
        }
    }
}

public sealed record Picture(int Width, int Height, byte[] Bgra, string Description);
