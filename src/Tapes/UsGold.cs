/*
 * Finds blocks written by the US Gold loader among a waveform's pulse widths and decodes each one
 * into a TapeBlock paired with its sixteen-byte name. Find walks the waves and skips spans already
 * claimed by other blocks. At each lead-in that Freeload recognises, Find hands Read a stretch
 * that ends where the next claimed span begins. StartValue takes the loader's timer start value
 * from an earlier file that contains its bit routine, and Read uses that value to count waves the
 * loader's own timer would read the other way.
 */
namespace MediaAnalyzer.Tapes;

/// <summary>
/// The US&nbsp;Gold loader: a lead-in of <see cref="Lead"/> bytes, a <see cref="Sync"/> byte, a sixteen-byte name,
/// the load and end addresses, the data, and an exclusive-OR check byte.
/// </summary>
public static class UsGold
{
    public static readonly TapeLoader Loader = new("US Gold", "C64");

    /// <summary>A decoded block together with the name read from its header.</summary>
    public sealed record Named(TapeBlock Block, byte[] Name);

    private const int Lead = 0x20;

    private const int Sync = 0xFF;

    private const int NameLength = 16;

    private static readonly byte[] BitRoutine = [0xAD, 0x05, 0xDC, 0xA0, 0x19, 0x8C, 0x0E, 0xDC, 0x49, 0x02, 0x4A, 0x4A];

    /// <summary>
    /// The timer's starting value, read from a file that carries the bit routine: the low byte stored into
    /// <c>$DC04</c> and the high byte into <c>$DC05</c>, each behind its <c>LDA #</c>. -1 where there is none.
    /// </summary>
    public static int StartValue(TapeFile f)
    {
        // Only files read by the CBM ROM profile with good content are searched, with the header
        // bytes placed before the content.
        byte[]? c = f.Loader == RomProfile.Cbm ? f.Content : null;
        if (c is null || !f.ContentGood) return -1;
        ReadOnlySpan<byte> all = [.. (f.HeaderBytes ?? []), .. c];
        if (all.IndexOf(BitRoutine) < 0) return -1;
        // Looks for LDA #lo, STA $DC04, LDA #hi, STA $DC05, that is A9 lo 8D 04 DC A9 hi 8D 05 DC,
        // and the first match wins. The bound keeps i + 9 inside the span. For example, A9 80 8D
        // 04 DC A9 01 8D 05 DC gives $0180.
        for (int i = 0; i + 10 <= all.Length; i++)
        {
            if (all[i] == 0xA9 && all[i + 2] == 0x8D && all[i + 3] == 0x04 && all[i + 4] == 0xDC &&
                all[i + 5] == 0xA9 && all[i + 7] == 0x8D && all[i + 8] == 0x05 && all[i + 9] == 0xDC) return all[i + 1] | (all[i + 6] << 8);
        }
        return -1;
    }

    /// <summary>
    /// Every US&nbsp;Gold block in the waveform outside the blocks already taken. Nothing is returned unless at
    /// least one block's check byte read and matched.
    /// </summary>
    public static List<Named> Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock, IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var named = new List<Named>();
        double[] w = waves.Micro;
        int count = w.Length;
        // Timer values from earlier files, ordered by where each file ends; files without the
        // routine give -1 and are dropped.
        var timers = files.Select(b => (b.EndWave, StartValue(b))).Where(b => b.Item2 > 0).OrderBy(b => b.EndWave).ToList();
        // Each taken block claims waves from its leader to the later of its trailer end and data
        // end. The spans are sorted by start so the single cursor r can move through them as k
        // grows.
        var reserved = taken.Select(s => (s.LeaderWave, Math.Max(s.TrailerEnd, s.EndWave))).OrderBy(s => s.Item1).ToList();
        // k starts at 2 because Read is handed k - 2 as the leader wave.
        int r = 0, k = 2;
        while (k + 128 < count)
        {
            // Checks for cancellation once every 65,536 waves.
            if ((k & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            while (r < reserved.Count && reserved[r].Item2 <= k) r++;
            // Inside a claimed span, the scan jumps to two waves past its end.
            if (r < reserved.Count && reserved[r].Item1 <= k) { k = reserved[r].Item2 + 2; continue; }
            (double half, double bit)? lead = Freeload.LeadInAt(w, k);
            if (lead is null) { k++; continue; }
            int limit = r < reserved.Count ? reserved[r].Item1 : count;
            // Uses the timer of the last file ending at or before k. With no such file, the
            // default tuple's zero value becomes -1, which turns off Read's timer comparison.
            var timer = timers.LastOrDefault(t => t.EndWave <= k);
            (Named? found, int resumeAt) = Read(waves, k - 2, limit, lead.Value, timer.Item2 > 0 ? timer.Item2 : -1, c64Clock, token);
            if (found is not null) named.Add(found);
            // Always moves on by at least one wave, even when Read reports an earlier resume
            // point.
            k = Math.Max(k + 1, resumeAt);
        }
        // If no block has a check byte that read and matched, the whole result is dropped as a
        // false find.
        return named.Any(b => b.Block.ChecksumRead && !b.Block.ChecksumBad) ? named : [];
    }

    private static (Named? Named, int ResumeAt) Read(Waves wv, int leader, int limit, (double half, double bit) lead, int timerValue, double c64Clock, CancellationToken token)
    {
        // Falls back to WaveBits built from the lead-in's measured widths when Of gives none.
        WaveBits waves = WaveBits.Of(wv, leader, limit, 0) ?? WaveBits.With(wv, leader, limit, 0, lead.half, lead.bit);
        double[] w = wv.Micro;
        int shift = 0, carry;
        // Shifts bits into an eight-bit register until it holds the lead byte $20 and the bit just
        // pushed out was 0, which means the last nine bits were 0 0010 0000. From here on, Byte
        // calls fall on byte boundaries.
        do
        {
            int bit = waves.Bit();
            if (bit < 0) return (null, Math.Max(waves.At, leader + 1));
            carry = shift >> 7;
            shift = ((shift << 1) | bit) & 0xFF;
        } while (carry != 0 || shift != Lead);

        // The byte found by the bit search counts as the first lead byte. At least 16 lead bytes
        // must come before the $FF sync.
        int leadBytes = 1, next;
        while ((next = waves.Byte()) == Lead) leadBytes++;
        if (next != Sync || leadBytes < NameLength) return (null, Math.Max(waves.At, leader + 1));

        int startBit = waves.At;
        // Odd is remembered here so the data loop can notice each change in it.
        int startOdd = waves.Odd;
        var name = new byte[NameLength];
        for (int i = 0; i < NameLength; i++)
        {
            int b = waves.Byte();
            if (b < 0) return (null, Math.Max(waves.At, leader + 1));
            name[i] = (byte)b;
        }
        int destinationLow = waves.Byte();
        int destinationHigh = waves.Byte();
        int endLow = waves.Byte();
        int endHigh = waves.Byte();
        if (endHigh < 0) return (null, Math.Max(waves.At, leader + 1));
        int destination = destinationLow | (destinationHigh << 8), end = endLow | (endHigh << 8);
        // The end address is exclusive, so load $0801 and end $0901 give 256 data bytes. An end at
        // or below the load address rejects the block.
        if (end <= destination) return (null, Math.Max(waves.At, leader + 1));

        int count = end - destination;
        var stored = new List<byte>(count);
        var faults = new List<string>();
        var bads = new List<int>();
        int sum = 0;
        for (int i = 0; i < count; i++)
        {
            if ((i & 0xFF) == 0) token.ThrowIfCancellationRequested();
            int b = waves.Byte();
            if (b < 0) break;
            stored.Add((byte)b);
            sum ^= b;
            // Each change in Odd adds the new value to FaultWaves; only the first twenty changes
            // also get a message.
            if (waves.Odd != startOdd)
            {
                startOdd = waves.Odd;
                bads.Add(waves.Odd);
                if (faults.Count < 20) faults.Add(waves.OddFault(i));
            }
        }
        bool whole = stored.Count == count;
        // The check byte is read only when every data byte arrived.
        int check = whole ? waves.Byte() : -1;
        bool checkRead = check >= 0;
        bool checkOk = checkRead && check == sum;

        int at = waves.At;
        // The trailer is cut two waves before any new lead-in found inside it, matching the k - 2
        // leader that Find gives the next block.
        int trailerEnd = waves.TrailerEnd(at);
        for (int k = at + 1; k < trailerEnd && k + 128 < w.Length; k++)
        {
            if (Freeload.LeadInAt(w, k) is not null)
            {
                trailerEnd = k - 2;
                break;
            }
        }
        byte[] marks = waves.Marks.Slice(leader, trailerEnd);
        int disagree = 0;
        if (timerValue > 0)
        {
            for (int k = 0; k < marks.Length; k++)
            {
                // Only waves marked 1 or 3 are compared, with 3 standing for a 1 bit. Each is
                // checked against what Freeload.LoaderBit makes of its width times c64Clock under
                // the timer value, and each mismatch counts once.
                if (marks[k] is 1 or 3 && Freeload.LoaderBit(w[leader + k] * c64Clock, timerValue) != (marks[k] == 3 ? 1 : 0)) disagree++;
            }
        }
        // Only the first failing stage is reported, since a missing check byte presumes the data
        // was whole and a mismatch presumes the check byte read.
        if (!whole)
            faults.Add($"The data breaks off after {stored.Count:N0} of {count:N0} bytes");
        else if (!checkRead)
            faults.Add("The check byte after the data did not read");
        else if (!checkOk)
            faults.Add($"The check byte is ${check:X2}; the bytes' exclusive or is ${sum:X2}");
        if (disagree > 0)
            faults.Add($"{disagree:N0} wave{(disagree == 1 ? "" : "s")} the loader's own timer, started from ${timerValue:X4}, reads the other way");

        // A check byte that did not read is stored as 0, with ChecksumRead false.
        var block = new TapeBlock
        {
            Loader = Loader,
            Copy = 0,
            LeaderWave = leader,
            DataWave = startBit,
            EndWave = at,
            TrailerEnd = trailerEnd,
            ReadAs = marks,
            LeaderWaves = startBit - leader,
            Bytes = stored.ToArray(),
            BadBytes = [],
            Checksum = (byte)Math.Max(check, 0),
            ChecksumBad = !checkOk,
            ChecksumRead = checkRead,
            CountdownWhole = true,
            EndMarker = false,
            RanToEnd = whole,
            Faults = faults,
            FaultWaves = bads,
            Means = waves.Means(startBit, at),
            Losses = [],
            Start = destination,
            Limit = -1,
        };
        // Resumes after the trailer, or one wave past the leader if the trailer ends before that.
        return (new Named(block, name), Math.Max(trailerEnd, leader + 1));
    }
}
