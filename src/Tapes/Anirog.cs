/*
 * Recognises an Anirog boot on a C16 or Plus/4 tape and reads the single fast-loaded block that
 * follows it. BootOf rebuilds the boot's memory from header and program, checks it, descrambles it
 * and takes the block's address and length from it. Find walks the files in tape order and, after
 * each boot, hands Read the stretch of waves up to the next block already claimed. Read first
 * learns the short and long wave lengths of that stretch through Lengths. It then finds the sync
 * and countdown and reads the number of bytes the boot gave, adapting both lengths as it goes.
 */
using MediaAnalyzer.Emulation.M6502;

namespace MediaAnalyzer.Tapes;

/// <summary>
/// The Anirog fast loader on C16 and Plus/4 tapes: a scrambled boot in the standard header and program,
/// followed by a single block read against the wave lengths measured on the tape itself.
/// </summary>
public static class Anirog
{
    public static readonly TapeLoader Loader = new("Anirog", "C16, Plus4");

    /// <summary>The code the boot's descrambler begins with, before descrambling.</summary>
    static readonly byte[] Decoder = [0x78, 0xCF, 0xF3, 3, 0xCF, 0x1B, 3, 0xD0, 0xF7];
    /// <summary>The code the descrambled boot must hold, by address.</summary>
    static readonly (int At, byte[] Bytes)[] Pieces =
    {
        (At: 0x033B, Bytes: [0xA9, 0x10, 0x24, 0x01, 0xF0, 0xFC, 0x24, 0x01, 0xD0, 0xFC, 0xAD, 0x03, 0xFF, 0x8C, 0x02, 0xFF, 0x8E, 0x03,
                             0xFF, 0xC9, 0x02, 0xB0, 0x0C, 0x4A, 0x66, 0xA7]),
        (At: 0x0370, Bytes: [0xA2, 0x08, 0x20, 0x33, 0x03, 0xD0, 0x0D, 0xCA, 0xD0, 0xF8, 0xA5, 0xA7, 0x18, 0x65, 0xF5, 0x69,
                             0x00, 0x85, 0xF5, 0x8A, 0x60]),
        (At: 0x03B4, Bytes: [0xBD, 0x2F, 0x03, 0x95, 0xB0, 0xCA, 0x10, 0xF8, 0x86, 0xA7, 0xA0, 0x10]),
        (At: 0x03C6, Bytes: [0x20, 0x33, 0x03, 0xD0, 0xFB, 0xC4, 0xA7, 0xD0, 0xF7, 0x20, 0x70, 0x03, 0xD0, 0xEE, 0xC4, 0xA7,
                             0xF0, 0xF7, 0x88, 0xC4, 0xA7, 0xD0, 0xE5, 0x98, 0xD0, 0xEF, 0x85, 0xF5]),
        (At: 0x03E2, Bytes: [0x20, 0x70, 0x03, 0xD0, 0xB4, 0xA5, 0xA7, 0x91, 0xB2, 0xE6, 0xB2, 0x4C, 0xF0, 0x02]),
        (At: 0x02F0, Bytes: [0xD0, 0x02, 0xE6, 0xB3, 0xE6, 0xB0, 0xD0, 0x04, 0xE6, 0xB1, 0xF0, 0x2C, 0x4C, 0xE2, 0x03]),
        (At: 0x0328, Bytes: [0x46, 0xF5, 0xD0, 0x6F, 0x4C]),
    };

    /// <summary>Where the block loads and how many bytes it holds.</summary>
    public sealed record Boot(int Address, int Count);

    /// <summary>The boot's load address and byte count, or null where the file is not this loader's boot.</summary>
    public static Boot? BootOf(TapeFile f)
    {
        // Only a TED-profile file loaded at 752, with an 88-byte program that read without error,
        // can be the boot.
        if (f.Loader != RomProfile.Ted || f.Start != 752 || f.Content is not { Length: 88 } || !f.ContentGood)
            return null;
        var h = f.HeaderBytes;
        if (h is not { Length: 192 })
            return null;

        var whole = new byte[1024];
        h.CopyTo(whole, 818);
        // The program is copied after the header, so its bytes at 752–839 overwrite the first 22
        // header bytes placed from 818, giving memory as the boot would see it.
        f.Content.CopyTo(whole, 752);

        // The decoder is checked before the decrement below, which starts at 801 and so would also
        // change its last byte.
        if (!whole.AsSpan(793, Decoder.Length).SequenceEqual(Decoder))
            return null;
        // Byte arithmetic wraps, so a 0 here becomes $FF.
        for (int a = 801; a <= 1011; a++)
            whole[a]--;             // descramble
        foreach (var (at, bytes) in Pieces)
            if (!whole.AsSpan(at, bytes.Length).SequenceEqual(bytes))
                return null;

        // The address is the little-endian word at 817, and the count is the word at 815 taken
        // from 65536; for example, $F000 there gives 4096 bytes.
        return new Boot(whole[817] | whole[818] << 8, 0x10000 - (whole[815] | whole[816] << 8));
    }

    /// <summary>
    /// Reads at most one block after each boot and returns the blocks in tape order.
    /// </summary>
    public static List<TapeBlock> Find(Waves waves, IReadOnlyList<TapeFile> files, IReadOnlyList<TapeBlock> taken,
                                       CancellationToken token = default)
    {
        var blocks = new List<TapeBlock>();
        // Each block found earlier claims the span from its leader to the later of its data end
        // and trailer end; only the span starts are used below.
        var claimed = taken.Select(b => (From: b.LeaderWave, To: Math.Max(b.TrailerEnd, b.EndWave))).OrderBy(s => s.From).ToList();

        foreach (var file in files.OrderBy(f => f.FirstWave))
        {
            token.ThrowIfCancellationRequested();
            if (BootOf(file) is not { } boot) continue;

            // The read starts after the boot, or after the previous Anirog block's trailer if that
            // is later, so a later boot does not reread an earlier block.
            int from = Math.Max(file.EndWave, blocks.Count > 0 ? blocks[^1].TrailerEnd : 0);
            // The read stops at the first claimed span starting at or after its start, or at the
            // end of the waves if there is none.
            int limit = claimed.Where(s => s.From >= from).Select(s => s.From).DefaultIfEmpty(waves.Count).Min();
            if (Read(waves, from, limit, boot, token) is { } b)
                blocks.Add(b);
        }
        return blocks;
    }

    /// <summary>
    /// The mean short and long wave lengths, or null where there are too few of either to tell them apart or the
    /// long ones are not clearly longer. The waves are split at their mean, then at the midpoint of the two means.
    /// </summary>
    static (double Short, double Long)? Lengths(double[] w, int from, int limit)
    {
        var lengths = new List<double>();
        // Waves of 6720 or more are left out of the sample because Bit treats them as a break.
        for (int at = from; at < limit && lengths.Count < 20_000; at++)
            if (w[at] < 6720)
                lengths.Add(w[at]);
        // Fewer than 1,000 usable waves are too few to learn the lengths from.
        if (lengths.Count < 1000) return null;

        double split = lengths.Average(), s = 0, l = 0;
        // Each pass splits the samples, averages each side and moves the split to the midpoint;
        // for example, means of 400 and 700 move it to 550.
        for (int pass = 0; pass < 8; pass++)
        {
            var a = lengths.Where(x => x < split).ToList();
            var b = lengths.Where(x => x >= split).ToList();
            if (a.Count < 100 || b.Count < 100) return null;
            s = a.Average();
            l = b.Average();
            split = (s + l) / 2;
        }

        // The long mean must exceed 1.5 times the short one: 400 and 700 pass because 700 > 600,
        // while 400 and 550 fail.
        return l > s * 1.5 ? (s, l) : null;
    }

    /// <summary>
    /// Reads one block: the sync, the countdown, then boot.Count bytes summed with end-around
    /// carry, recording every wave that fits neither length.
    /// </summary>
    static TapeBlock? Read(Waves waves, int from, int limit, Boot boot, CancellationToken token)
    {
        var w = waves.Micro;
        if (Lengths(w, from, limit) is not { } lengths) return null;
        double s = lengths.Short, l = lengths.Long;

        var marks = new ReadMarks(w.Length);
        int at = from;
        int odd = -1;

        // Gives 1 for a wave below the midpoint of the current means, 0 for one at or above it,
        // and -1 at the limit or on a wave of 6720 or more, which it leaves unconsumed.
        int Bit()
        {
            if (at >= limit || w[at] >= 6720) return -1;
            double value = w[at];
            int r = value < (s + l) / 2 ? 1 : 0;
            // A wave within 25% of either mean pulls the mean of the class it was read as 2%
            // toward itself, so with s=400 a wave of 420 makes s 400.4; any other wave is still
            // read, and its index is kept in odd.
            bool belongs = Math.Abs(value - s) <= s * 0.25 || Math.Abs(value - l) <= l * 0.25;
            if (!belongs) odd = at;
            else { double ts = r == 1 ? s : l; double nu = ts + (value - ts) * 0.02; if (r == 1) s = nu; else l = nu; }
            marks.Mark(at, r == 1 ? (byte)1 : (byte)3);
            at++;
            return r;
        }

        int Byte()
        {
            int v = 0;
            for (int n = 0; n < 8; n++)
            {
                int r = Bit();
                if (r < 0) return -1;
                // Each bit enters at bit 7 and is shifted down, so the first of the eight ends up
                // in bit 0.
                v = v >> 1 | r << 7;
            }
            return v;
        }

        // The sync byte, at least sixteen of it, then the countdown from 15 to 0.
        int start;
        for (;;)
        {
            token.ThrowIfCancellationRequested();
            // A register seeded with $FF takes bits one at a time until it holds $10, so the sync
            // may begin on any wave; on a break the breaking wave is stepped over and the register
            // and start are reset.
            int v = 0xFF;
            start = at;
            while (v != 16)
            {
                int r = Bit();
                if (r < 0) { if (at >= limit) return null; at++; start = at; v = 0xFF; }
                else v = (v >> 1) | (r << 7);
            }

            // From here whole bytes are read. Further $10 bytes add to repeats; after them each
            // byte must be one less than the last, from 15 down to 0, though a countdown value
            // read twice in a row passes because it matches expect again.
            int expect = 16, count = Byte();
            int repeats = 1;
            bool whole = true;
            while (true)
            {
                if (count < 0) { whole = false; break; }
                if (count == expect)
                {
                    if (expect == 16) repeats++;
                    count = Byte();
                    continue;
                }
                expect--;
                if (count != expect) { whole = false; break; }
                if (expect == 0) break;
                count = Byte();
            }
            // The $10 found by shifting counts as the first, so fifteen more are needed.
            if (whole && repeats >= 16) break;
            // A failed try drops its marks and goes on from where it stopped, not from its start.
            marks.Clear();
            if (at >= limit) return null;
        }

        // odderBefore starts at the last odd wave of the sync, so only odd waves within the data
        // are reported.
        int dataWave = at, odderBefore = odd, checksum = 0;
        var bytes = new List<byte>(boot.Count);
        var faults = new List<string>();
        var oddAt = new List<int>();
        for (int n = 0; n < boot.Count; n++)
        {
            int v = Byte();
            if (v < 0) break;
            bytes.Add((byte)v);
            checksum += v;
            // End-around carry: $F0 plus $20 gives $110, which becomes $11.
            if (checksum > 0xFF) checksum -= 0xFF;
            // A change in odd is checked once per byte, so of several odd waves in one byte only
            // the last is listed; messages stop at 20, but every index is kept.
            if (odd != odderBefore) { odderBefore = odd; oddAt.Add(odd); if (faults.Count < 20) faults.Add($"Byte {n:N0}: a wave of {w[odd]:F0} µs at pulse {waves.Pulse[odd]:N0} is far from both lengths"); }
        }
        int endWave = at;
        bool ran = bytes.Count == boot.Count;
        if (!ran) faults.Add($"The data breaks off after {bytes.Count:N0} of {boot.Count:N0} bytes");

        // The bytes are added with end-around carry; the sum must come out $00 or $01.
        bool sumOK = ran && checksum >> 1 == 0;
        // The sum is judged only when every byte came.
        if (ran && !sumOK) faults.Add($"The bytes add up to ${checksum:X2}; the loader wants $00 or $01");

        // The mean short and long wave over the data.
        double fence = (s + l) / 2;
        // The data waves are split at the midpoint of the means as adapted by the end of the read.
        double ms = 0, ml = 0;
        int ns = 0, nl = 0;
        for (int n = dataWave; n < endWave; n++)
            if (w[n] < fence) { ms += w[n]; ns++; }
            else { ml += w[n]; nl++; }
        // The trailer runs on over waves above 0.75 of the short mean and below 1.25 of the long
        // one, up to the limit.
        int end = endWave;
        while (end < limit && w[end] < l * 1.25 && w[end] > s * 0.75) end++;

        // The middle slot of Means is set to 0. CountdownWhole is always true because a block is
        // returned only after a whole countdown.
        return new TapeBlock
        {
            Loader = Loader, Copy = 0, LeaderWave = start, DataWave = dataWave, EndWave = endWave, TrailerEnd = end,
            ReadAs = marks.Slice(start, end), LeaderWaves = dataWave - start, Bytes = bytes.ToArray(),
            BadBytes = [], Checksum = (byte)checksum,
            ChecksumBad = !sumOK, ChecksumRead = ran, CountdownWhole = true, EndMarker = false, RanToEnd = ran,
            Faults = faults, FaultWaves = oddAt,
            Means = [ns > 0 ? ms / ns : s, 0, nl > 0 ? ml / nl : l],
            Losses = [],
            Start = boot.Address,
        };
    }
}
