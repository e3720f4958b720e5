using System.Linq;
using System.Threading;

namespace MediaAnalyzer.Tapes;

/// <summary>
/// Ocean, a turbo loader for the Commodore 64.  A load opens with a long pilot of even waves and a sync wave well
/// over their length; each byte is eight waves, short for a 0 and long for a 1, lowest bit first.
/// </summary>
/// <remarks>
/// <para>
/// After the sync come pages, each a flag byte, a page number and 256 bytes, with no checksum.  A page number of 0
/// ends the load; a page that does not follow the one before, or carries another flag, starts a new part.  A wave
/// that fits neither length ends the read.
/// </para>
/// <para>
/// The loader's own split is 2160 / 4.5 = 480 cycles between a short wave and a long one; waves it would read the
/// other way from this reading are counted as a fault.
/// </para>
/// </remarks>
public static class Ocean
{
    public static readonly TapeLoader Loader = new("Ocean", "C64");

    private const double LoaderSplit = 2160.0 / 4.5;
    private const int WholePilot = 256 * 7;
    private const int SkippedByte = 0b10101010;
    private const int Leftover = 64;
    private const double ToneWave = 6720;
    private const byte ShortMark = 1;
    private const byte LongMark = 3;

    /// <summary>
    /// Finds every Ocean load outside the blocks already taken, and reads it for as far as it is heard.
    /// </summary>
    public static List<TapeBlock> Find(Waves waves, double cyclesPerMicro,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var found = new List<TapeBlock>();
        var samples = waves.Micro;
        var count = samples.Length;

        var taker = taken.Select(b => (Leader: b.LeaderWave, End: Math.Max(b.TrailerEnd, b.EndWave))).OrderBy(s => s.Leader).ToList();
        var next = 0;

        var at = Leftover;
        var marks = new ReadMarks(count);

        while (at + 32 < count)
        {
            if ((at & 0xFFFF) == 0) token.ThrowIfCancellationRequested();

            // Blocks already taken are skipped over.
            while (next < taker.Count && taker[next].End <= at) next++;
            if (next < taker.Count && taker[next].Leader <= at) { at = taker[next].End + Leftover; continue; }

            var from = Math.Max(next > 0 ? taker[next - 1].End : 0, found.Count > 0 ? found[^1].TrailerEnd : 0);
            if (PilotEndsAt(samples, at, from, next < taker.Count ? taker[next].Leader : count) is not var (leader, mean, strays)) { at++; continue; }

            // A first byte of 170 is also read passed over, and whichever read holds more good pages is kept; a
            // tie keeps the second.
            var read = Read(waves, cyclesPerMicro, leader, at, mean, strays, false, marks);
            marks.Clear();
            var kept = read;
            if (FirstByte(samples, at, mean) == SkippedByte)
            {
                var second = Read(waves, cyclesPerMicro, leader, at, mean, strays, true, marks);
                marks.Clear();
                if (GoodPages(second) >= GoodPages(read)) kept = second;
            }
            if (!LooksLikePages(kept)) { at++; continue; }

            found.AddRange(kept);
            at = Math.Max(at + 1, kept[^1].TrailerEnd);
        }
        return found;
    }

    /// <summary>How many whole pages the parts hold before the first one that is not good.</summary>
    private static int GoodPages(List<TapeBlock> parts) => parts.TakeWhile(p => p.Good).Sum(p => p.Bytes.Length / 0x100);

    /// <summary>
    /// Whether a read looks like real pages: its first part good, at least two pages, and at least half of them
    /// following on from the part before.
    /// </summary>
    private static bool LooksLikePages(List<TapeBlock> parts)
    {
        if (parts.Count == 0 || !parts[0].Good) return false;
        var expected = parts.Sum(p => (p.Bytes.Length + 0xFF) / 0x100);
        var correct = expected - parts.Count + parts.Zip(parts.Skip(1)).Count(x => x.Second.Start == x.First.Start + x.First.Bytes.Length && x.Second.Flags == x.First.Flags);
        return expected >= 2 && correct * 2 >= expected;
    }

    /// <summary>
    /// The byte that the eight waves after the sync read as, split halfway between the pilot's mean and the sync.
    /// </summary>
    private static int FirstByte(double[] w, int k, double mean)
    {
        var cut = (mean + w[k]) / 2;
        var value = 0;
        for (var j = 0; j < 8; j++) value |= (w[k + 1 + j] >= cut ? 1 : 0) << j;
        return value;
    }

    /// <summary>Where a pilot ending at this sync began, its mean wave and its stray waves, or <c>null</c> if it cannot be one.</summary>
    private static (int Leader, double Mean, List<int> Strays)? PilotEndsAt(double[] w, int k, int floor, int limit)
    {
        if (k + 9 >= limit || k - Leftover < floor) return null;
        var mean = 0.0;
        for (var j = k - Leftover; j < k; j++) mean += w[j];
        mean /= Leftover;
        if (w[k] < mean * 1.6 || w[k] > mean * 3.5) return null;
        for (var j = k - Leftover; j < k; j++) if (Math.Abs(w[j] - mean) > mean * .20) return null;

        // A wave off the pilot's length is a stray inside the pilot when the sixty-four waves just before it are
        // all the pilot's length; otherwise the pilot begins after it.
        var leader = k - Leftover;
        var strays = new List<int>();
        while (leader > floor)
        {
            if (Differs(w[leader - 1])) { leader--; continue; }
            var start = leader - 2;
            if (start - Leftover + 1 < floor || !Enumerable.Range(start - Leftover + 1, Leftover).All(j => Differs(w[j]))) break;
            strays.Add(leader - 1);
            leader--;
        }
        strays.Reverse();

        return k - leader < WholePilot ? null : (leader, mean, strays);

        bool Differs(double t) => Math.Abs(t - mean) <= mean * .25;
    }

    private static List<TapeBlock> Read(Waves waves, double cyclesPerMicro, int leader, int sync,
        double shortMicro, List<int> strays, bool skip, ReadMarks marks)
    {
        var w = waves.Micro;
        var n = w.Length;

        for (var k = leader; k < sync; k++) marks.Mark(k, ShortMark);
        marks.Mark(sync, LongMark);
        var s = shortMicro;
        var l = w[sync];                     // these two drift with the tape speed
        var sums = new double[2];
        var counts = new int[2];

        var at = sync + 1;
        var otherWay = 0;                   // the waves the loader's own split reads the other way
        var loaderSplit = LoaderSplit / cyclesPerMicro;

        (int Byte, int Fault) Next()
        {
            if (at + 8 > n || Enumerable.Range(at, 8).Any(j => w[j] >= ToneWave)) return (-1, -1);
            var value = 0;
            var fault = -1;
            for (var j = 0; j < 8; j++)
            {
                var t = w[at + j];
                var bit = t >= (s + l) / 2 ? 1 : 0;
                value |= bit << j;
                marks.Mark(at + j, bit == 0 ? ShortMark : LongMark);
                if (t >= loaderSplit != (bit == 1)) otherWay++;
                if (Math.Abs(t - s) <= s * .25 || Math.Abs(t - l) <= l * .25)
                {
                    if (bit == 0) s += (t - s) * .02; else l += (t - l) * .02;
                    sums[bit] += t;
                    counts[bit]++;
                }
                else if (fault < 0) fault = at + j;
            }
            at += 8;
            return (value, fault);
        }

        if (skip && Next().Byte < 0) return [];

        var parts = new List<TapeBlock>();
        var bytes = new List<byte>();
        var faults = new List<string>();
        var faultWaves = new List<int>();
        var first = sync + 1;
        var page = -1;
        var start = -1;
        var flags = -1;
        var partLeader = leader;

        var ended = false;
        // Each stray wave in the pilot is a fault; one the loader's split reads as long, far enough past the last
        // such wave, is taken by the loader as its sync.
        var run = leader;
        foreach (var stray in strays)
        {
            var takenAsSync = w[stray] >= loaderSplit && stray - run >= 256 - 1;
            faults.Add($"The pilot has a stray wave of {w[stray]:F0} µs at pulse {waves.Pulse[stray]:N0}" + (takenAsSync ? ", which the loader takes as its sync" : ""));
            faultWaves.Add(stray);
            if (w[stray] >= loaderSplit) run = stray + 1;
        }

        void Part(int end, bool whole)
        {
            if (start < 0) return;
            if (otherWay > 0) faults.Add($"{otherWay:N0} wave{(otherWay == 1 ? "" : "s")} the loader's own split of 480 cycles reads the other way");
            var trailerEnd = whole && ended ? PilotEndsHere(end) : end;
            parts.Add(new()
            {
                Loader = Loader, Copy = 0,
                LeaderWave = partLeader, DataWave = first, EndWave = end, TrailerEnd = trailerEnd,
                ReadAs = marks.Slice(partLeader, trailerEnd),
                LeaderWaves = partLeader == leader ? sync - leader : 0,
                Bytes = [.. bytes], BadBytes = new HashSet<int>(), Checksum = 0,
                ChecksumBad = !whole, ChecksumRead = false,
                CountdownWhole = true, EndMarker = false, RanToEnd = whole,
                Faults = [.. faults], FaultWaves = [.. faultWaves],
                Means = Means(),
                Losses = [],
                Start = start, Flags = flags,
            });
            bytes.Clear();
            faults.Clear();
            faultWaves.Clear();
            otherWay = 0;
            start = -1;
        }

        while (true)
        {
            var pageAt = at;
            var backed = otherWay;
            var (flag, flagFault) = Next();
            var (number, numberFault) = flag >= 0 ? Next() : (-1, -1);
            if (number < 0) { if (start >= 0) faults.Add("The stream breaks off before its end, a page number of 0"); Part(pageAt, false); break; }
            var fault = flagFault >= 0 ? flagFault : numberFault;
            if (number == 0 && fault < 0) { ended = true; Part(at, true); break; }
            if (start >= 0 && (number != page + 1 || flag != flags))
            {
                // The waves counted while reading this page's flag and number belong to the next part.
                var after = otherWay - backed;
                otherWay = backed;
                Part(pageAt, true);
                otherWay = after;
            }
            if (start < 0) { start = number << 8; flags = flag; if (parts.Count > 0) partLeader = first = pageAt; }
            page = number;

            var before = bytes.Count;
            for (var j = 0; j < 0x100; j++)
            {
                var (t, tFault) = Next();
                if (t < 0) break;
                if (tFault >= 0 && fault < 0) fault = tFault;
                bytes.Add((byte)t);
            }
            var read = bytes.Count - before;
            if (read < 0x100) { faults.Add($"Page ${number << 8:X4} breaks off after {read} of 256 bytes"); Part(at, false); break; }

            // A faulty page after others becomes a part of its own, and the read ends with it.
            if (fault >= 0 && bytes.Count > 0x100)
            {
                var faulty = bytes.GetRange(before, 0x100);
                bytes.RemoveRange(before, 0x100);
                var after = otherWay - backed;
                otherWay = backed;
                Part(pageAt, true);
                otherWay = after;
                start = number << 8;
                flags = flag;
                partLeader = first = pageAt;
                bytes.AddRange(faulty);
            }
            if (fault >= 0) faults.Add($"Page ${number << 8:X4}: {Wave(fault)}; the stream is read no further");
            if (fault >= 0) faultWaves.Add(fault);

            if (fault >= 0) { Part(at, false); break; }
        }
        return parts;

        // Where the trailer of short waves after the block ends; its waves are marked short.
        int PilotEndsHere(int k)
        {
            while (k < n && w[k] < (s + l) / 2 && w[k] >= s * .5) marks.Mark(k++, ShortMark);
            return k;
        }

        string Wave(int k) => $"a wave of {w[k]:F0} µs at pulse {waves.Pulse[k]:N0} is far from both lengths";

        double[] Means() =>
            [counts[0] > 0 ? sums[0] / counts[0] : s,   // short
             0,
             counts[1] > 0 ? sums[1] / counts[1] : l];   // long
    }
}
