namespace MediaAnalyzer.Disks.Cbm;

/// <summary>The LZ77 an NBZ image is packed with.</summary>
/// <remarks>
/// The first byte is the token. An output byte that is the token is written as the token and a 0; any other
/// byte after the token starts a copy, its length and then how far back it reaches. Each is a seven-bit
/// number in however many bytes the high bits mark it, and a copy's offset counts back from the end of what
/// has been written.
/// </remarks>
public static class Lz77
{
    /// <summary>The shortest copy written.</summary>
    private const int MinMatch = 4;

    /// <summary>How far back a copy may reach.</summary>
    private const int Window = 1 << 16;

    /// <summary>How many earlier places sharing a position's first four bytes are tried for a longer match than the first.</summary>
    /// <remarks>
    /// Capping the search keeps input that repeats the same four bytes over and over from having every
    /// earlier place tried.
    /// </remarks>
    private const int MaxChain = 64;

    /// <summary>The bytes an NBZ image holds.</summary>
    public static byte[] Unpack(ReadOnlySpan<byte> packed)
    {
        if (packed.Length == 0) return [];
        var token = packed[0];
        var output = new List<byte>(packed.Length * 4);
        for (var i = 1; i < packed.Length;)
        {
            var b = packed[i++];
            if (b != token) { output.Add(b); continue; }
            if (i >= packed.Length) throw new DiskFormatException("the NBZ ends inside a copy");
            if (packed[i] == 0) { output.Add(token); i++; continue; }
            var length = Number(packed, ref i);
            var back = Number(packed, ref i);
            if (back <= 0 || back > output.Count)
                throw new DiskFormatException($"the NBZ copies from {back:N0} bytes back at byte {output.Count:N0}");
            var start = output.Count - back;
            for (var j = 0; j < length; j++) output.Add(output[start + j]);
        }
        return output.ToArray();
    }

    /// <summary>The next number, seven bits at a time from its most significant with the top bit marking each byte that has more after it.</summary>
    private static int Number(ReadOnlySpan<byte> packed, ref int i)
    {
        long value = 0;
        byte b;
        do
        {
            if (i >= packed.Length) throw new DiskFormatException("the NBZ ends inside a copy");
            b = packed[i++];
            value = (value << 7) | (uint)(b & 0x7f);
            if (value > int.MaxValue) throw new DiskFormatException("the NBZ gives a copy too long to be one");
        }
        while ((b & 0x80) != 0);
        return (int)value;
    }

    /// <summary>A block of bytes packed the way <see cref="Unpack"/> reads it, from the best match at each position and the least used byte as the token.</summary>
    public static byte[] Pack(ReadOnlySpan<byte> data)
    {
        var counts = new int[256];
        foreach (var b in data) counts[b]++;
        var token = (byte)0;
        for (var i = 1; i < 256; i++) if (counts[i] < counts[token]) token = (byte)i;

        var output = new List<byte>(data.Length / 2 + 16) { token };
        var at = new Dictionary<int, int>();
        var link = new int[data.Length];
        for (var i = 0; i < data.Length;)
        {
            int best = 0, bestAt = 0;
            if (i + MinMatch <= data.Length)
            {
                var key = Key(data, i);
                var j = at.TryGetValue(key, out var p) ? p : -1;
                var tried = 0;
                while (j >= 0 && i - j <= Window && tried < MaxChain)
                {
                    var back = i - j;
                    var max = Math.Min(back, data.Length - i);
                    var length = 0;
                    while (length < max && data[j + length] == data[i + length]) length++;
                    if (length > best) { best = length; bestAt = back; }
                    tried++;
                    j = link[j];
                }
            }
            var advance = best >= MinMatch ? best : 1;
            if (best >= MinMatch)
            {
                output.Add(token); Write(output, best); Write(output, bestAt);
            }
            else
            {
                output.Add(data[i]);
                if (data[i] == token) output.Add(0);
            }
            for (var end = 0; end < advance; end++)
            {
                if (i + MinMatch <= data.Length)
                {
                    var key = Key(data, i);
                    link[i] = at.TryGetValue(key, out var q) ? q : -1;
                    at[key] = i;
                }
                i++;
            }
        }
        return output.ToArray();
    }

    /// <summary>The four bytes at <paramref name="i"/>, folded into an index a dictionary keys by.</summary>
    private static int Key(ReadOnlySpan<byte> d, int i) => d[i] | (d[i + 1] << 8) | (d[i + 2] << 16) | (d[i + 3] << 24);

    /// <summary>One number, seven bits at a time from the most significant with its top bit set on every byte but the last.</summary>
    private static void Write(List<byte> output, int value)
    {
        var bytes = 1;
        while (value >> (7 * bytes) != 0) bytes++;
        for (var b = bytes - 1; b >= 0; b--) output.Add((byte)((value >> (7 * b)) & 0x7f | (b > 0 ? 0x80 : 0)));
    }
}
