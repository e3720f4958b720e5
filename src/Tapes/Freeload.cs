namespace MediaAnalyzer.Tapes;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// Finds and reads blocks written by the Freeload tape loader.
/// </summary>
public static class Freeload
{
    public static readonly TapeLoader Loader = new("Freeload", "C64");

    const int Lead = 64;
    const int Sync = 90;
    internal const int MinLeadIn = 16;

    // $33C, the cassette buffer.
    const int Buffer = 828;

    // LDA $DC05; LDY #$19; STY $DC0E; EOR #$02; LSR; LSR
    static readonly byte[] BitRoutine = { 0xAD, 0x05, 0xDC, 0xA0, 0x19, 0x8C, 0x0E, 0xDC, 0x49, 0x02, 0x4A, 0x4A };

    /// <summary>
    /// The start value the loader writes to timer A ($DC04/$DC05), taken from a CBM file
    /// that carries the loader's bit routine, or -1 when there is none.
    /// </summary>
    public static int StartValue(TapeFile f)
    {
        if (f.Loader != (TapeLoader)RomProfile.Cbm || f.Content is not { } c || !f.ContentGood) return -1;

        byte[] page = new byte[1 << 16];
        f.HeaderBytes?.CopyTo(page, Buffer);
        if (f.Start + c.Length > page.Length) return -1;
        c.CopyTo(page, f.Start);

        ReadOnlySpan<byte> p = page.AsSpan(256, 1280);
        if (p.IndexOf(BitRoutine) < 0) return -1;

        for (int i = 0; i + 10 <= p.Length; i++)
        {
            if (p[i] != 0xA9 || p[i + 2] != 0x8D || p[i + 3] != 0x04 || p[i + 4] != 0xDC
                || p[i + 5] != 0xA9 || p[i + 7] != 0x8D || p[i + 8] != 0x05 || p[i + 9] != 0xDC) continue;
            return p[i + 1] | p[i + 6] << 8;
        }
        return -1;
    }

    /// <summary>
    /// Finds and reads Freeload blocks outside the blocks already taken, in the order of
    /// their leader waves.
    /// </summary>
    public static List<TapeBlock> Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        List<TapeBlock> found = new();
        double[] waveMicro = waves.Micro;
        int sampleCount = waveMicro.Length;

        // The timer start value of each loader file, by the wave the file ends at.
        List<(int End, int Value)> pulses = files
            .Select(f => (End: f.EndWave, Value: StartValue(f)))
            .Where(b => b.Value > 0)
            .OrderBy(b => b.End)
            .ToList();

        // Waves inside blocks already read are skipped.
        List<(int Start, int End)> sealed_ = taken
            .Select(b => (Start: b.LeaderWave, End: Math.Max(b.TrailerEnd, b.EndWave)))
            .OrderBy(s => s.Start)
            .ToList();

        int used = 0;
        int leader = 1;
        while (leader + 128 < sampleCount)
        {
            if ((leader & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            while (used < sealed_.Count && sealed_[used].End <= leader) used++;
            if (used < sealed_.Count && sealed_[used].Start <= leader)
            {
                leader = sealed_[used].End + 1;
                continue;
            }

            if (LeadInAt(waveMicro, leader) is not { } lead)
            {
                leader++;
                continue;
            }

            int limit = used < sealed_.Count ? sealed_[used].Start : sampleCount;
            (int End, int Value) src = pulses.LastOrDefault(b => b.End <= leader);
            (TapeBlock Block, int Continue) result = Read(waves, leader - 1, limit, lead,
                src.Value > 0 ? src.Value : -1, c64Clock, token);
            if (result.Block is { } block) found.Add(block);
            leader = Math.Max(leader + 1, result.Continue);
        }
        return found;
    }

    /// <summary>
    /// Whether a lead-in starts at <paramref name="k"/>: the mean of the short waves of the
    /// first eight and the long wave at <paramref name="k"/>, when the following groups of
    /// eight keep to them.
    /// </summary>
    internal static (double Mean, double Marker)? LeadInAt(double[] w, int k)
    {
        double window = 0;
        for (int i = 0; i < 8; i++)
        {
            if (i == 1) continue;
            window += w[k - 1 + i];
        }
        window /= 7;
        if (w[k] < window * 1.4 || w[k] > window * 2.6) return null;

        for (int i = 0; i < MinLeadIn; i++)
        {
            for (int j = 0; j < 8; j++)
            {
                double v = w[k - 1 + i * 8 + j];
                double d = j == 1 ? Math.Abs(v - w[k]) : Math.Abs(v - window);
                double bound = j == 1 ? w[k] * 0.2 : window * 0.3;
                if (d > bound) return null;
            }
        }
        return (window, w[k]);
    }

    static (TapeBlock Block, int Continue) Read(Waves waves, int leader, int limit, (double Mean, double Marker) lead,
        int startValue, double c64Clock, CancellationToken token)
    {
        WaveBits waveBits = WaveBits.Of(waves, leader, limit, 0)
            ?? WaveBits.With(waves, leader, limit, 0, lead.Mean, lead.Marker);

        double[] micro = waves.Micro;
        int bits = 0;
        int carry;
        int at;
        do
        {
            int bit = waveBits.Bit();
            if (bit < 0) return (null!, waveBits.At);
            carry = bits >> 7;
            bits = (bits << 1 | bit) & 0xFF;
        } while (carry != 0 || bits != Lead);
        int leaderLength = 1;
        while ((at = waveBits.Byte()) == Lead) leaderLength++;

        if (at != Sync || leaderLength < MinLeadIn) return (null!, Math.Max(waveBits.At, leader + 1));

        int dataWave = waveBits.At;
        int odd = waveBits.Odd;

        // The block header: start and end address, low byte first.
        int header = waveBits.Byte();
        int headerHi = waveBits.Byte();
        int stop = waveBits.Byte();
        int stopHi = waveBits.Byte();
        if (stopHi < 0) return (null!, waveBits.At);

        int start = header | headerHi << 8;
        int end = stop | stopHi << 8;
        int n = (start + 1) & 0xFFFF;
        int count = 1 + (n < end ? end - n : 0);

        List<byte> data = new(count);
        List<string> faults = new();
        List<int> oddFaults = new();
        int sum = 0;
        for (int i = 0; i < count; i++)
        {
            if ((i & 0xFF) == 0) token.ThrowIfCancellationRequested();

            int b = waveBits.Byte();
            if (b < 0) break;
            data.Add((byte)b);
            sum ^= b;
            if (waveBits.Odd != odd)
            {
                odd = waveBits.Odd;
                oddFaults.Add(waveBits.Odd);
                if (faults.Count < 20) faults.Add(waveBits.OddFault(i));
            }
        }

        bool complete = data.Count == count;
        int check = complete ? waveBits.Byte() : -1;
        bool haveCheck = check >= 0;
        bool good = haveCheck && check == sum;

        int runStart = waveBits.At;
        int runEnd = waveBits.TrailerEnd(runStart);
        byte[] marks = waveBits.Marks.Slice(leader, runEnd);

        // Waves the loader's own timer, started from its start value, reads the other way.
        int zeroWaves = 0;
        if (startValue > 0)
        {
            for (int i = 0; i < marks.Length; i++)
            {
                bool planned = marks[i] is 1 or 3;
                if (planned && LoaderBit(micro[leader + i] * c64Clock, startValue) != (marks[i] == 3 ? 1 : 0))
                    zeroWaves++;
            }
        }

        // The first long wave after the data has to sit where the block's length puts it.
        int sixHi = micro.Length;
        for (int i = dataWave; i < micro.Length; i++)
            if (micro[i] >= 6720) { sixHi = i; break; }
        bool wellFormed = Math.Abs(sixHi - (dataWave + (4 + count + 1) * 8)) <= 40;

        if (end <= start || (startValue >= 0 && zeroWaves * 100 > marks.Length) || !wellFormed)
            return (null!, Math.Max(runStart, leader + 1));

        if (!complete) faults.Add($"The data breaks off after {data.Count:N0} of {count:N0} bytes");
        else if (!haveCheck) faults.Add("The check byte after the data did not read");
        else if (!good) faults.Add($"The check byte is ${check:X2}; the bytes' exclusive or is ${sum:X2}");

        if (zeroWaves > 0) faults.Add(
            $"{zeroWaves:N0} wave{(zeroWaves == 1 ? "" : "s")} the loader's own timer, started from ${startValue:X4}, reads the other way");

        return (new TapeBlock
        {
            Loader = Loader,
            Copy = 0,
            LeaderWave = leader,
            DataWave = dataWave,
            EndWave = runStart,
            TrailerEnd = runEnd,
            ReadAs = marks,
            LeaderWaves = dataWave - leader,
            Bytes = data.ToArray(),
            BadBytes = new(),
            Checksum = (byte)Math.Max(check, 0),
            ChecksumBad = !good,
            ChecksumRead = haveCheck,
            CountdownWhole = true,
            EndMarker = false,
            RanToEnd = complete,
            Faults = faults,
            FaultWaves = oddFaults,
            Means = waveBits.Means(dataWave, runStart),
            Losses = Array.Empty<ByteLoss>(),
            Start = start,
            Limit = -1
        }, Math.Max(runEnd, leader + 1));
    }

    /// <summary>
    /// The bit the loader's timer, started from <paramref name="startValue"/>, reads for a
    /// wave of the given length in cycles.
    /// </summary>
    internal static int LoaderBit(double cycles, int startValue)
    {
        int steps = (int)cycles;
        int scaled = (steps >= startValue ? startValue : startValue - steps) >> 8;
        return (scaled & 2) == 0 ? 1 : 0;
    }
}
