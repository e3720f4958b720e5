namespace MediaAnalyzer.Tapes;

/// <summary>
/// The Ik loader, which travels in the tape header of a boot file saved by the system tape routines.
/// </summary>
/// <remarks>
/// The boot file is two bytes loaded at $0302, BASIC's main-loop vector, so that BASIC goes on at the
/// address they name: the loader, in the tape header read into the buffer at $033C. Its bit routine waits for
/// each of the tape's waves on CIA 1, compares the high byte CIA 1's timer A has counted down to with a cut-off
/// and restarts the timer from its latch: a high byte at or below the cut-off, a long wave, reads as a 1, and
/// the bits come low bit first. The timer's value, the cut-off, the lead-in byte and the sync byte are taken
/// from that code. Each block is a run of lead-in bytes, the sync byte, the start, the end (the end not
/// included) and where the program goes on once the block is in, each low byte first, then the bytes, and a
/// check byte that is their exclusive or. Each block becomes a file of its own, named after the boot.
/// </remarks>
public static class Ik
{
    public static readonly TapeLoader Loader = new("Ik", "C64");

    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    /// <summary>The timer's value, the cut-off, the lead-in and sync bytes, and the loader's entry that the boot names.</summary>
    private sealed record Values(int Timer, int Cut, int Lead, int Sync, int At);

    // The load of timer A's latch; the bit routine, which waits for the edge, compares the cut-off with the
    // timer's high byte, restarts the timer and rolls the bit in from the top; the lead-in read until it
    // stops, then the sync byte.
    private const string Timer = "A9 ?? 8D 04 DC A9 ?? 8D 05 DC";
    private const string Bits = "A9 10 2C 0D DC F0 FB A9 ?? CD 05 DC A9 ?? 8D 0E DC 66 ?? 60";
    private const string Sync = "20 ?? ?? C9 ?? D0 F9 20 ?? ?? C9 ?? F0 F9 C9 ?? D0 EE";

    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var found = LoaderBlocks.Read(waves, files, RomProfile.Cbm, c64Clock, taken, Loader, ValuesOf, Format, token);
        return new Result([.. found.Select(x => x.Block)], [.. found.Select(x => Make(waves, x))]);
    }

    private static Values? ValuesOf(TapeFile f) =>
        LoaderBlocks.InHeader(f) is (var m, var entry) && LoaderBlocks.CodeOf(m, Timer, Bits, Sync, 13) is { } c
            ? new Values(c.Timer, m[c.Bits + 8], c.Lead, c.Sync, entry) : null;

    // The start, the end and where the program goes on, low bytes first, the end not included; the check byte
    // is the bytes' exclusive or.
    private static LoaderBlocks.Format Format(Values v) => new(LoaderBlocks.HighByte(v.Timer, v.Cut),
        $"CIA 1's timer A from ${v.Timer:X4}, a high byte of ${v.Cut:X2} or less a 1", v.Lead, [v.Sync], LowFirst: true, 6,
        h => LoaderBlocks.StartAndEnd(h, 0), Sum: false);

    private static TapeFile Make(Waves waves, LoaderBlocks.Found<Values> x) => LoaderBlocks.File(Loader, x.Block,
        LoaderBlocks.Name(x.Boot, x.Number),
        $"Ik, in the tape header of the boot file at {Cyberload.Clock(waves, x.Boot.FirstWave)}, entered at ${x.Values.At:X4}: " +
        $"CIA 1's timer A from ${x.Values.Timer:X4}, a high byte of ${x.Values.Cut:X2} or less a 1, a lead-in of ${x.Values.Lead:X2}, sync ${x.Values.Sync:X2}, " +
        $"low bit first; the start and the end, low byte first; the program goes on at ${LoaderBlocks.Word(x.Head, 4):X4}; " +
        "the check byte is the bytes' exclusive or");
}
