namespace MediaAnalyzer.Tapes;

/// <summary>
/// The Audiogenic loader, which a boot file saved by the system tape routines carries in its body.
/// </summary>
/// <remarks>
/// The boot's bit routine waits for each of the tape's waves on CIA 1 and restarts CIA 2's timer B from its
/// latch: a wave the timer runs out in reads as a 1, and the bits come high bit first. The timer's value, the
/// lead-in byte and the sync byte are taken from the boot's code. Each block after the boot is a run of lead-in
/// bytes, the sync byte, the start (low byte first) and a count of whole pages (0 for 256), the pages, and a
/// check byte that is the sum of their bytes. Each block becomes a file of its own, named after the boot.
/// </remarks>
public static class Audiogenic
{
    public static readonly TapeLoader Loader = new("Audiogenic", "C64");

    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    /// <summary>The timer's value, the lead-in and sync bytes, and where the bit routine is.</summary>
    private sealed record Values(int Timer, int Lead, int Sync, int At);

    // The load of timer B's latch; the bit routine, which waits for the edge, takes the underflow into the
    // carry, restarts the timer and rolls the bit in; the lead-in read until it stops, then the sync byte.
    private const string Timer = "A9 ?? 8D 06 DD A9 ?? 8D 07 DD";
    private const string Bits = "A9 10 2C 0D DC F0 FB AD 0D DD 4A 4A A9 ?? 8D 0F DD 26 ?? 60";
    private const string Sync = "20 ?? ?? C9 ?? D0 F9 20 ?? ?? C9 ?? F0 F9 C9 ?? D0 EE";

    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var found = LoaderBlocks.Read(waves, files, RomProfile.Cbm, c64Clock, taken, Loader, ValuesOf, Format, token);
        return new Result([.. found.Select(x => x.Block)], [.. found.Select(x => Make(waves, x))]);
    }

    private static Values? ValuesOf(TapeFile f) =>
        f.ContentGood && f.Content is { Length: > 0 } m && LoaderBlocks.CodeOf(m, Timer, Bits, Sync, 13) is { } c
            ? new Values(c.Timer, c.Lead, c.Sync, f.Start + c.Bits) : null;

    // The start, low byte first, and the count of pages, 0 for 256; the check byte is the bytes' sum.
    private static LoaderBlocks.Format Format(Values v) => new(LoaderBlocks.RunsOut(v.Timer),
        $"CIA 2's timer B from ${v.Timer:X4}", v.Lead, [v.Sync], LowFirst: false, 3,
        h => (LoaderBlocks.Word(h, 0), (h[2] == 0 ? 256 : h[2]) << 8), Sum: true);

    private static TapeFile Make(Waves waves, LoaderBlocks.Found<Values> x) => LoaderBlocks.File(Loader, x.Block,
        LoaderBlocks.Name(x.Boot, x.Number),
        $"Audiogenic, from the boot file at {Cyberload.Clock(waves, x.Boot.FirstWave)}, its bit routine at ${x.Values.At:X4}: " +
        $"CIA 2's timer B from ${x.Values.Timer:X4}, a lead-in of ${x.Values.Lead:X2}, sync ${x.Values.Sync:X2}; the start, low byte first, " +
        "and the count of pages; the check byte is the bytes' sum");
}
