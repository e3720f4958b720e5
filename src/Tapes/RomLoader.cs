/*
 * Decodes tape data blocks from a list of wave durations in microseconds. Find scans for a leader,
 * a run of at least 48 near-equal waves, and hands each one to ReadBlock. ReadBlock locates the
 * first byte marker, then reads each byte as a marker pair followed by nine bit pairs, adapting
 * its short period and its medium and long ratios from the marker and bit waves it accepts. Broken
 * stretches are resynchronised by elapsed time and stored as zero bytes flagged bad; afterwards
 * the leading countdown is stripped and the last byte is checked as an XOR checksum. One ReadMarks
 * buffer is shared by every attempt and cleared by Find after each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MediaAnalyzer.Tapes;

public static class RomLoader
{
    /// <summary>
    /// Shortest run of similar waves, counted in waves, that Find treats as a leader worth
    /// decoding.
    /// </summary>
    private const int MinLeader = 48;

    // Read one wave by distance to the reference.
    private static int Tier(double micro, double s, double m, double l) => micro < s * 0.55 || micro > l * 1.3
        ? -1 : micro < (s + m) / 2 ? 0 : micro < (m + l) / 2 ? 1 : 2;

    public static List<TapeBlock> Find(Waves waves, RomProfile profile, CancellationToken token = default)
    {
        var found = new List<TapeBlock>();
        double[] w = waves.Micro;
        int n = w.Length;
        // The same mark buffer serves every attempt, so it is cleared after each ReadBlock whether
        // or not a block came back.
        var marks = new ReadMarks(n);
        int from = 0;
        while (from < n)
        {
            token.ThrowIfCancellationRequested();
            int leaderStart = from;
            double s = w[from];
            int end = from + 1;
            // The run grows while each wave stays within 20% of the running mean s, which is kept
            // as an incremental average: 100 then 110 gives s = 100 + 10/2 = 105.
            while (end < n && Math.Abs(w[end] - s) <= s * 0.2) { s += (w[end] - s) / (end - leaderStart + 1); end++; }
            var block = end - leaderStart >= MinLeader ? ReadBlock(waves, profile, leaderStart, end, s, marks) : null;
            marks.Clear();
            // After a block, scanning resumes past whatever it consumed; after a failed run it
            // skips the whole run, or at least one wave, so the loop always advances.
            if (block != null) { found.Add(block); from = Math.Max(block.EndWave, end); }
            else from = end > from + 1 ? end : from + 1;
        }
        return found;
    }

    /// <summary>
    /// Returns null when no byte marker follows the leader, when fewer than 10 bytes are read, or
    /// when no countdown ending at 1 opens the data. Here s is the short period in microseconds,
    /// and rm and rl are the medium and long lengths as multiples of it.
    /// </summary>
    private static TapeBlock? ReadBlock(Waves waves, RomProfile p, int leaderStart, int leaderEnd, double shortMicro, ReadMarks marks)
    {
        double[] w = waves.Micro;
        int n = w.Length;
        double s = shortMicro;
        double rm = p.Medium;
        double rl = p.Long;
        var bytes = new List<byte>();
        var bad = new HashSet<int>();
        var faults = new List<string>();
        var faultWaves = new List<int>();
        var losses = new List<ByteLoss>();
        var sums = new double[3];
        var counts = new int[3];

        int Tier(int k) => k >= n ? -1 : RomLoader.Tier(w[k], s, s * rm, s * rl);
        // Tier2 never lets the long reference fall below the profile's, so a learned rl that
        // shrank does not pull the medium/long boundary down while bits are read.
        int Tier2(int k) => k >= n ? -1 : RomLoader.Tier(w[k], s, s * rm, s * Math.Max(rl, p.Long));

        void Learn(int k, int tier)
        {
            if (tier < 0) return;
            // A medium or long wave divided by its ratio estimates the short period, and s moves
            // 2% toward it. The ratio then moves toward the wave measured in the new s, the long
            // one faster at 5%. The per-tier sums feed Means.
            double period = tier == 2 ? rl : tier == 1 ? rm : 1;
            s += (w[k] / period - s) * 0.02;
            if (tier == 1) rm += (w[k] / s - rm) * 0.02;
            else if (tier == 2) rl += (w[k] / s - rl) * 0.05;
            sums[tier] += w[k];
            counts[tier]++;
        }

        // A byte marker is long then medium; profiles whose end marker ends short (EndSecond 0)
        // also accept long then long.
        bool Pair(int a, int b) => a == 2 && (b == 1 || (p.EndSecond == 0 && b == 2));

        string Shape(int k) => w[k] < s * 0.55
            ? $"a spike of {w[k]:F0} µs at pulse {waves.Pulse[k]:N0}"
            : $"a wave of {w[k]:F0} µs at pulse {waves.Pulse[k]:N0}";

        // A negative EndSecond means the end marker is medium then short; otherwise it is long
        // followed by the tier EndSecond.
        bool EndMarker(int a, int b) => p.EndSecond < 0 ? a == 1 && b == 0 : a == 2 && b == p.EndSecond;

        int at = leaderEnd;
        int edge = -1;
        for (int k = at; k <= at + 4 && k + 1 < n && edge < 0; k++)
            if (Pair(Tier(k), Tier(k + 1))) edge = k;
        // On the second try, a wave between medium and 1.3 times the profile long becomes the long
        // reference. rl is restored whenever no marker forms with it.
        for (int k = at; k <= at + 4 && k + 1 < n && edge < 0; k++)
        {
            if (w[k] <= s * rm || w[k] > s * p.Long * 1.3) continue;
            rl = w[k] / s;
            if (Pair(Tier(k), Tier(k + 1))) edge = k;
            else rl = p.Long;
        }
        if (edge < 0) return null;
        // Leader waves are marked 1, and any stray waves before the marker are marked with their
        // tier plus one.
        for (int k = leaderStart; k < leaderEnd; k++) marks.Mark(k, 1);
        for (int k = leaderEnd; k < edge; k++) { int tier = Tier(k); if (tier >= 0) marks.Mark(k, (byte)(tier + 1)); }

        at = edge;
        // The long ratio restarts from the first marker wave itself.
        rl = w[at] / s;
        int dataStart = at;

        bool ranToEnd = false;
        bool noMarkers = false;
        int dataJoined = 0;
        int countdown = -1;

        // Expected length of one byte: the long and medium marker waves, then nine short+medium
        // bit pairs. With s=200, rm=2 and rl=3, this is 200 × (3 + 2 + 27) = 6400 µs.
        double Score() => s * (rl + rm + 9 * (1 + rm));

        double Sum(int from, int to) { double r = 0; for (int k = from; k < to && k < n; k++) r += w[k]; return r; }

        // Looks up to 80 waves ahead for a marker that starts a whole number of byte lengths after
        // byteStart: r must be at least 0.9 and within 0.1 of an integer. sum holds the time from
        // byteStart to k at each check. Sixteen short waves in a row end the search as trailer.
        int Land(int from, int byteStart)
        {
            int quiet = 0;
            double sum = Sum(byteStart, from);
            double score = Score();
            for (int k = from; k + 1 < n && k - from < 80; k++)
            {
                int a = Tier(k), b = Tier(k + 1);
                double r = sum / score;
                if (r >= 0.5 && Math.Abs(r - Math.Round(r)) <= 0.1
                    && (Pair(a, b) || (a == 2 && p.EndSecond >= 0 && b == p.EndSecond))) return k;
                quiet = a == 0 ? quiet + 1 : 0;
                if (quiet >= 16) return -1;
                sum += w[k];
            }
            return -1;
        }

        // Counts lost bytes as elapsed time over Score, at least one. It records the loss at the
        // current byte index and appends that many zero bytes marked bad, so later indices stay
        // aligned with the tape.
        void Lose(int from, int to)
        {
            int count = Math.Max(1, (int)Math.Round(Sum(from, to) / Score()));
            losses.Add(new ByteLoss(bytes.Count, count, Math.Max(1, (int)Math.Round((to - from) / 20.0))));
            for (int i = 0; i < count; i++) { bad.Add(bytes.Count); bytes.Add(0); }
        }

        while (at + 1 < n)
        {
            int a = Tier(at), b = Tier(at + 1);
            int dataFrom = at;
            // With EndSecond 0 a long pair is also a byte marker. So a long wave plus any wave,
            // followed by at least 12 short of the next 16, is read as end marker and trailer;
            // this test must come before the marker test.
            if (p.EndSecond == 0 && a == 2 && b >= 0 && bytes.Count > 0
                && Enumerable.Range(at + 2, 16).Count(k => Tier(k) == 0) >= 12)
            {
                marks.Mark(at, 3);
                marks.Mark(at + 1, 1);
                ranToEnd = true;
                at += 2;
                break;
            }
            // Ted only: a long wave split into a longish and a shortish piece whose sum reads
            // long, followed by a medium, is taken as a marker one wave longer. The split wave is
            // not learned from.
            int joined = p == RomProfile.Ted && !Pair(a, b) && at + 2 < n
                && w[at] > s * rm * 1.1 && w[at + 1] < s * rm * 0.8
                && RomLoader.Tier(w[at] + w[at + 1], s, s * rm, s * rl) == 2 && Tier(at + 2) == 1 ? 1 : 0;
            if (joined == 1) { b = 1; dataJoined++; }
            // A long-then-short pair still counts as a marker if each of the next nine pairs reads
            // as one short and one medium wave, so a whole byte follows.
            bool shortSecond = p.EndSecond == 0 && a == 2 && b == 0 && bytes.Count > 0
                && Enumerable.Range(0, 9).All(i => Tier2(at + 2 + 2 * i) >= 0
                    && Tier2(at + 2 + 2 * i) + Tier2(at + 3 + 2 * i) == 1);
            if (shortSecond)
            {
                faults.Add($"Byte {bytes.Count}: the byte marker's second wave is short, {Shape(at + 1)}; a byte follows, not the trailer");
                faultWaves.Add(at + 1);
            }
            bool byteMarker = Pair(a, b) || joined == 1 || shortSecond;
            if (byteMarker)
            {
                if (joined == 0) Learn(at, a);
                if (b == 1) Learn(at + 1 + joined, b);
                marks.Mark(at, 3);
                if (joined == 1) marks.Mark(at + 1, 3);
                marks.Mark(at + 1 + joined, 2);
                at += 2 + joined;

                int value = 0, ones = 0;
                bool fault = false;
                // Eight data bits come least significant first, then a parity bit, and the total
                // count of ones must be odd. For 0x01 the parity bit must be 0, so ones = 1.
                for (int bit = 0; bit < 9; bit++)
                {
                    int a1 = Tier2(at), b1 = Tier2(at + 1);
                    // Each bit is a pair of waves whose order tells the bit apart.
                    int wide = a1 == 0 && b1 == 1 ? 0 : a1 == 1 && b1 == 0 ? 1 : -1;
                    if (wide < 0)
                    {
                        fault = true;
                        // Blames the first wave when it is invalid, long, or the same tier as its
                        // partner; otherwise blames the second.
                        int fault_at = a1 < 0 || a1 > 1 || a1 == b1 ? at : at + 1;
                        faults.Add($"Byte {bytes.Count}: {Shape(Math.Min(fault_at, n - 1))} is no bit");
                        faultWaves.Add(Math.Min(fault_at, n - 1));
                        break;
                    }
                    Learn(at, a1);
                    Learn(at + 1, b1);
                    marks.Mark(at, (byte)(a1 + 1));
                    marks.Mark(at + 1, (byte)(b1 + 1));
                    at += 2;
                    if (bit < 8) value |= wide << bit;
                    ones += wide;
                }
                if (fault)
                {
                    // Resyncs from the broken pair. If no marker is found, one byte is recorded
                    // lost and the block ends here.
                    int resumed = Land(at, dataFrom);
                    if (resumed < 0) { Lose(dataFrom, dataFrom); faults.Add("The block breaks off"); break; }
                    Lose(dataFrom, resumed);
                    at = resumed;
                    continue;
                }
                // A parity error keeps the value but flags the byte bad; if that byte ends up as
                // the checksum, the checksum no longer counts as read.
                if ((ones & 1) == 0) { faults.Add($"Byte {bytes.Count}: parity"); faultWaves.Add(dataFrom); bad.Add(bytes.Count); }
                bytes.Add((byte)value);
                continue;
            }
            if (EndMarker(a, b) && bytes.Count > 0)
            {
                marks.Mark(at, (byte)(a + 1));
                if (p.EndSecond >= 0) marks.Mark(at + 1, (byte)(b + 1));
                ranToEnd = true;
                at += p.EndSecond >= 0 ? 2 : 1;
                break;
            }
            // With nothing read yet and no marker, the loop ends and the block is rejected below.
            if (bytes.Count == 0) break;
            // Mostly short waves right after a good byte mean a trailer with no end marker.
            if (!bad.Contains(bytes.Count - 1) && Enumerable.Range(at, 16).Count(k => Tier(k) == 0) >= 12)
            {
                noMarkers = true;
                break;
            }
            int from = a < 0 ? at : at + 1;
            int landed = Land(at + 1, dataFrom);
            faultWaves.Add(from);
            if (landed < 0) { faults.Add($"Byte {bytes.Count}: no byte marker, {Shape(from)}; the block breaks off"); break; }
            faults.Add($"Byte {bytes.Count}: no byte marker, {Shape(from)}");
            Lose(dataFrom, landed);
            at = landed;
        }

        if (bytes.Count < 10) return null;
        int copies = 0;
        countdown = 0;
        // The countdown is up to nine leading bytes whose low seven bits fall by one down to 1 and
        // share the top bit; a set top bit means copy 1, clear means copy 2. Bytes 0x89 through
        // 0x81 give copy 1 and countdown 9, while a run starting at 0x05 gives countdown 5.
        for (int i = 0; i < 9 && i < bytes.Count; i++)
        {
            byte b = bytes[i];
            int bit = b & 0x80, value = b & 0x7F;
            if (value < 1 || value > 9 || bad.Contains(i) || (i > 0 && (bytes[i - 1] & 0x7F) != value + 1)
                || (i > 0 && (bytes[i - 1] & 0x80) != bit)) break;
            copies = bit != 0 ? 1 : 2;
            countdown = i + 1;
            if (value == 1) break;
        }
        if (countdown == 0 || (bytes[countdown - 1] & 0x7F) != 1) return null;
        bool wholeCountdown = countdown == 9;
        if (!wholeCountdown) faults.Add($"The countdown has {countdown} of its 9 bytes");

        int trailerEnd = at;
        while (trailerEnd < n && Tier(trailerEnd) == 0 && Math.Abs(w[trailerEnd] - s) <= s * 0.2) marks.Mark(trailerEnd++, 1);
        byte checksum = bytes[^1];
        byte sum8 = 0;
        // XOR of the payload between the countdown and the final checksum byte: 0x12 and 0x34 give
        // 0x26.
        foreach (byte value in bytes.Skip(countdown).Take(bytes.Count - countdown - 1)) sum8 ^= value;

        var lost = bad.Where(k => k >= countdown && k < bytes.Count - 1).Select(k => k - countdown).ToHashSet();
        // The checksum counts as read only after an end marker or trailer and when its own byte is
        // not bad. An unread checksum is also reported bad.
        bool checksumRead = (ranToEnd || noMarkers) && !bad.Contains(bytes.Count - 1);
        bool bad2 = !checksumRead || sum8 != checksum;
        if (noMarkers) faults.Add("No end marker: short waves follow the last byte");
        else if (!ranToEnd) faults.Add("No end marker");

        var kept = new List<ByteLoss>();
        // Only losses lying wholly inside the payload are kept, shifted to payload indices like
        // BadBytes.
        kept.AddRange(losses.Where(l => l.At >= countdown && l.At + l.Count <= bytes.Count - 1).Select(l => l with { At = l.At - countdown }));
        var block = new TapeBlock
        {
            Loader = p,
            Copy = copies,
            LeaderWave = leaderStart,
            DataWave = dataStart,
            EndWave = at,
            TrailerEnd = trailerEnd,
            LeaderWaves = leaderEnd - leaderStart,
            Bytes = bytes.Skip(countdown).Take(bytes.Count - countdown - 1).ToArray(),
            BadBytes = lost,
            Checksum = checksum,
            ChecksumBad = bad2,
            ChecksumRead = checksumRead,
            CountdownWhole = wholeCountdown,
            EndMarker = ranToEnd,
            RanToEnd = ranToEnd || noMarkers,
            Faults = faults,
            FaultWaves = faultWaves,
            Means = [.. Enumerable.Range(0, 3).Select(t => counts[t] > 0 ? sums[t] / counts[t] : 0.0)],
            Losses = [.. kept],
            ReadAs = marks.Slice(leaderStart, trailerEnd),
            Joined = dataJoined,
        };
        return block;
    }
}
