using System;
using System.Collections.Generic;
using System.Linq;

namespace MediaAnalyzer.Tapes;

/// <summary>
/// Reading shared by the codecs of the fast loaders, for blocks that do not match any timer table:
/// find the lead-in, sync on it, read the bits and build the block from them. <see cref="Skip"/> and
/// <see cref="Limit"/> restrict it to the waves no earlier block took.
/// </summary>
internal sealed class LoaderReading
{
    private Waves waves;
    private double clock;
    private TapeLoader loader;

    public LoaderReading(Waves waves, double c64Clock, IReadOnlyList<TapeBlock> taken, TapeLoader loader)
    { this.waves = waves; clock = c64Clock; this.loader = loader; w = this.waves.Micro; spans = taken.Select(b => (b.LeaderWave, Math.Max(b.TrailerEnd, b.EndWave)))
        .OrderBy(x => x.LeaderWave).ToList(); }

    public Waves Waves => waves;
    /// <summary>The machine's clock, in cycles per microsecond.</summary>
    public double Clock => clock;
    public int Count => w.Length;
    private readonly double[] w;
    private readonly List<(int L, int E)> spans;
    private int span;

    /// <summary>
    /// Waves an earlier block took are skipped: moves past such a span and reports whether it did.
    /// </summary>
    public bool Skip(ref int k)
    {
        while (span < spans.Count && spans[span].E <= k) span++;
        if (span >= spans.Count || spans[span].L > k) return false;
        k = spans[span].E;
        return true;
    }

    public int Limit(int from)
    {
        for (var s = span; s < spans.Count; s++)
            if (spans[s].L > from) return spans[s].L;
        return w.Length;
    }

    /// <summary>
    /// Two lengths a factor 1.3 to 3 apart, the lead-in's own alternation. Returns null when there is
    /// no lead-in there.
    /// </summary>
    public (double zero, double one)? LeadIn(int k, int lead, int count)
    {
        if (k + count * 8 > w.Length) return null;
        double zero = 0, one = 0;
        int nz = 0, no = 0;
        for (var i = 0; i < 16; i++)
            if ((lead >> (7 - (i & 7)) & 1) == 0) { zero += w[k + i]; nz++; } else { one += w[k + i]; no++; }
        if (nz == 0 || no == 0) return null;
        zero /= nz; one /= no;
        if (one < zero * 1.3 || one > zero * 3) return null;

        // The whole lead-in alternates the same way, not merely the first sixteen bits of it.
        for (var i = 0; i < count * 8; i++)
        {
            var expect = (lead >> (7 - (i & 7)) & 1) == 0 ? zero : one;
            if (Math.Abs(w[k + i] - expect) > expect * 0.25) return null;
        }

        return (zero, one);
    }

    /// <summary>
    /// Reads the lead bytes and the sync byte after them. Returns null unless more than
    /// <paramref name="minimum"/> bytes were read before the sync byte.
    /// </summary>
    public Bits Synced(int k, (double zero, double one) lengths, int lead, int sync, int minimum, out int dataWave)
    {
        dataWave = -1;
        var bits = new Bits(WaveBits.With(waves, k, Limit(k), 0, lengths.zero, lengths.one));
        int v;
        var n = 0;
        do { v = bits.Byte(); n++; } while (v == lead);
        if (n < minimum + 1 || v != sync) return null;
        dataWave = bits.At;
        bits.Forget();
        return bits;
    }

    /// <summary>
    /// Bits and bytes read from the waves, noting each wave that is off its length.
    /// </summary>
    public sealed class Bits
    {
        public readonly WaveBits R;
        public readonly List<int> Odd;
        private int last;
        public Bits(WaveBits r) { R = r; Odd = new List<int>(); last = -1; }
        public int At => R.At;
        public int Byte() => Note(R.Byte());
        public int Bit() => Note(R.Bit());

        /// <summary>Low bit first, which is how these loaders' bytes travel.</summary>
        public int LowFirst()
        {
            var v = R.Byte();
            if (v < 0) return Note(v);
            var r = 0;
            for (var i = 0; i < 8; i++) r |= ((v >> i) & 1) << (7 - i);
            return Note(r);
        }

        /// <summary>
        /// Forgets the waves noted so far, once the level has settled.
        /// </summary>
        public void Forget()
        { Odd.Clear(); last = R.Odd; }

        private int Note(int v)
        { if (R.Odd >= 0 && R.Odd != last) Odd.Add(last = R.Odd); return v; }
    }

    /// <summary>
    /// Builds the block that was read, noting the waves the loader's own timer reads the other way and
    /// the waves that are off their length.
    /// </summary>
    public TapeBlock Block(Bits bits, int leader, int dataWave, int stop, byte[] bytes,
        List<string> faults, bool checkRead, bool checkBad, byte check, int start, bool whole,
        Func<double, int> loaderBit, int margin, string timer, int judgeTo = int.MaxValue)
    {
        var b = bits.R;
        var trailer = b.TrailerEnd(stop);
        var read = b.Marks.Slice(leader, trailer);
        var mangled = 0; var goodMangled = 0;
        for (var j = 0; loaderBit != null && j < stop - leader && j < read.Length; j++)
        { var us = w[leader + j] * clock; var want = read[j] == 3 ? 1 : 0;
            if (loaderBit.Invoke(us - margin) != want && loaderBit.Invoke(us + margin) != want)
            { mangled++; if (leader + j < judgeTo) goodMangled++; } }
        if (mangled > 0)
            faults.Insert(0, $"{mangled:N0} wave{(mangled == 1 ? "" : "s")} the loader's own timer, " + timer + ", reads the other way");
        var odd = bits.Odd.ToList();
        if (odd.Count > 0)
            faults.Insert(0, $"{odd.Count:N0} wave{(odd.Count == 1 ? " is" : "s are")} more than a quarter off its length, the first at pulse {waves.Pulse[odd[0]]:N0}");

        if (!checkRead && whole) checkBad = odd.Any(x => x < judgeTo) || goodMangled > 0;
        return new TapeBlock
        {
            Loader = loader, Copy = 0, LeaderWave = leader, DataWave = dataWave, EndWave = stop, TrailerEnd = trailer,
            ReadAs = read, LeaderWaves = dataWave - leader, Bytes = bytes,
            BadBytes = new HashSet<int>(), Checksum = check, ChecksumBad = checkBad,
            ChecksumRead = checkRead, CountdownWhole = whole, EndMarker = false, RanToEnd = whole,
            Faults = faults, FaultWaves = odd, Means = b.Means(dataWave, stop),
            Losses = Array.Empty<ByteLoss>(), Start = start, Limit = -1,
        };
    }

    /// <summary>The given lines, followed by up to four of the block's faults.</summary>
    public static List<string> Notes(TapeBlock b, params string[] lines)
    {
        var n = new List<string>(lines);
        if (b.Faults.Count > 0)
            n.Add(string.Join("; ", b.Faults.Take(4)) + (b.Faults.Count > 4 ? $"; {b.Faults.Count - 4:N0} more" : ""));
        return n;
    }

    public static string Range(int start, int length) => $"${start:X4}–${(start + Math.Max(length, 1) - 1) & 0xFFFF:X4}";

    /// <summary>
    /// Padded with spaces to sixteen bytes and cut there.
    /// </summary>
    public static byte[] Name(string text) => text.PadRight(16).Take(16).Select(c => (byte)c).ToArray();
}
