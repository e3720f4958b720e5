/*
 * Finds BASICODE blocks among a tape's wave lengths and turns their bytes into text. Find scans
 * the waves between blocks already found, and LeadInAt locates a long 2400 Hz leader and measures
 * its mean wave. A Reader built on that unit then decodes the bytes that follow into a TapeBlock.
 * Each byte is framed as a zero start bit, eight data bits low first and two one stop bits. Bit
 * cells are judged either by counting cycles or by the share of long waves, and a block is read
 * again by the other measure when its checksum fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace MediaAnalyzer.Tapes;

public static class Basicode
{
    /// <summary>
    /// These are ASCII codes 1 to 4 with the top bit set; an STH block holds BlockSize data bytes,
    /// while an STX block ends at its first ETX.
    /// </summary>
    public const byte Sth = 0x81, Stx = 0x82, Etx = 0x83, Eth = 0x84;
    public const int BlockSize = 1024;

    // wave lengths in microseconds
    const int LeadIn = 500, LeadInTaken = 2400;
    /// <summary>
    /// The period of a 2400 Hz wave, about 416.7 µs.
    /// </summary>
    const double Wave2400 = 1_000_000.0 / 2400;
    /// <summary>
    /// GiveUp ends a reading after this many bad bytes in a row; Sure sets the start-bit search
    /// from 4 sixteenths of a cell before to 8 after.
    /// </summary>
    const int GiveUp = 8, Sure = 4;
    /// <summary>
    /// A reading with bad early bytes still counts as a block only if it has at least this many
    /// bytes.
    /// </summary>
    const int Long = 256;

    /// <summary>
    /// Start-bit offsets in sixteenths of a bit cell, nearest first, so the least shifted framing
    /// that fits wins.
    /// </summary>
    static readonly int[] Shifts = [0, 1, -1, 2, -2, 3, -3, 4, -4, 5, -5, 6, -6, 7, -7, 8];

    /// <summary>
    /// Returns the new blocks found outside the spans of the taken ones, in tape order.
    /// </summary>
    public static List<TapeBlock> Find(Waves waves, IReadOnlyList<TapeBlock> taken,
        CancellationToken token = default)
    {
        double[] w = waves.Micro;
        int n = w.Length;

        // prefix sums of the micro-waves, so any stretch can be measured fast
        double[] end = new double[n + 1];
        // end[i] is the time at which wave i starts and end[n] the length of the whole tape; waves
        // of 400 and 800 µs give 0, 400, 1200.
        for (int i = 0; i < n; i++)
            end[i + 1] = end[i] + w[i];

        // what's already found, from its leader to its end or trailer
        List<(int Start, int End)> spans = [.. taken
            .Select(b => (b.LeaderWave, Math.Max(b.TrailerEnd, b.EndWave)))
            .OrderBy(s => s.Item1)];
        List<TapeBlock> blocks = [];
        // next only moves forward, past spans that end at or before k.
        int next = 0, k = 0;

        while (k < n)
        {
            token.ThrowIfCancellationRequested();
            while (next < spans.Count && spans[next].End <= k) next++;
            // Inside a taken span the scan jumps to its end.
            if (next < spans.Count && spans[next].Start <= k) { k = spans[next].End; continue; }

            // A leader and its data must lie before the next taken span, so the search stops
            // there.
            int limit = next < spans.Count ? spans[next].Start : n;
            // With no leader before the limit, the whole gap is skipped.
            if (LeadInAt(w, k, limit) is not (var lead, var dataStart, var unit))
            { k = limit; continue; }

            Reader reader = new(w, end, unit);
            TapeBlock? block = reader.Read(lead, dataStart, limit, token);
            // A failed read resumes one wave past where the data seemed to start, so the same
            // leader is not tried again.
            if (block is null) { k = dataStart + 1; continue; }
            blocks.Add(block);
            // Scanning resumes at the trailer's end, but at least one wave past the data start so
            // the loop always moves on.
            k = Math.Max(dataStart + 1, block.TrailerEnd);
        }
        return blocks;
    }

    // a 2400 Hz leader, up to its first long wave; gives where it starts,
    // where it ends and its mean wave length
    private static (int Lead, int DataStart, double Unit)? LeadInAt(
        double[] w, int k, int limit)
    {
        // LeadIn serves twice: a leader wave must be shorter than 500 µs, and 500 such waves in a
        // row open a leader. Each must also be longer than 0.8 of a 2400 Hz period, about 333 µs,
        // and within 20% of the stretch's running mean; any other wave empties the stretch.
        while (k < limit)
        {
            // a stretch of even waves near 2400 Hz
            int n = 0, m = k;
            double sum = 0;
            while (k < limit)
            {
                double mean = n > 0 ? sum / n : w[k];
                if (w[k] > Wave2400 * 0.8 && w[k] < LeadIn &&
                    Math.Abs(w[k] - mean) < mean * 0.2)
                {
                    // m remembers where the current stretch began.
                    if (n == 0) m = k;
                    n++;
                    sum += w[k];
                    if (n == LeadIn) break;
                    k++;
                }
                else
                {
                    n = 0;
                    sum = 0;
                    k++;
                }
            }
            // Reaching the limit before 500 even waves means no leader here.
            if (n < LeadIn) return null;

            // the unit is the leader's mean, followed up to the first long wave
            double unit = sum / n;
            // The unit follows drift, 0.99 old plus 0.01 new, while waves stay below 1.25 units;
            // with unit 417 µs the leader ends at the first wave of 521 µs or more, such as an 833
            // µs 1200 Hz wave.
            k++;
            while (k < limit && w[k] < unit * 1.25)
            {
                unit = unit * 0.99 + w[k] * 0.01;
                k++;
            }
            // A leader running into the limit has no data after it.
            if (k >= limit) return null;
            // A leader under 2400 waves long is dropped, and the search goes on from its first
            // long wave.
            if (k - m >= LeadInTaken) return (m, k, unit);
        }
        return null;
    }

    /// <summary>
    /// Each byte's top bit is flipped, so a byte stored with it set gives ASCII, and a return (13)
    /// becomes a newline. With data true the text ends at the first ETH. With screen true, other
    /// control codes show as Unicode control pictures at U+2400 plus the code, and 127 as the
    /// delete symbol.
    /// </summary>
    public static string Text(byte[] content, bool data, bool screen)
    {
        StringBuilder sb = new(content.Length);
        foreach (byte o in content)
        {
            int b = o ^ 0x80;                        // the parity turned off
            if (data && b == (Eth ^ 0x80)) break;    // end of the data
            if (b == 13) sb.Append('\n');
            else if (screen && b < 32) sb.Append((char)(0x2400 + b));
            else if (screen && b == 127) sb.Append('␡');
            else sb.Append((char)b);
        }
        return sb.ToString();
    }

    // decoding a text block into text, and the text into bytes
    public static byte[] TextFile(TapeFile f) =>
        Encoding.Latin1.GetBytes(Text(f.Content ?? [], f.Type == TapeFileType.BasicodeData, false)
            .Replace("\n", "\r\n"));

    /// <summary>
    /// The measures in the order they are tried for the first byte.
    /// </summary>
    static readonly Measure[] Both = [Measure.Cycles, Measure.LongShare];

    /// <summary>
    /// Cycles judges a bit by how many wave cycles fill it, LongShare by how much of it long waves
    /// take.
    /// </summary>
    enum Measure { Cycles, LongShare }

    public static readonly TapeLoader Loader = new("BASICODE", "every machine");

    /// <summary>
    /// Starts holds each byte's start-bit time and Bad the indexes of bytes that failed framing or
    /// their value test. ChecksumAt is the index of the byte after ETX or -1, and EndTime is the
    /// end of the last byte's eleven cells.
    /// </summary>
    sealed record Reading(List<byte> Bytes, List<double> Starts, SortedSet<int> Bad,
        bool EtxRead, int ChecksumAt, double EndTime)
    {
        /// <summary>
        /// The checksum counts as read only when it exists and its own framing held.
        /// </summary>
        public bool ChecksumRead => ChecksumAt >= 0 && !Bad.Contains(ChecksumAt);

        // the XOR of all bytes before the checksum
        public byte Sum()
        {
            byte sum = 0;
            // Without a checksum, all bytes are summed.
            for (int i = 0; i < (ChecksumAt >= 0 ? ChecksumAt : Bytes.Count); i++)
                sum ^= Bytes[i];
            return sum;
        }
    }

    sealed class Reader(double[] w, double[] end, double unit)
    {
        double[] w = w, end = end;
        double unit = unit;
        readonly int n = w.Length;
        /// <summary>
        /// One bit cell spans two leader waves: a one holds two 2400 Hz cycles, a zero one 1200 Hz
        /// cycle; with unit 417 µs a cell is 833 µs.
        /// </summary>
        readonly double cell = 2 * unit;

        int First(double time)
        {
            // end ascends, so a miss gives the first wave starting after time, and an exact hit a
            // wave starting at it.
            int i = Array.BinarySearch(end, time);
            return i >= 0 ? i : ~i;
        }

        double Cycles(double a, double b)
        {
            double cycles = 0;
            // Starting one wave early also counts the wave that a falls inside; each wave adds the
            // fraction of its length that overlaps a to b.
            for (int i = Math.Clamp(First(a) - 1, 0, n - 1); i < n && end[i] < b; i++)
            {
                double s = Math.Max(a, end[i]), e = Math.Min(b, end[i + 1]);
                if (e > s) cycles += (e - s) / w[i];
            }
            return cycles;
        }

        // the share of time taken by waves at least 0.6 of a bit long
        double LongShare(double a, double b)
        {
            double duration = 0;
            for (int i = Math.Clamp(First(a) - 1, 0, n - 1); i < n && end[i] < b; i++)
            {
                // With unit 417 µs, 0.6 of a cell is about 500 µs, which separates 1200 Hz waves
                // from 2400 Hz ones.
                if (w[i] < cell * 0.6) continue;
                double s = Math.Max(a, end[i]), e = Math.Min(b, end[i + 1]);
                if (e > s) duration += e - s;
            }
            return duration / (b - a);
        }

        /// <summary>
        /// Only the middle 80% of a cell is measured. With an 833 µs cell the window is 667 µs: two
        /// 417 µs waves give 1.6 cycles, scaled to 2.0, a one; one 833 µs wave gives 0.8, scaled to
        /// 1.0, a zero.
        /// </summary>
        bool One(double start, Measure m) =>
            m == Measure.Cycles ? Cycles(start + cell * 0.1, start + cell * 0.9) / 0.8 > 1.5
                                : LongShare(start + cell * 0.1, start + cell * 0.9) < 0.35;

        // the byte, its eight bits and two stop bits, tried at several shifts
        // of the start bit until one fits
        (int Value, double BitAt, bool Fits) Byte(double s, Measure m, Func<int, bool> fits)
        {
            int best = -1;
            foreach (int shift in Shifts)
            {
                double s2 = s + shift * cell / 16;
                int value = 0;
                // The start bit must read zero, and the ninth and tenth bits after it, the stop
                // bits, must read one.
                bool sums = !One(s2, m);
                for (int i = 0; i < 10; i++)
                {
                    bool one = One(s2 + (i + 1) * cell, m);
                    if (i < 8) value |= (one ? 1 : 0) << i;
                    else if (!one) sums = false;
                }
                // best keeps the value at the unshifted start; it is returned with Fits false when
                // no shift frames a byte that passes fits.
                if (best < 0) best = value;
                if (sums && fits(value)) return (value, s2, true);
            }
            return (best, s, false);
        }

        // the start bit: past the ones, then the best placed zero
        double? StartBit(double t, Measure m)
        {
            double s = t;
            // Steps forward by sixteenths while the cell reads as a one, giving up after 480 steps
            // (30 cells) or past the tape's end.
            for (int marks = 0; One(s, m);)
            {
                if (marks >= 480 || s > end[n]) return null;
                marks++;
                s += cell / 16;
            }

            double best = double.MaxValue, bestAt = s;
            // The zero is then placed where one cell holds the fewest cycles or the largest
            // long-wave share; the strict comparison keeps the earliest of equal scores.
            for (int d = -Sure; d <= 2 * Sure; d++)
            {
                double at = s + d * cell / 16;
                double err = m == Measure.Cycles
                    ? Cycles(at, at + cell) : -LongShare(at, at + cell);
                if (err < best - 1e-9) { best = err; bestAt = at; }
            }
            return bestAt;
        }

        // the first byte, an STH or STX, within the first 40 bits, by either measure
        (double BitAt, Measure Measure)? FirstByte(double t)
        {
            // Start points a cell apart are tried over 40 cells, by both measures in order.
            for (int bit = 0; bit < 40; bit++)
            {
                foreach (Measure m in Both)
                {
                    if (StartBit(t, m) is not double s) continue;
                    var (_, bitAt, fits) = Byte(s, m, v => v is Sth or Stx);
                    if (fits) return (bitAt, m);
                }
                t += cell;
            }
            return null;
        }

        // the bytes after the first start bit, up to the checksum after ETX
        Reading ReadBy(double s0, Measure m, CancellationToken token)
        {
            var bytes = new List<byte>();
            var starts = new List<double>();
            var bad = new SortedSet<int>();
            bool etx = false;
            int checksum = -1, badRun = 0;

            // where the next start bit is looked for, and where the last byte reached
            double at = s0, reached = s0;
            bool isSth = false;
            // A reading stops at 70,000 bytes at most.
            while (bytes.Count < 70_000)
            {
                if ((bytes.Count & 1023) == 0) token.ThrowIfCancellationRequested();

                int i = bytes.Count;
                // The first byte's start bit was already placed by FirstByte.
                double? s = i == 0 ? s0 : StartBit(at, m);
                if (s is null) break;

                // after ETX, and the byte after STH, any value will do
                bool any = etx || (isSth && i == 1);
                // The first byte must be STH or STX; other bytes need the top bit set, except the
                // checksum and the byte after STH, which may be anything.
                var (v, bitAt, fits) = Byte(s.Value, m, v =>
                    i == 0 ? v is Sth or Stx : any || (v & 0x80) != 0);
                bytes.Add((byte)v);
                starts.Add(bitAt);
                // A byte spans eleven cells: the start bit, eight data bits and two stop bits.
                reached = bitAt + 11 * cell;

                if (!fits)
                {
                    bad.Add(i);
                    // Bad bytes stay in Bytes; eight bad in a row end the reading.
                    if (++badRun >= GiveUp) break;
                }
                else badRun = 0;
                if (i == 0) isSth = v == Sth;

                // the checksum follows the ETX, and then the block is done
                if (etx) { checksum = i; break; }
                // In an STH block only index 1026 (STH, one byte, 1024 data bytes) may hold ETX,
                // so data bytes equal to ETX do not end it, and any other value there ends the
                // reading without ETX. In an STX block the first well-framed ETX ends the data.
                if (isSth ? i == 1026 : fits && v == Etx)
                {
                    if (v != Etx) break;
                    etx = true;
                }

                // The next start bit is sought from the middle of the second stop bit.
                at = bitAt + 10.5 * cell;
            }

            return new Reading(bytes, starts, bad, etx, checksum, reached);
        }

        /// <summary>
        /// Good only with a readable checksum, no bad byte anywhere and a matching XOR.
        /// </summary>
        static bool ChecksumGood(Reading r) =>
            r.ChecksumRead && r.Bad.Count == 0 && r.Sum() == r.Bytes[r.ChecksumAt];

        /// <summary>
        /// Returns null when no STH or STX follows the leader, or when the kept reading is not
        /// sound.
        /// </summary>
        public TapeBlock? Read(int leaderWave, int leadEnd, int limit, CancellationToken token)
        {
            // enough plausible bytes to count as a block
            bool Sound(Reading r)
            {
                if (r.Bytes.Count < 4) return false;
                int from = r.Bytes[0] == Sth ? 2 : 1;
                // Passes if the first four bytes framed and the rest of them past STX, or past STH
                // and its next byte, are plausible: printable with the top bit set, ETX, ETH, or
                // 141, a return with the top bit set. Otherwise it needs 256 bytes, 90% of them
                // from that point good and plausible.
                if (!Enumerable.Range(0, 4).Any(r.Bad.Contains) &&
                    Enumerable.Range(from, 4 - from).All(at => Plausible(r.Bytes[at])))
                    return true;
                int good = Enumerable.Range(from, r.Bytes.Count - from)
                    .Count(at => !r.Bad.Contains(at) && Plausible(r.Bytes[at]));
                return r.Bytes.Count >= Long && good >= 0.9 * (r.Bytes.Count - from);
            }

            // The first byte is sought from the start of the first long wave after the leader.
            if (FirstByte(end[leadEnd]) is not { } first) return null;

            // two readings, by cycles and by long waves, and the better of them
            Reading r = ReadBy(first.BitAt, first.Measure, token);
            if (!ChecksumGood(r))
            {
                Measure other = first.Measure == Measure.Cycles ? Measure.LongShare : Measure.Cycles;
                Reading q = ReadBy(first.BitAt, other, token);
                // The other reading replaces the first when it is sound and either has a good
                // checksum, or the first is unsound, or only it reached ETX, or both agree on ETX
                // and it has fewer bad bytes.
                if (Sound(q) && (ChecksumGood(q) || !Sound(r) ||
                    q.EtxRead && !r.EtxRead || q.EtxRead == r.EtxRead && q.Bad.Count < r.Bad.Count))
                    r = q;
            }
            if (!Sound(r)) return null;

            var bytes = r.Bytes;
            var notes = new List<string>();
            var at_ = new List<int>();
            // Each bad byte gives a note and the wave at its start bit.
            foreach (int i in r.Bad) { notes.Add($"Byte {i:N0} did not read: its start bit, top bit or stop bits are wrong"); at_.Add(First(r.Starts[i])); }
            bool sth = bytes[0] == Sth;
            byte sum = r.Sum();
            byte tape = r.ChecksumAt >= 0 ? bytes[r.ChecksumAt] : (byte)0;
            // A missing checksum counts as bad and is reported as 0.
            bool checksumBad = !r.ChecksumRead || sum != tape;
            // At most one of the ETX and checksum notes is added, ETX first.
            if (!r.EtxRead) notes.Add(sth && bytes.Count > BlockSize + 2
                ? $"No ETX after the {BlockSize:N0} bytes" : $"No ETX: the reading stops after {bytes.Count:N0} bytes");
            else if (!r.ChecksumRead) notes.Add("The checksum after ETX did not read");
            else if (sum != tape) notes.Add($"Checksum ${sum:X2}, the tape's ${tape:X2}");

            int dataWave = First(r.Starts[0]);
            // endWave is kept at least one past dataWave and at most n.
            int endWave = Math.Min(Math.Max(dataWave + 1, First(r.EndTime)), n);
            int trailerEnd = endWave;
            // The trailer runs over leader-length waves after the data, up to the limit.
            while (trailerEnd < limit && trailerEnd < n && w[trailerEnd] < unit * 1.25)
                trailerEnd++;

            // the mean of the 1200 Hz waves in the data
            List<double> slow = Enumerable.Range(dataWave, endWave - dataWave)
                .Select(j => w[j])
                .Where(x => x > unit * 1.5 && x < unit * 2.6)
                .ToList();

            // Bytes drops the checksum but keeps the opening STH or STX and the ETX; the third
            // mean averages data waves 1.5 to 2.6 units long, near 1200 Hz, or is two units if
            // there are none.
            return new TapeBlock
            {
                Loader = Loader,
                Copy = 0,
                LeaderWave = leaderWave,
                DataWave = dataWave,
                EndWave = endWave,
                TrailerEnd = trailerEnd,
                LeaderWaves = dataWave - leaderWave,
                Bytes = r.ChecksumAt >= 0 ? bytes.Take(r.ChecksumAt).ToArray() : bytes.ToArray(),
                BadBytes = new(r.Bad),
                Checksum = tape,
                ChecksumBad = checksumBad,
                ChecksumRead = r.ChecksumRead,
                CountdownWhole = true,
                EndMarker = r.EtxRead,
                RanToEnd = r.EtxRead,
                Faults = notes,
                FaultWaves = at_,
                Means = [unit, 0, slow.Count > 0 ? slow.Average() : 2 * unit],
                Losses = Array.Empty<ByteLoss>(),
            };
        }

        // a printable character with the parity bit set, ETX, ETH or a return
        internal static bool Plausible(byte b) =>
            (b ^ 0x80) is >= 32 and <= 126 || b is Etx or Eth or 141;
    }
}
