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

    // The bit routine: a whole wave on the cassette line, the timer's flag into the carry, the flag cleared,
    // the timer started again and the bit rolled in; the lead-in read until it stops, then the sync byte.
    private const string Bits = "A9 10 24 01 D0 FC 24 01 F0 FC 18 2C 09 FF F0 01 38 8D 09 FF A9 ?? 8D 02 FF A9 ?? 8D 03 FF 26 ?? 60";
    private const string Sync = "20 ?? ?? C9 ?? D0 F9 20 ?? ?? C9 ?? F0 F9 C9 ?? D0 EE";

    public static List<TapeBlock> Find(Waves waves, IReadOnlyList<TapeFile> files, double tedClock,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default) =>
        [.. LoaderBlocks.Read(waves, files, RomProfile.Ted, tedClock, taken, Loader, ValuesOf, Format, token).Select(x => x.Block)];

    private static Values? ValuesOf(TapeFile f)
    {
        if (!f.ContentGood || f.Content is not { Length: > 0 } m)
            return null;
        var bits = Cyberload.Find(m, 0, m.Length, Bits);
        var sync = Cyberload.Find(m, 0, m.Length, Sync);

        // The same lead-in byte compared both times.
        if (bits < 0 || sync < 0 || m[sync + 4] != m[sync + 11])
            return null;
        return new Values(m[bits + 21] | m[bits + 26] << 8, m[sync + 4], m[sync + 15]);
    }

    // The start and the end, low byte first, the end not included; the check byte is the bytes' exclusive or.
    private static LoaderBlocks.Format Format(Values v) => new(ticks => ticks >= v.Limit ? 1 : 0,
        $"the TED's timer 2 from ${v.Limit:X4}", v.Lead, [v.Sync], LowFirst: false, 4,
        h => LoaderBlocks.StartAndEnd(h, 0), Sum: false);
}
