using System;
using System.Collections.Generic;
using System.Linq;

namespace MediaAnalyzer.Tapes;

/// <summary>Reads waves as bits against a short and a long length, including pulse-shifted waves in which the
/// length of a wave depends on the bit before it as well as its own.</summary>
internal sealed class WaveBits {
    private readonly Waves waves;
    private readonly double[] w;
    private readonly int limit;
    private readonly double loaderSplit;
    private double s, l;
    private int last;
    private double up, down;   // the running lengths of a `1' after a `0' and of a `0' after a `1'
    private const int Window = 48;

    /// <summary>The waves are pulse-shifted, so a wave is read together with the bit before it.</summary>
    public bool Shifted { get; }

    public int At { get; set; }
    public int OtherWay { get; set; }   // the pulses where this ruling disagrees with the loader's split
    public ReadMarks Marks { get; }     // what read each wave

    public double Short => s;
    public double Long => l;

    /// <summary>The last pulse more than a quarter off the length it was read as. Minus one when every wave is
    /// explained.</summary>
    public int Odd { get; private set; } = -1;

    private WaveBits(Waves waves, int from, int limit, double loaderSplit, double s, double l, bool shifted) {
        this.waves = waves;
        w = waves.Micro;
        this.limit = limit;
        this.loaderSplit = loaderSplit;
        this.s = s;
        this.l = l;
        Shifted = shifted;
        At = from;
        Marks = new ReadMarks(w.Length);
    }

    /// <summary>The lengths measured from the waves themselves; null when there are too few waves to measure or no
    /// two clear lengths among them.</summary>
    public static WaveBits? Of(Waves waves, int from, int limit, double loaderSplit) {
        if (Lengths(waves.Micro, from, limit) is not (var shortMicro, var longMicro, var shifted)) return null;
        return new WaveBits(waves, from, limit, loaderSplit, shortMicro, longMicro, shifted);
    }

    /// <summary>The lengths to read a run of waves by, handed in rather than measured.</summary>
    public static WaveBits With(Waves waves, int from, int limit, double loaderSplit, double shortMicro, double longMicro)
        => new(waves, from, limit, loaderSplit, shortMicro, longMicro, false);

    /// <summary>Two clumps of an ordinary tape's two lengths, or three of a shifted tape's, of which the outer two are
    /// kept.</summary>
    private static (double shorter, double longer, bool shifted)? Lengths(double[] w, int from, int limit) {
        var sample = new List<double>();
        for (int i = from; i < limit && sample.Count < 8000; i++)
            if (w[i] < 6720) sample.Add(w[i]);
        if (sample.Count < 400) return null;
        double[] first = [.. sample.Order()];
        double least = first[first.Length / 20], most = first[first.Length * 19 / 20];
        // Three clumps are tried first: the middle one must sit halfway between the outer two and hold a tenth of
        // the sample.
        if (Means(sample, [least, (least + most) / 2, most]) is [double c, var m3, var l3]
            && l3 > c * 1.4 && Math.Abs(m3 - (c + l3) / 2) < (c + l3) / 2 * 0.08
            && sample.Count(x => Math.Abs(x - m3) < Math.Abs(x - c) && Math.Abs(x - m3) < Math.Abs(x - l3)) > sample.Count / 10)
            return (c, l3, true);
        if (Means(sample, [least, most]) is not [var s2, var l2] || l2 <= s2 * 1.3) return null;
        return (s2, l2, false);
    }

    /// <summary>The means as a sample settles down - every wave counted by the mean it is nearest. Null once a mean
    /// has fewer than fifty waves.</summary>
    private static double[]? Means(List<double> sample, double[] means) {
        for (int pass = 0; pass < 12; pass++) {
            var sum = new double[means.Length];
            var count = new int[means.Length];
            foreach (double x in sample) {
                int n = 0;
                for (int i = 1; i < means.Length; i++)
                    if (Math.Abs(x - means[i]) < Math.Abs(x - means[n])) n = i;
                sum[n] += x;
                count[n]++;
            }
            if (count.Any(c => c < 50)) return null;
            means = [.. sum.Zip(count, (a, c) => a / c)];
        }
        return means;
    }

    /// <summary>One pulse as a bit. -1 once the waves run out, or at a pulse far longer than a wave.</summary>
    public int Bit() {
        if (At >= limit || w[At] >= 6720) return -1;
        int bit;
        double expected;
        if (Shifted) {
            bit = Ahead();
            double second = 2 * w[At] - (last == 0 ? s : l);
            if (loaderSplit > 0 && (second < loaderSplit ? 0 : 1) != bit) OtherWay++;
            expected = Between(last, bit);
        } else {
            bit = w[At] < (s + l) / 2 ? 0 : 1;
            if (loaderSplit > 0 && (w[At] < loaderSplit ? 0 : 1) != bit) OtherWay++;
            expected = bit == 0 ? s : l;
        }
        if (Math.Abs(w[At] - expected) > expected * 0.25) Odd = At;
        else if (!Shifted || bit == last) { if (bit == 0) s += (w[At] - s) * 0.02; else l += (w[At] - l) * 0.02; }
        else if (bit == 1) up += (w[At] - up) * 0.02; else down += (w[At] - down) * 0.02;
        Marks.Mark(At, bit == 0 ? (byte)1 : (byte)3);
        At++;
        last = bit;
        return bit;
    }

    /// <summary>The current pulse's bit, decided by the cheapest path of bits across the next few waves.</summary>
    private int Ahead() {
        if (up == 0) up = down = (s + l) / 2;
        double cap = (l - s) / 2 * ((l - s) / 2);
        Span<double> cost = stackalloc double[2];
        Span<double> next = stackalloc double[2];
        Span<int> start = stackalloc int[2];
        Span<int> nextStart = stackalloc int[2];
        cost[last] = 0;
        cost[1 - last] = double.PositiveInfinity;
        start[0] = 0;
        start[1] = 1;
        for (int i = At; i < limit && i < At + Window && w[i] < 6720; i++) {
            for (int bit = 0; bit < 2; bit++) {
                next[bit] = double.PositiveInfinity;
                for (int before = 0; before < 2; before++) {
                    double off = w[i] - Between(before, bit);
                    double total = cost[before] + Math.Min(off * off, cap);
                    if (total < next[bit]) {
                        next[bit] = total;
                        nextStart[bit] = i == At ? bit : start[before];
                    }
                }
            }
            next.CopyTo(cost);
            nextStart.CopyTo(start);
        }
        return start[cost[0] <= cost[1] ? 0 : 1];
    }

    private double Between(int before, int bit) => before == bit ? (bit == 0 ? s : l) : (bit == 0 ? down : up);

    /// <summary>Eight bits, the first the highest; -1 once the waves run out.</summary>
    public int Byte() {
        int b = 0;
        for (int i = 0; i < 8; i++) {
            int bit = Bit();
            if (bit < 0) return -1;
            b = b << 1 | bit;
        }
        return b;
    }

    /// <summary>One pulse without looking at it.</summary>
    public void Skip() { At++; last = 0; }

    public bool AtEnd => At >= limit;
    public string OddFault(int i) =>
        $"Byte {i:N0}: the wave at pulse {waves.Pulse[Odd]:N0} is more than a quarter off its length";

    public double Before => w[At - 1];

    /// <summary>A run's own short and long lengths, split at the midway between the known ones; on a shifted tape
    /// the waves near the midway are left out.</summary>
    public double[] Means(int from, int to) {
        double midway = (s + l) / 2;
        var buckets = new[] { 0d, 0d, 0d };
        var count = new[] { 0, 0, 0 };
        for (int i = from; i < to; i++) {
            if (Shifted && Math.Abs(w[i] - midway) < midway * 0.15) continue;   // a straddled wave against neither
            int n = w[i] < midway ? 0 : 2;
            buckets[n] += w[i];
            count[n]++;
        }
        return [count[0] is 0 ? s : buckets[0] / count[0], 0,
            count[2] is 0 ? l : buckets[2] / count[2]];
    }

    /// <summary>The first pulse from here that is no longer within the short and long lengths.</summary>
    public int TrailerEnd(int from) {
        int at = from;
        while (at < limit && w[at] < l * 1.25 && w[at] > s * 0.75) at++;
        return at;
    }
}
