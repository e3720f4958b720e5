namespace MediaAnalyzer.Tapes;

/// <summary>
/// The Freeze Machine's tape loader on the C64. The boot file the standard loader reads carries the reader in
/// its program, and calls it once for each block that follows, with the addresses that block goes to; then it
/// runs the program. The reader times each wave with CIA 1's timer B, takes bit 1 of the timer's high byte,
/// exclusive-ored with a fixed value, as the bit, low bit first, and waits for a run of 0s and two sync bytes
/// before each block. No block has a check byte. <see cref="FreezeFrame"/> reads its tapes with the same reader,
/// kept in the tape header there.
/// </summary>
public static class FreezeMachine
{
    public static readonly TapeLoader Loader = new("Freeze Machine tape", "C64");

    /// <summary>What the reader is set up with: the value timer B starts from at each wave, the value its high
    /// byte is exclusive-ored with, and the two sync bytes after the run of 0s.</summary>
    public sealed record Reader(int Timer, int Eor, int Sync1, int Sync2);

    /// <summary>The blocks found, and the files made of them.</summary>
    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    // The 0s the reader sees before the first sync byte, and the cycles its timer may be off by.
    private const int MinLeadIn = 64;
    private const int Margin = 32;

    /// <summary>Reads the blocks the boot files' calls ask for, leaving out the blocks already taken.</summary>
    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var result = new Result([], []);
        var boots = files.Where(f => f.Loader == RomProfile.Cbm).Select(BootIn).OfType<Boot>()
            .OrderBy(b => b.File.EndWave).ToList();
        if (boots.Count == 0) { return result; }

        var reading = new LoaderReading(waves, c64Clock, taken, Loader);
        foreach (var boot in boots)
        {
            int wall = files.Where(x => x.FirstWave > boot.File.EndWave).Select(x => x.FirstWave).DefaultIfEmpty(
                waves.Count).Min();
            int from = boot.File.EndWave;
            if (result.Blocks.Count > 0) { from = Math.Max(from, result.Blocks[^1].TrailerEnd); }
            string name = boot.File.PlainName.TrimEnd();
            string where = $"from the boot file {name} at {Cyberload.Clock(waves, boot.File.FirstWave)}";

            for (int i = 0; i < boot.Calls.Count; i++)
            {
                var (start, end) = boot.Calls[i];
                if (Next(reading, ref from, wall, boot.Reader, start, end - start, token) is not { } block) { break; }
                result.Blocks.Add(block);
                string ran = i == boot.Calls.Count - 1 && boot.Run >= 0 ? $"; then the boot runs ${boot.Run:X4}" : "";
                var notes = LoaderReading.Notes(block, LoaderReading.Range(start, end - start),
                    $"Freeze Machine tape, {where}: the reader at ${boot.Entry:X4}, timer ${boot.Reader.Timer:X4}, the"
                    + $" high byte exclusive-ored with ${boot.Reader.Eor:X2}, a run of 0s, sync ${boot.Reader.Sync1:X2}"
                    + $" ${boot.Reader.Sync2:X2}, bytes to ${start:X4} up to ${end:X4}, no check byte{ran}");
                result.Files.Add(LoaderBlocks.File(Loader, block, LoaderReading.Name($"{name} {i + 1}"), notes));
            }
        }
        return result;
    }

    /// <summary>The bit the reader takes from a wave of so many cycles: bit 1 of timer B's high byte,
    /// exclusive-ored. A wave longer than the timer leaves it reloaded with its start.</summary>
    private static int Bit(Reader r, double cycles)
    {
        int left = cycles < r.Timer ? r.Timer - (int)cycles : r.Timer;
        return ((left >> 8 ^ r.Eor) >> 1) & 1;
    }

    /// <summary>
    /// The next block from <paramref name="from"/> up to <paramref name="wall"/>: a run of 0s, the two sync
    /// bytes, then <paramref name="count"/> bytes stored from <paramref name="start"/>, with no check byte.
    /// Moves <paramref name="from"/> past the block; null when there is none.
    /// </summary>
    internal static TapeBlock? Next(LoaderReading reading, ref int from, int wall, Reader reader, int start,
        int count, CancellationToken token)
    {
        double[] w = reading.Waves.Micro;
        double clock = reading.Clock;
        while (from < Math.Min(wall, reading.Count))
        {
            token.ThrowIfCancellationRequested();
            if (reading.Skip(ref from)) { continue; }
            int limit = Math.Min(wall, reading.Limit(from));

            // the run of 0s, waves of one length that the reader takes as 0
            int k = from;
            double sum = 0;
            while (k < limit && w[k] < TapeAnalysis.SilenceMicro && Bit(reader, w[k] * clock) == 0
                && (k == from || Math.Abs(w[k] - sum / (k - from)) <= sum / (k - from) * 0.25)) { sum += w[k++]; }
            if (k - from < MinLeadIn) { from = Math.Max(from + 1, k); continue; }
            double zero = sum / (k - from);

            // the length of a 1, from the waves after the run that the reader takes as 1s
            double ones = 0;
            int one = 0;
            for (int i = k; i < limit && one < 200 && w[i] < TapeAnalysis.SilenceMicro; i++)
            {
                if (Bit(reader, w[i] * clock) == 1) { ones += w[i]; one++; }
            }
            if (one == 0) { from = k; continue; }
            double split = zero * clock;
            while (split < 0x10000 && Bit(reader, split) == 0) { split++; }

            // the first sync byte shifted in behind the 0s, then the second as a byte
            var bits = new LoaderReading.Bits(WaveBits.With(reading.Waves, from, limit, split / clock, zero,
                ones / one));
            int register = 0;
            while (register != reader.Sync1 && bits.At <= k + 8)
            {
                int bit = bits.Bit();
                if (bit < 0) { break; }
                register = register >> 1 | bit << 7;
            }
            if (register != reader.Sync1 || bits.LowFirst() != reader.Sync2) { from = Math.Max(k, bits.At); continue; }
            int dataWave = bits.At;
            bits.Forget();

            var data = new List<byte>(count);
            while (data.Count < count)
            {
                int b = bits.LowFirst();
                if (b < 0) { break; }
                data.Add((byte)b);
            }
            bool whole = data.Count == count;
            List<string> faults = whole ? [] : [$"The block ends after {data.Count:N0} of its {count:N0} bytes"];
            var block = reading.Block(bits, from, dataWave, bits.At, [.. data], faults, false, false, 0, start,
                whole, c => Bit(reader, c), Margin, $"started from ${reader.Timer:X4}");
            from = Math.Max(block.TrailerEnd, from + 1);
            return block;
        }
        return null;
    }

    /// <summary>The boot file's program holding the reader, the calls into it with their addresses, and the
    /// jump after the last call; null for any other file, and for a boot whose reader is in the tape header,
    /// which is <see cref="FreezeFrame"/>'s.</summary>
    private static Boot? BootIn(TapeFile f)
    {
        if (!f.ContentGood || f.Content is not { Length: > 0 } content) { return null; }
        var m = new byte[65536];
        int from = f.Start, to = Math.Min(65536, f.Start + content.Length);
        content.AsSpan(0, to - from).CopyTo(m.AsSpan(from));

        if (FreezeFrame.Reader(m, from, to, FreezeFrame.Interrupt) is not { } reader) { return null; }
        int at = Cyberload.Find(m, from, to, FreezeFrame.Store);
        if (at < 0) { return null; }
        int a = m[at + 3], b = m[at + 14];
        if (m[at + 5] != a || m[at + 9] != a + 1 || m[at + 12] != a || m[at + 16] != a + 1
            || m[at + 18] != b + 1) { return null; }

        // every call sets the pointer and the end the store uses, and calls the same entry in the program
        var calls = new List<(int, int)>();
        int pos = from, entry = -1, last = -1;
        while ((pos = Cyberload.Find(m, pos, to, FreezeFrame.Call)) >= 0)
        {
            int d = m[pos + 17] | m[pos + 18] << 8;
            if (m[pos + 3] != a || m[pos + 7] != a + 1 || m[pos + 11] != b || m[pos + 15] != b + 1
                || (entry >= 0 && d != entry)) { return null; }
            entry = d;
            calls.Add((m[pos + 1] | m[pos + 5] << 8, m[pos + 9] | m[pos + 13] << 8));
            last = pos;
            pos += 19;
        }
        if (calls.Count == 0 || entry < from || entry >= to || calls.Any(c => c.Item2 <= c.Item1)) { return null; }

        int run = last + 21 < to && m[last + 19] == 0x4C ? m[last + 20] | m[last + 21] << 8 : -1;
        return new Boot(reader, calls, entry, run, f);
    }

    private sealed record Boot(Reader Reader, List<(int From, int To)> Calls, int Entry, int Run, TapeFile File);
}
