namespace MediaAnalyzer.Disks.Cbm;

/// <summary>Group coded recording — the Commodore disk drive's own way of laying bits on a disk.</summary>
/// <remarks>
/// Each four bits of a byte go to a five-bit group from this 16-entry table, so a byte takes ten cells. The
/// groups never put more than two 0s in a row, and never ten 1s, which only a sync is made of.
/// </remarks>
public static class Gcr
{
    /// <summary>For each four-bit group, the five bits laid in its place.</summary>
    private static readonly byte[] Codes = { 0b01010, 0b01011, 0b10010, 0b10011, 0b01110, 0b01111,
        0b10110, 0b10111, 0b01001, 0b11001, 0b11010, 0b11011, 0b01101, 0b11101, 0b11110, 0b10101 };

    /// <summary>The four-bit number a five-bit group stands for — −1 where the group is none the drive ever writes.</summary>
    private static readonly sbyte[] Nibbles = MakeNibbles();

    private static sbyte[] MakeNibbles()
    {
        var table = new sbyte[32];
        Array.Fill(table, (sbyte)-1);
        for (var i = 0; i < 16; i++) table[Codes[i]] = (sbyte)i;
        return table;
    }

    /// <summary>
    /// The bytes these cells stand for, read in groups of five from <paramref name="at"/>. A group the
    /// drive would not have written reads as 0 and is counted.
    /// </summary>
    public static byte[] Decode(byte[] cells, int at, int bytes, out int errors)
    {
        var output = new byte[bytes];
        errors = 0;
        var i = at;
        for (var b = 0; b < bytes; b++)
        {
            var value = 0;
            for (var pair = 0; pair < 2; pair++)
            {
                var group = 0;
                for (var bit = 0; bit < 5; bit++) group = group << 1 | cells[i++];
                var nibble = Nibbles[group];
                if (nibble < 0) { errors++; nibble = 0; }
                value = value << 4 | nibble;
            }
            output[b] = (byte)value;
        }
        return output;
    }

    /// <summary>The group coded bits a block of bytes is written out as, eight to a byte, high bit first.</summary>
    public static byte[] Encode(ReadOnlySpan<byte> data)
    {
        var cells = new byte[(data.Length * 10 + 7) / 8];
        var i = 0;
        foreach (var b in data)
        {
            var pattern = Codes[b >> 4] << 5 | Codes[b & 15];
            for (var bit = 9; bit >= 0; bit--)
            {
                if (((pattern >> bit) & 1) != 0) cells[i >> 3] |= (byte)(0x80 >> (i & 7));
                i++;
            }
        }
        return cells;
    }

    /// <summary>A block of bytes with its bits kept apart, one to a cell, high bit first.</summary>
    public static byte[] Cells(ReadOnlySpan<byte> bytes)
    {
        var cells = new byte[bytes.Length * 8];
        for (var b = 0; b < bytes.Length; b++)
            for (var bit = 0; bit < 8; bit++)
                cells[b * 8 + bit] = (byte)((bytes[b] >> (7 - bit)) & 1);
        return cells;
    }

    /// <summary>The other way round — eight to a byte, high bit first — with any cell that is not 0 counted as a 1.</summary>
    public static byte[] Pack(ReadOnlySpan<byte> cells)
    {
        var bytes = new byte[(cells.Length + 7) / 8];
        for (var i = 0; i < cells.Length; i++)
            if (cells[i] != 0) bytes[i >> 3] |= (byte)(0x80 >> (i & 7));
        return bytes;
    }
}
