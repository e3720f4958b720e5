namespace MediaAnalyzer.Tapes;

/// <summary>
/// The Molecule loader for the C16 and Plus4, which a boot file saved by the TED's tape routines carries in its body.
/// </summary>
/// <remarks>
/// The boot's bit routine waits for each whole wave on the cassette line (bit 4 of $01), takes whether the
/// TED's timer 2 ran out during it from $FF09 and starts the timer again from the loader's limit: a wave the
/// timer runs out in reads as a 1, and the bits come high bit first. The limit, the lead-in byte and the sync
/// byte are taken from the boot's code. Each block after the boot is a run of lead-in bytes, the sync byte, the
/// start and the end (low byte first, the end not included), the bytes, and a check byte that is their
/// exclusive or. The blocks are handed back, and each becomes a file of its own.
/// </remarks>
public static class Molecule
{
    public static readonly TapeLoader Loader = new("Molecule", "C16, Plus4");

    /// <summary>The timer's limit in the TED's ticks, and the lead-in and sync bytes.</summary>
    private sealed record Values(int Limit, int Lead, int Sync);

    private const int MinLeadIn = 8;
    private const int Margin = 31;

    // The bit routine: a whole wave on the cassette line, the timer's flag into the carry, the flag cleared,
    // the timer started again and the bit rolled in; the lead-in read until it stops, then the sync byte.
    private const string Bits = "A9 10 24 01 D0 FC 24 01 F0 FC 18 2C 09 FF F0 01 38 8D 09 FF A9 ?? 8D 02 FF A9 ?? 8D 03 FF 26 ?? 60";
    private const string Sync = "20 ?? ?? C9 ?? D0 F9 20 ?? ?? C9 ?? F0 F9 C9 ?? D0 EE";

    public static List<TapeBlock> Find(Waves waves, IReadOnlyList<TapeFile> files, double tedClock,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var blocks = new List<TapeBlock>();
        var boots = files.Where(f => f.Loader == RomProfile.Ted && f.ContentGood && f.Content is { Length: > 0 })
            .Select(f => (File: f, Values: ValuesOf(f))).Where(x => x.Values is not null)
            .OrderBy(x => x.File.FirstWave).ToList();
        if (boots.Count == 0)
            return blocks;

        var reading = new LoaderReading(waves, tedClock, taken, Loader);
        for (var k = 0; k < boots.Count; k++)
        {
            var to = Math.Min(reading.Count, k + 1 < boots.Count ? boots[k + 1].File.FirstWave : waves.Count);
            Read(reading, boots[k].File, boots[k].Values!, to, blocks, token);
        }
        return blocks;
    }

    private static Values? ValuesOf(TapeFile f)
    {
        var m = f.Content!;
        var bits = Cyberload.Find(m, 0, m.Length, Bits);
        var sync = Cyberload.Find(m, 0, m.Length, Sync);

        // The same lead-in byte compared both times.
        if (bits < 0 || sync < 0 || m[sync + 4] != m[sync + 11])
            return null;
        return new Values(m[bits + 21] | m[bits + 26] << 8, m[sync + 4], m[sync + 15]);
    }

    private static void Read(LoaderReading reading, TapeFile boot, Values v, int to, List<TapeBlock> blocks,
        CancellationToken token)
    {
        int Bit(double ticks) => ticks >= v.Limit ? 1 : 0;

        var at = boot.EndWave;
        while (at + 64 < to)
        {
            if ((at & 0xFFFF) == 0)
                token.ThrowIfCancellationRequested();
            if (reading.Skip(ref at))
                continue;
            if (reading.LeadIn(at, v.Lead, MinLeadIn) is not { } lead
                || reading.Synced(at, lead, v.Lead, v.Sync, MinLeadIn, out var dataWave) is not { } bits)
            {
                at++;
                continue;
            }

            // The start and the end, low byte first, the end not included.
            var head = new int[4];
            for (var i = 0; i < head.Length && (head[i] = bits.Byte()) >= 0; i++) { }
            if (head.Any(x => x < 0)) { at = Math.Max(at + 1, bits.At); continue; }
            var start = head[0] | head[1] << 8;
            var length = (head[2] | head[3] << 8) - start & 0xFFFF;

            var body = new List<byte>(length);
            var check = 0;
            for (var i = 0; i < length; i++)
            {
                if ((i & 0xFFF) == 0)
                    token.ThrowIfCancellationRequested();
                var b = bits.Byte();
                if (b < 0)
                    break;
                body.Add((byte)b);
                check ^= b;
            }

            var whole = body.Count == length;
            var stored = whole ? bits.Byte() : -1;
            var faults = new List<string>();
            if (!whole)
                faults.Add($"The block ends after {body.Count:N0} of its {length:N0} bytes");
            else if (stored < 0)
                faults.Add("The block ends before its check byte");
            else if (stored != check)
                faults.Add($"The check byte is ${stored:X2}; the bytes' exclusive or is ${check:X2}");

            var block = reading.Block(bits, at, dataWave, bits.At, [.. body], faults, stored >= 0,
                stored >= 0 && stored != check, (byte)Math.Max(stored, 0), start, whole && stored >= 0,
                Bit, Margin, $"the TED's timer 2 from ${v.Limit:X4}");
            blocks.Add(block);
            at = Math.Max(block.TrailerEnd, at + 1);
        }
    }
}
