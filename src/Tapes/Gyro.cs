namespace MediaAnalyzer.Tapes;

/// <summary>
/// The Gyro loader, which travels in the tape header of a boot file saved by the system tape routines.
/// </summary>
/// <remarks>
/// The boot file is two bytes loaded at $0302, BASIC's main-loop vector, so that BASIC goes on at the
/// address they name: the loader, in the tape header read into the buffer at $033C. Its bit routine waits for
/// each of the tape's waves on CIA 1 and restarts CIA 2's timer B: a wave the timer runs out in reads as a 1,
/// and the bits come low bit first. The timer's value, the lead-in byte and the two sync bytes are taken from
/// that code. Each block is a run of lead-in bytes, the two sync bytes, the file's name of sixteen bytes, the
/// start and the length (low byte first), the bytes, and a check byte that is their sum. Each block becomes a
/// file of its own, under the name it carries.
/// </remarks>
public static class Gyro
{
    public static readonly TapeLoader Loader = new("Gyro", "C64");

    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    /// <summary>The timer's value, the lead-in and sync bytes, and the loader's entry that the boot names.</summary>
    private sealed record Values(int Timer, int Lead, int Sync1, int Sync2, int At);

    // The load of timer B's latch; the bit routine, which waits for the edge, takes the underflow into the
    // carry, restarts the timer and rolls the bit in from the top; the lead-in read until it stops, then the
    // two sync bytes.
    private const string Timer = "A9 ?? 8D 06 DD A9 ?? 8D 07 DD";
    private const string Bits = "A9 10 2C 0D DC F0 FB AD 0D DD 4A 4A A9 ?? 8D 0F DD 66 ?? 60";
    private const string Sync = "20 ?? ?? C9 ?? D0 F9 20 ?? ?? C9 ?? F0 F9 C9 ?? D0 EE 20 ?? ?? C9 ?? D0 E7";

    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var found = LoaderBlocks.Read(waves, files, RomProfile.Cbm, c64Clock, taken, Loader, ValuesOf, Format, token);
        return new Result([.. found.Select(x => x.Block)], [.. found.Select(x => Make(waves, x))]);
    }

    private static Values? ValuesOf(TapeFile f) =>
        LoaderBlocks.InHeader(f) is (var m, var entry) && LoaderBlocks.CodeOf(m, Timer, Bits, Sync, 13) is { } c
            ? new Values(c.Timer, c.Lead, c.Sync, m[c.SyncAt + 22], entry) : null;

    // The name, then the start and the length, low byte first; the check byte is the bytes' sum.
    private static LoaderBlocks.Format Format(Values v) => new(LoaderBlocks.RunsOut(v.Timer),
        $"CIA 2's timer B from ${v.Timer:X4}", v.Lead, [v.Sync1, v.Sync2], LowFirst: true, 20,
        h => (LoaderBlocks.Word(h, 16), LoaderBlocks.Word(h, 18)), Sum: true);

    // Named by the name the block carries.
    private static TapeFile Make(Waves waves, LoaderBlocks.Found<Values> x) => LoaderBlocks.File(Loader, x.Block,
        [.. x.Head.Take(16).Select(b => (byte)b)],
        $"Gyro, in the tape header of the boot file at {Cyberload.Clock(waves, x.Boot.FirstWave)}, entered at ${x.Values.At:X4}: " +
        $"CIA 2's timer B from ${x.Values.Timer:X4}, a lead-in of ${x.Values.Lead:X2}, sync ${x.Values.Sync1:X2} ${x.Values.Sync2:X2}, low bit first; " +
        "the name, the start and the length, low byte first; the check byte is the bytes' sum");
}
