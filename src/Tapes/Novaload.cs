using System.Linq;
using System.Threading;

namespace MediaAnalyzer.Tapes;

/// <summary>
/// Novaload, a turbo loader for the Commodore 64.  A block opens with a pilot of even waves, a sync wave well over
/// their length and a flag byte of 170; each byte is eight waves, short for a 0 and long for a 1, lowest bit first.
/// </summary>
/// <remarks>
/// A first byte of 85 opens a block of pages, each a page number, 256 bytes and a checksum of them, up to a page
/// number of 0.  Any other first byte is the length of a name: the name and six header bytes follow, the last two
/// of which, less 256, give the length of the data, and the data then comes in runs of up to 256 bytes with a
/// running checksum before each run and after the last.
/// </remarks>
public static class Novaload
{
    public static readonly TapeLoader Loader = new("Novaload", "C64");

    private const int Flag = 0b10101010;
    private const int Special = 0b1010101;
    private const int MinPilot = 256;
    private const int WholePilot = 256 * 7;
    private const int Leftover = 64;
    private const double ToneWave = 6720;
    private const byte ShortMark = 1;
    private const byte LongMark = 3;

    /// <summary>
    /// Finds every Novaload's sync and reads it for as far as it is heard.
    /// </summary>
    public static List<TapeBlock> Find(Waves waves, CancellationToken token = default)
    {
        var found = new List<TapeBlock>();
        var samples = waves.Micro;
        var count = samples.Length;
        var from = MinPilot;
        var marks = new ReadMarks(count);
        while (from + 16 < count)
        {
            if ((from & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            if (PilotEndsAt(samples, from) is not var (leader, shortMicro)) { from++; continue; }

            var parts = Read(waves, leader, from, shortMicro, marks);
            marks.Clear();
            if (parts.Count == 0) { from++; continue; }

            found.AddRange(parts);
            from = Math.Max(from + 1, parts[^1].TrailerEnd);
        }
        return found;
    }

    /// <summary>Where a Novaload pilot ending at this sync began, and its mean wave, or <c>null</c> if it cannot be one.</summary>
    private static (int Leader, double ShortMicro)? PilotEndsAt(double[] w, int k)
    {
        var mean = 0.0;
        for (var j = k - Leftover; j < k; j++) mean += w[j];
        mean /= Leftover;

        // The sync is well over the pilot's length, and the pilot before it is even.
        if (w[k] < mean * 1.6 || w[k] > mean * 3.5) return null;
        for (var j = k - Leftover; j < k; j++) if (Math.Abs(w[j] - mean) > mean * 0.20) return null;

        var cut = (mean + w[k]) / 2;
        var first = 0;
        for (var j = 0; j < 8; j++) if (w[k + 1 + j] >= cut) first |= 1 << j;
        if (first != Flag) return null;

        // How far before the sync the pilot reaches.
        var leader = k - Leftover;
        while (leader > 0 && Math.Abs(w[leader - 1] - mean) <= mean * 0.25) leader--;
        if (k - leader < MinPilot) return null;
        return (leader, mean);
    }

    private static List<TapeBlock> Read(Waves waves, int leader, int end,
        double shortMicro, ReadMarks marks)
    {
        var w = waves.Micro;
        var n = w.Length;
        var s = shortMicro;                          // the pilot's wavelength, and the byte's short half
        var l = w[end];                              // the sync's long wavelength, and the byte's long half
        for (var k = leader; k < end; k++) marks.Mark(k, ShortMark);
        marks.Mark(end, LongMark);

        var sums = new double[2];
        var counts = new int[2];
        var at = end + 1;

        double[] Means() => [counts[0] > 0 ? sums[0] / counts[0] : s, 0, counts[1] > 0 ? sums[1] / counts[1] : l];

        var next = at;
        (int Byte, int Fault) Octet()
        {
            if (at + 8 > n || Enumerable.Range(at, 8).Any(j => w[j] >= ToneWave)) return (-1, -1);
            var b = 0;
            var fault = -1;
            for (var j = 0; j < 8; j++)
            {
                var t = w[at + j];
                var bit = t >= (s + l) / 2 ? 1 : 0;
                b |= bit << j;
                marks.Mark(at + j, bit == 0 ? ShortMark : LongMark);
                if (Math.Abs(t - s) <= s * .25 || Math.Abs(t - l) <= l * .25)
                {
                    // Each half's reference follows the waves read as it.
                    if (bit == 0) s += (t - s) * .02; else l += (t - l) * .02;
                    sums[bit] += t;
                    counts[bit]++;
                }
                else if (fault < 0) fault = at + j;
            }
            at += 8;
            return (b, fault);
        }

        // The flag byte that PilotEndsAt read is passed over; the byte after it is 85 for a block of pages, or
        // else the length of a name.
        Octet();
        var first = Octet();
        if (first.Byte < 0) return [];
        if (first.Byte == Special) return ReadSpecial(waves, leader, next, Octet, () => at, Means, PilotEndsHere, Wave, marks);

        long sum = first.Byte;
        var bytes = new List<byte> { (byte)first.Byte };

        var badBytes = new HashSet<int>();
        var faults = new List<string>();
        var faultWaves = new List<int>();
        if (first.Fault >= 0) { faults.Add($"The name's length: {Wave(first.Fault)}"); faultWaves.Add(first.Fault); }

        bool Next()
        {
            var (t, fault) = Octet();
            if (t < 0) return false;
            if (fault >= 0) { faults.Add($"Byte {bytes.Count}: {Wave(fault)}"); faultWaves.Add(fault); }
            bytes.Add((byte)t);
            sum += t;
            return true;
        }

        // The name and six header bytes after it.
        for (var j = 0; j < first.Byte + 6; j++)
        {
            if (!Next()) return [];
        }

        var page = 1 + first.Byte;
        var start = bytes[page + 4] | bytes[page + 5] << 8;
        if (start < 256) return [];
        var length = start - 256;
        var remaining = length;
        var checksum = 0;
        var ok = true;
        var parity = (remaining + 255) / 256 + 1;
        var ended = false;
        byte last = 0;
        while (true)
        {
            var (k, fault) = Octet();
            if (k < 0) break;
            var check = k == (sum & 0xFF);
            // A first checksum that does not match rejects the block, unless a fault explains it on a long pilot.
            if (checksum == 0 && !check && (fault < 0 && faultWaves.Count == 0 || end - leader < WholePilot)) return [];
            if (fault >= 0) { faults.Add($"Checksum {checksum + 1} of {parity}: {Wave(fault)}"); faultWaves.Add(fault); }
            if (!check) faults.Add($"Checksum {checksum + 1} of {parity} does not match");
            ok &= check;
            sum += k;
            last = (byte)k;
            checksum++;
            if (remaining == 0) { ended = true; break; }
            var to = Math.Min(256, remaining);
            var done = 0;
            while (done < to && Next()) done++;
            remaining -= done;
            if (done < to) break;
        }
        if (checksum == 0 && end - leader < WholePilot) return [];
        if (!ended) faults.Add($"The block breaks off after {length - remaining:N0} of {length:N0} bytes");

        var from = Math.Min(at, n);
        var stop = PilotEndsHere(from);

        return [new()
        {
            Loader = Loader, Copy = 0,
            LeaderWave = leader, DataWave = next, EndWave = from, TrailerEnd = stop,
            LeaderWaves = next - 1 - leader,
            Bytes = [.. bytes], BadBytes = badBytes, Checksum = last,
            ChecksumBad = !ended || !ok,
            ChecksumRead = ended,
            CountdownWhole = true, EndMarker = false, RanToEnd = ended,
            Faults = faults, FaultWaves = faultWaves,
            Means = Means(),
            Losses = [],
            ReadAs = marks.Slice(leader, stop),
        }];

        // Where the trailer after a block ends: a run of short waves, taken from just past the last long wave near
        // the block's end when eight or more short waves follow that, and one long wave more when a tone or the
        // end of the recording comes next.  Its waves are marked short or long.
        int PilotEndsHere(int from)
        {
            var cut = (s + l) / 2;
            bool IsShort(int k) => w[k] < cut && w[k] >= s * .5;
            bool IsEither(int k) => IsShort(k) || w[k] >= cut && w[k] <= l * 1.25;
            bool IsToneOrEnd(int k) => k >= n || w[k] >= ToneWave;
            int ShortRun(int k)
            {
                while (k < n && IsShort(k)) k++;
                return k;
            }

            var lastLong = -1;
            for (var k = from; k < Math.Min(n, from + Leftover) && IsEither(k); k++)
                if (!IsShort(k)) lastLong = k;
            var stop = from;
            if (lastLong >= 0 && ShortRun(lastLong + 1) - (lastLong + 1) >= 8) stop = lastLong + 1;
            stop = ShortRun(stop);
            if (stop < n && stop > from && IsEither(stop) && IsToneOrEnd(stop + 1)) stop++;
            for (var k = from; k < stop; k++) marks.Mark(k, IsShort(k) ? ShortMark : LongMark);
            return stop;
        }

        string Wave(int k) => $"a wave of {w[k]:F0} µs at pulse {waves.Pulse[k]:N0} is far from both lengths";
    }

    /// <summary>
    /// A block of pages, opened by a byte of 85: each page is its number, 256 bytes and a checksum of them all, and
    /// a page number of 0 ends the block.  A page that does not follow the one before starts a new part.
    /// </summary>
    private static List<TapeBlock> ReadSpecial(Waves waves, int leader, int flagAt, Func<(int Byte, int Fault)> readByte,
        Func<int> position, Func<double[]> means, Func<int, int> trailer, Func<int, string> wave, ReadMarks marks)
    {
        var parts = new List<TapeBlock>();
        var bytes = new List<byte>();
        var bad = new HashSet<int>();
        var faults = new List<string>();
        var faultWaves = new List<int>();
        var first = flagAt;
        var page = -1;
        var start = -1;
        var partLeader = leader;
        var checksumsRight = true;
        var ended = false;

        void Part(int end, bool ranToEnd)
        {
            if (start < 0) return;
            var trailerEnd = ranToEnd && ended ? trailer(end) : end;
            parts.Add(new()
            {
                Loader = Loader, Copy = 0,
                LeaderWave = partLeader, DataWave = first, EndWave = end, TrailerEnd = trailerEnd,
                ReadAs = marks.Slice(partLeader, trailerEnd),
                LeaderWaves = partLeader == leader ? flagAt - 1 - leader : 0,
                Bytes = [.. bytes], BadBytes = new(bad), Checksum = 0,
                ChecksumBad = !checksumsRight || !ranToEnd, ChecksumRead = ranToEnd,
                CountdownWhole = true, EndMarker = false, RanToEnd = ranToEnd,
                Faults = [.. faults], FaultWaves = [.. faultWaves],
                Means = means(),
                Losses = [],
                Start = start,
            });
            bytes.Clear();
            bad.Clear();
            faults.Clear();
            faultWaves.Clear();
            checksumsRight = true;
            start = -1;
        }

        while (true)
        {
            var pageAt = position();
            var (number, fault) = readByte();
            if (number < 0) { if (start >= 0) faults.Add("The block breaks off before its end, a page address of $00"); Part(pageAt, false); break; }
            if (number == 0 && fault < 0) { ended = true; Part(pageAt, true); break; }
            if (start >= 0 && number != page + 1) Part(pageAt, true);
            if (start < 0)
            {
                start = number << 8;
                if (parts.Count > 0) partLeader = first = pageAt;
            }
            page = number;

            long sum = number;
            var blockFault = fault;
            var readable = true;
            for (var j = 0; j < 0x100; j++)
            {
                var (t, f) = readByte();
                if (t < 0) { readable = false; break; }
                if (f >= 0 && blockFault < 0) blockFault = f;
                bytes.Add((byte)t);
                sum += t;
            }
            var (received, sumFault) = readable ? readByte() : (-1, -1);
            if (received < 0)
            {
                faults.Add($"Page ${number << 8:X4} breaks off");
                Part(position(), false);
                break;
            }
            if (blockFault >= 0 || sumFault >= 0)
            {
                var faultAt = blockFault >= 0 ? blockFault : sumFault;
                faults.Add($"Page ${number << 8:X4}: {wave(faultAt)}");
                faultWaves.Add(faultAt);
            }

            // A first page whose checksum fails rejects the block, unless a fault explains it on a long pilot.
            var sumBad = (sum & 0xFF) != received;
            if (sumBad && parts.Count == 0 && bytes.Count == 0x100
                && (blockFault < 0 && sumFault < 0 && faultWaves.Count == 0 || flagAt - 1 - leader < WholePilot))
                return [];
            if (sumBad)
            {
                faults.Add($"Page ${number << 8:X4}'s checksum does not match; the block is read no further");
                checksumsRight = false;
                Part(position(), false);
                break;
            }
        }
        return parts;
    }
}
