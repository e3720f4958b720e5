/*
 * Finds Turbo Tape blocks in a list of pulse lengths. Find slides along the pulses and asks
 * LeadInAt whether a run of thirty-two pilot bytes begins just before each position. On a hit,
 * Read walks the leader back and forward, checks the sync byte and the $08..$01 countdown, then
 * reads a header (id 1 or 2) or a data block (id 0). A header's start and end addresses, when read
 * without bad bytes, give Find the length it passes to Read for the next data block, whose last
 * byte is then taken as an XOR checksum. One ReadMarks buffer is shared by both and cleared after
 * every attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MediaAnalyzer.Tapes;

public static class TurboTape
{
    /// <summary>
    /// LeadIn is the pilot byte's value read high bit first, so only its seventh pulse is long.
    /// Sync is the byte that ends the pilot. MinLeadIn is how many pilot bytes LeadInAt demands,
    /// and also the pulse span of IntronAt's four bytes.
    /// </summary>
    const int LeadIn = 2, Sync = 9, MinLeadIn = 32;
    /// <summary>
    /// A header that reaches HeaderMost bytes without a gap is read as addresses then program. A
    /// shorter header must reach HeaderRead bytes, or it is padded with bad zeros.
    /// </summary>
    public const int HeaderMost = 192, HeaderRead = 21;

    /// <summary>Blocks on the pulses. <paramref name="waves"/> holds the pulse lengths in microseconds.</summary>
    public static List<TapeBlock> Find(Waves waves, CancellationToken token = default)
    {
        var found = new List<TapeBlock>();
        var w = waves.Micro;
        int n = w.Length, length = -1;
        // The first six pulses are the window LeadInAt averages over, so no earlier position can
        // match.
        int pos = LeadIn + 4;
        var marks = new ReadMarks(n);
        while (pos + 1 < n)
        {
            // Checks for cancellation once every 65536 positions.
            if ((pos & 0xffff) == 0) token.ThrowIfCancellationRequested();
            var block = LeadInAt(w,pos) is var lead && lead.HasValue
                ? Read(waves, lead.Value.sync, lead.Value.shortMicro, lead.Value.longMicro, length, marks)
                : null;
            // Read marks pulses even when it returns null, so the marks are cleared after every
            // attempt.
            marks.Clear();
            if (block == null) { pos++; continue; }
            found.Add(block);
            // Only a clean short header hands on a length: end address minus start address. For
            // example, $0801 and $0A00 give 511, so Read expects 512 bytes including the checksum.
            // Any other block resets the length to -1.
            length = block.Id is 1 or 2
                     && !block.AddressesThenProgram && block.Bytes.Length >= 4
                     && !Enumerable.Range(0, 4).Any(block.BadBytes.Contains)
                ? (block.Bytes[2] | block.Bytes[3] << 8) - (block.Bytes[0] | block.Bytes[1] << 8)
                : -1;
            // Jumps past the block and its trailer, but always moves at least one pulse.
            pos = Math.Max(pos + 1, block.TrailerEnd);
        }
        return found;
    }

    /// <summary>Six pulses of even length before <paramref name="k"/>, a longer one at it and a short one after it,
    /// then thirty-two bytes from the first of the six whose seventh pulse alone is long.</summary>
    static (int sync, double shortMicro, double longMicro)? LeadInAt(double[] w, int k)
    {
        // p starts the six-pulse window before k, and the 256 pulses of thirty-two pilot bytes
        // must fit from there.
        int p = k - LeadIn - 4;
        if (p < 0 || p + 8 * MinLeadIn > w.Length) return null;
        double average = 0;
        for (int j = p; j < k; j++) average += w[j];
        average /= LeadIn + 4;
        for (int j = p; j < k; j++)
            if (Math.Abs(w[j] - average) > average * 0.15) return null;
        // For an average of 180 µs, the pulse at k must lie between 225 and 396 µs, and the pulse
        // after it between 153 and 207 µs.
        if (w[k] < average * 1.25 || w[k] > average * 2.2 || Math.Abs(w[k + 1] - average) > average * 0.15)
            return null;
        double cut = (average + w[k]) / 2, shortMicro = 0, longMicro = 0;
        for (int byt = 0; byt < MinLeadIn; byt++)
            for (int bit = 0; bit < 8; bit++)
            {
                double micro = w[p + byt * 8 + bit];
                bool big = bit == 6;
                if (big != micro >= cut) return null;
                if (big) longMicro += micro; else shortMicro += micro;
            }
        // The divisors are the 224 short and 32 long pulses. p, where the pilot run begins,
        // becomes Read's byteStart.
        return (p, shortMicro / 224, longMicro / 32);
    }

    public static readonly TapeLoader Loader = new("Turbo Tape", "C64");

    /// <summary>The block whose leader starts at <paramref name="byteStart"/>, on pulses whose lengths may drift down the tape.</summary>
    static TapeBlock? Read(Waves waves, int byteStart, double shortMicro, double longMicro, int length, ReadMarks marks)
    {
        var w = waves.Micro;
        int n = w.Length;
        // s, l and cut are shared with the local functions below and move as SevenAt learns, so
        // the cut follows drifting pulses.
        double s = shortMicro, l = longMicro;
        double cut = (s + l) / 2;
        var bytes = new List<byte>();
        var bad = new HashSet<int>();
        var faults = new List<string>();
        var faultWaves = new List<int>();
        var sums = new double[2];
        var counts = new int[2];

        int leader = byteStart;
        // Earlier pilot bytes only extend the leader and are marked; the lengths are not learned
        // from them.
        while (leader >= 8 && ValueAt(leader - 8) == 2)
        {
            leader -= 8;
            SyncAt(leader);
        }
        int start = byteStart;
        for (; start + 8 <= n && ValueAt(start) == LeadIn; start += 8) SevenAt(start, true);
        // The sync byte must follow the pilot, with room for ten bytes: sync, eight countdown
        // bytes and the id.
        if (start + 10 * 8 > n || ValueAt(start) != Sync) return null;
        int sync = start;
        SyncAt(sync);
        start += 8;
        bool countown = true;
        for (int k = 8; k >= 1; k--)
        {
            if (SevenAt(start, true).ones != k) countown = false;
            start += 8;
        }
        if (!countown) faults.Add("The countdown after the sync byte is not $08 down to $01");
        int id = SevenAt(start, true).ones;
        // Ids 0, 1 and 2 are read; any other byte value drops the candidate.
        if (id > 2) return null;
        start += 8;

        bool ran, readChecksum = false, addresses = false;
        byte stored = 0;
        if (id is 1 or 2)
        {
            while (bytes.Count < HeaderMost && !SilenceAt(start)
                && !IntronAt(start)) { ByteAt(start); start += 8; }
            if (bytes.Count == HeaderMost && !SilenceAt(start) && !IntronAt(start))
            {
                // more is the four address bytes plus end minus start. If the addresses are bad it
                // is -1, and any value not above 192 rejects the block.
                int more = bad.Overlaps([0, 1, 2, 3])
                    ? -1 : 4 + (bytes[2] | bytes[3] << 8) - (bytes[0] | bytes[1] << 8);
                if (more <= HeaderMost) return null;
                while (bytes.Count < more && !SilenceAt(start)) { ByteAt(start); start += 8; }
                // Kept only if the countdown is whole, exactly more bytes were read, and a gap, a
                // pilot run or the end of the pulses follows.
                if (!countown || bytes.Count != more || !SilenceAt(start) && !IntronAt(start) && start + 8 <= n) return null;
                addresses = ran = true;
            }
            else ran = bytes.Count >= HeaderRead;
            if (!ran)
            {
                faults.Add($"The header ends after {bytes.Count} bytes; the loader reads {HeaderRead}");
                while (bytes.Count < HeaderRead) { bad.Add(bytes.Count); bytes.Add(0); }
            }
        }
        else if (length >= 0)
        {
            // Reads the data plus one trailing checksum byte.
            while (bytes.Count < length + 1 && !SilenceAt(start)) { ByteAt(start); start += 8; }
            ran = bytes.Count == length + 1;
            if (ran)
            {
                // The stored checksum is taken off the data, and its index off the bad set, so
                // BadBytes names only data bytes.
                byte last = bytes[^1];
                readChecksum = !bad.Contains(bytes.Count - 1);
                bytes.RemoveAt(bytes.Count - 1);
                bad.Remove(bytes.Count);
                stored = last;
            }
            else faults.Add("The block breaks off");
        }
        else
        {
            while (!SilenceAt(start) && !IntronAt(start)) { ByteAt(start); start += 8; }
            ran = false;
            faults.Add("No header before it: where the data ends, and so its checksum, cannot be told");
        }
        int end = Math.Min(start,n), trailerEnd = end;
        if (id == 0)
            while (trailerEnd < n && w[trailerEnd] < cut && w[trailerEnd] >= s * 0.5) marks.Mark(trailerEnd++, 1);

        // XOR of the data, for example 0x12 and 0x34 give 0x26. It is judged only for data blocks.
        byte checksum = bytes.Aggregate((byte)0, (a, b) => (byte)(a ^ b));
        bool bad1 = id == 0 && (!readChecksum || checksum != stored);
        return new TapeBlock
        {
            Loader = Loader, Copy = 0, Id = id, LeaderWave = leader, DataWave = sync,
            EndWave = end, TrailerEnd = trailerEnd, LeaderWaves = sync - leader,
            Bytes = bytes.ToArray(), BadBytes = bad, Checksum = stored,
            ChecksumBad = bad1, ChecksumRead = readChecksum, CountdownWhole=countown, EndMarker=false, RanToEnd = ran, Faults = faults, FaultWaves = faultWaves,
            Means = [counts[0] > 0 ? sums[0] / counts[0] : 0, 0, counts[1] > 0 ? sums[1] / counts[1] : 0],
            Losses = Array.Empty<ByteLoss>(),
            AddressesThenProgram = addresses, ReadAs = marks.Slice(leader, trailerEnd),
        };

        /// <summary>The byte the eight pulses at <paramref name="k"/> read, a long pulse being a one.</summary>
        int ValueAt(int k)
        {
            int value = 0;
            // Reads high bit first, so 00000010 is 2, the pilot byte.
            for (int j = 0; j < 8; j++) value = value << 1 | (w[k + j] < cut ? 0 : 1);
            return value;
        }
        void SyncAt(int k)
        {
            // Marks 1 for short and 3 for long without learning the lengths.
            for (int j = 0; j < 8; j++) marks.Mark(k + j, w[k + j] < cut ? (byte)1 : (byte)3);
        }
        /// <summary>The eight pulses at this byte, with the first pulse that fits neither length; with
        /// <paramref name="learn"/> the lengths follow the pulses that fit.</summary>
        (int ones, int stop) SevenAt(int k, bool learn)
        {
            int ones = 0;
            int stop = -1;
            for (int j = 0; j < 8; j++)
            {
                double d = w[k + j];
                int bit = d < cut ? 0 : 1;
                ones = ones << 1 | bit;
                marks.Mark(k + j, bit == 0 ? (byte)1 : (byte)3);
                // A pulse fits if it is within 25% of either length; with s = 180 that is 135 to
                // 225 µs.
                if (Math.Abs(d - s) > s * 0.25 && Math.Abs(d - l) > l * 0.25)
                {
                    if (stop < 0) stop = k + j;
                }
                else if (learn)
                {
                    // Each fitting pulse moves its length 2% of the way toward it; s = 180 and d =
                    // 190 give 180.2.
                    if (bit == 0) s += (d - s) * 0.02; else l += (d - l) * 0.02;
                    cut = (s + l) / 2;
                    sums[bit] += d;
                    counts[bit]++;
                }
            }
            return (ones, stop);
        }
        // A gap is any pulse of at least 6720 µs, or fewer than eight pulses left.
        bool SilenceAt(int k) => k + 8 > n || Enumerable.Range(k, 8).Any(j => w[j] >= 6720);
        /// <summary>Four pilot bytes in a row.</summary>
        bool IntronAt(int k) => k + MinLeadIn <= n && Enumerable.Range(0, 4).All(b => ValueAt(k + b * 8) == 2);
        void ByteAt(int k)
        {
            var read = SevenAt(k, true);
            if (read.stop >= 0)
            {
                // The byte is still kept as read; only its index is flagged bad.
                faults.Add($"Byte {bytes.Count}: {LevelAt(read.stop)} is no bit");
                faultWaves.Add(read.stop);
                bad.Add(bytes.Count);
            }
            bytes.Add((byte)read.ones);
        }
        string LevelAt(int k) => $"a wave of {w[k]:F0} µs at pulse {waves.Pulse[k]:N0}";
    }
}
