namespace MediaAnalyzer.Tapes;

/// <summary>
/// The Pro Biker loader, which a boot file saved by the system tape routines carries in its body.
/// </summary>
/// <remarks>
/// The boot's bit routine waits for each of the tape's waves on CIA 1, compares the high byte CIA 1's timer B
/// has counted down to with a cut-off and restarts the timer from its latch: a high byte at or below the cut-off,
/// a long wave, reads as a 1, and the bits come high bit first. The timer's value, the cut-off, the lead-in
/// byte and the sync byte are taken from the boot's code. Each block after the boot is a run of lead-in bytes,
/// the sync byte, the block's number, the start and the end (low byte first, the end not included), the bytes,
/// and a check byte that is their exclusive or. Each block becomes a file of its own, named after the boot and
/// the number it carries.
/// </remarks>
public static class ProBiker
{
    public static readonly TapeLoader Loader = new("Pro Biker", "C64");

    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    /// <summary>The timer's value, the cut-off, the lead-in and sync bytes, and where the bit routine is.</summary>
    private sealed record Values(int Timer, int Cut, int Lead, int Sync, int At);

    // The load of timer B's latch; the bit routine, which waits for the edge, compares the cut-off with the
    // timer's high byte, restarts the timer and rolls the bit in; the lead-in read until it stops, then the
    // sync byte.
    private const string Timer = "A9 ?? 8D 06 DC A9 ?? 8D 07 DC";
    private const string Bits = "A9 10 2C 0D DC F0 FB A9 ?? CD 07 DC A9 ?? 8D 0F DC 26 ?? 60";
    private const string Sync = "20 ?? ?? C9 ?? D0 F9 20 ?? ?? C9 ?? F0 F9 C9 ?? D0 EE";

    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var found = LoaderBlocks.Read(waves, files, RomProfile.Cbm, c64Clock, taken, Loader, ValuesOf, Format, token);
        return new Result([.. found.Select(x => x.Block)], [.. found.Select(x => Make(waves, x))]);
    }

    private static Values? ValuesOf(TapeFile f) =>
        f.ContentGood && f.Content is { Length: > 0 } m && LoaderBlocks.CodeOf(m, Timer, Bits, Sync, 13) is { } c
            ? new Values(c.Timer, m[c.Bits + 8], c.Lead, c.Sync, f.Start + c.Bits) : null;

    // The number, then the start and the end, low byte first, the end not included; the check byte is the
    // bytes' exclusive or.
    private static LoaderBlocks.Format Format(Values v) => new(LoaderBlocks.HighByte(v.Timer, v.Cut),
        $"CIA 1's timer B from ${v.Timer:X4}, a high byte of ${v.Cut:X2} or less a 1", v.Lead, [v.Sync], LowFirst: false, 5,
        h => LoaderBlocks.StartAndEnd(h, 1), Sum: false);

    // Named after the boot file and the block's number.
    private static TapeFile Make(Waves waves, LoaderBlocks.Found<Values> x) => LoaderBlocks.File(Loader, x.Block,
        LoaderBlocks.Name(x.Boot, x.Head[0]),
        $"Pro Biker, from the boot file at {Cyberload.Clock(waves, x.Boot.FirstWave)}, its bit routine at ${x.Values.At:X4}: " +
        $"CIA 1's timer B from ${x.Values.Timer:X4}, a high byte of ${x.Values.Cut:X2} or less a 1, a lead-in of ${x.Values.Lead:X2}, sync ${x.Values.Sync:X2}; " +
        $"block {x.Head[0]}, the start and the end, low byte first; the check byte is the bytes' exclusive or");
}
