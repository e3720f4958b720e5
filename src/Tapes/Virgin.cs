/*
 * Finds and decodes blocks written by the Virgin Games loader in a waveform's pulse widths. Find
 * scans the waves outside spans claimed by other blocks and uses LeadInAt to spot a lead-in of
 * alternating long and short waves. It hands each lead-in to Read, with a limit at the next
 * claimed span. TimerValue pulls the loader's timer start value from an earlier file holding its
 * bit routine, and Read uses it to count waves that timer would read the other way. Every block
 * Read returns is kept, because Read itself drops blocks whose check byte did not read.
 */
namespace MediaAnalyzer.Tapes;

/// <summary>
/// The Virgin Games loader: a lead-in of <see cref="Lead"/> bytes, a <see cref="Sync"/> byte, an eight-byte
/// header carrying the load and end addresses, the data, and an exclusive-OR check byte.
/// </summary>
public static class Virgin
{
    public static readonly TapeLoader Loader = new("Virgin", "C64");

    private const int Lead = 0xAA;

    private const int Sync = 0xA0;

    private const int MinLeadIn = 16;

    private const int HeaderLength = 8;

    private static readonly byte[] BitRoutine = [0xAD, 0x0D, 0xDC, 0x8E, 0x0F, 0xDC, 0x4A, 0x4A];

    /// <summary>
    /// The timer's starting value, read from a file that carries the bit routine: the low byte stored into
    /// <c>$DC06</c> by <c>LDA #</c> and the high byte stored into <c>$DC07</c> by <c>LDA #</c>, <c>LDX #</c> or
    /// <c>LDY #</c>. -1 where either is missing.
    /// </summary>
    public static int TimerValue(TapeFile f)
    {
        // Only CBM-profile files with good content are searched, with header bytes placed before
        // content.
        byte[]? c = f.Loader == RomProfile.Cbm ? f.Content : null;
        if (c is null || !f.ContentGood) return -1;
        ReadOnlySpan<byte> all = [.. (f.HeaderBytes ?? []), .. c];
        if (all.IndexOf(BitRoutine) < 0) return -1;
        int lo = -1, hi = -1;
        // Scans for LDA #lo followed by STA $DC06, and for a load of hi into A, X or Y followed by
        // the matching store to $DC07 (A9/8D, A2/8E or A0/8C). Later matches overwrite earlier
        // ones. For example, A9 40 8D 06 DC together with A2 03 8E 07 DC gives $0340.
        for (int i = 0; i + 5 <= all.Length; i++)
        {
            if (all[i] == 0xA9 && all[i + 2] == 0x8D && all[i + 3] == 0x06 && all[i + 4] == 0xDC) lo = all[i + 1];
            if (all[i] is 0xA0 or 0xA2 or 0xA9 && all[i + 2] == (all[i] == 0xA0 ? 0x8C : all[i] == 0xA2 ? 0x8E : 0x8D)
                                               && all[i + 3] == 0x07 && all[i + 4] == 0xDC) hi = all[i + 1];
        }
        return lo >= 0 && hi >= 0 ? lo | (hi << 8) : -1;
    }

    public static List<TapeBlock> Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock, IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var found = new List<TapeBlock>();
        double[] w = waves.Micro;
        int count = w.Length;
        // Timer values from earlier files, ordered by file end; files without the routine are
        // dropped.
        var timers = files.Select(b => (b.EndWave, TimerValue(b))).Where(b => b.Item2 > 0).OrderBy(b => b.EndWave).ToList();
        var reserved = taken.Select(s => (s.LeaderWave, Math.Max(s.TrailerEnd, s.EndWave))).OrderBy(s => s.Item1).ToList();
        // k starts at 0 because Read is handed k itself as the leader wave.
        int r = 0, k = 0;
        while (k + 128 < count)
        {
            if ((k & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            while (r < reserved.Count && reserved[r].Item2 <= k) r++;
            // Inside a claimed span, the scan jumps straight to its end.
            if (r < reserved.Count && reserved[r].Item1 <= k) { k = reserved[r].Item2; continue; }
            (double half, double whole)? lead = LeadInAt(w, k);
            if (lead is null) { k++; continue; }
            int limit = r < reserved.Count ? reserved[r].Item1 : count;
            // With no earlier file, the default tuple's zero becomes -1, which turns off Read's
            // timer check.
            var timer = timers.LastOrDefault(t => t.EndWave <= k);
            (TapeBlock? block, int resumeAt) = Read(waves, k, limit, lead.Value, timer.Item2 > 0 ? timer.Item2 : -1, c64Clock, token);
            if (block is not null) found.Add(block);
            k = Math.Max(k + 1, resumeAt);
        }
        return found;
    }

    /// <summary>
    /// The two pulse widths of a lead-in starting at <paramref name="k"/>, or no value: the long wave must be
    /// 1.3–2.6 times the short one, and every wave of the lead-in within a quarter of its expected width.
    /// </summary>
    private static (double Half, double Whole)? LeadInAt(double[] w, int k)
    {
        // A lead-in needs 16 bytes of eight waves, 128 in all, because the checks below read one
        // wave per bit.
        if (k + MinLeadIn * 8 > w.Length) return null;
        // Waves at even offsets are the long ones and waves at odd offsets the short, following
        // the 1-0 pattern of $AA. Each width is the average of the first four of its kind. For
        // example, shorts of 300 and longs of 500 give a ratio of 1.67; each short must then lie
        // within 225–375 and each long within 375–625.
        double half = (w[k + 1] + w[k + 3] + w[k + 5] + w[k + 7]) / 4d;
        double whole = (w[k] + w[k + 2] + w[k + 4] + w[k + 6]) / 4d;
        if (whole < half * 1.3 || whole > half * 2.6) return null;
        for (int i = 0; i < MinLeadIn * 8; i++)
        {
            double tau = w[k + i];
            double expect = (i & 1) == 0 ? whole : half;
            if (Math.Abs(tau - expect) > expect * 0.25) return null;
        }
        return (half, whole);
    }

    private static (TapeBlock? Block, int ResumeAt) Read(Waves wv, int leader, int limit, (double half, double whole) lead, int timerValue, double c64Clock, CancellationToken token)
    {
        WaveBits waves = WaveBits.With(wv, leader, limit, 0, lead.half, lead.whole);
        double[] w = wv.Micro;
        // ones holds the latest eight bits. run counts down the lead matches still needed. left
        // counts bits until the next test, and skip is the value it is reset to.
        int ones = 0, run = 64, skip = 1, left = 1;
        bool inPreamble = false;

        int bit;
        while (true)
        {
            bit = waves.Bit();
            if (bit < 0) return (null, Math.Max(waves.At, leader + 1));
            ones = ((ones << 1) | bit) & 0xFF;
            if (--left <= 0)
            {
                if (!inPreamble)
                {
                    // Before the preamble, the window is tested bit by bit until it holds $AA, and
                    // then every second bit, because $AA shifted two places is still $AA.
                    // Sixty-four matches, which is 128 bits or 16 lead bytes, enter the preamble;
                    // any mismatch restarts the count.
                    if (ones != Lead) { run = 64; skip = 1; }
                    else if (--run == 0) { inPreamble = true; skip = 2; }
                    else skip = 2;
                }
                else if ((ones & 1) != 0) { inPreamble = false; run = 64; skip = 2; }
                else if (ones == Sync) break;
                else skip = 2;
                left = skip;
            }
        }

        int startBit = waves.At;
        int startOdd = waves.Odd;
        var fields = new int[HeaderLength];
        for (int i = 0; i < HeaderLength; i++)
        {
            if ((fields[i] = waves.Byte()) < 0) return (null, Math.Max(waves.At, leader + 1));
        }
        // Header bytes 2–3 are the load address and 4–5 the end address; the other four are not
        // used.
        int destination = fields[2] | (fields[3] << 8);
        // The length wraps at 16 bits, so load $0801 and end $0800 give $FFFF bytes, and equal
        // addresses are taken as a full $10000.
        int length = ((fields[4] | (fields[5] << 8)) - destination) & 0xFFFF;
        if (length == 0) length = 0x10000;

        var stored = new List<byte>(length);
        var faults = new List<string>();
        var bads = new List<int>();
        int sum = 0;
        for (int i = 0; i < length; i++)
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
        bool whole = stored.Count == length;
        int check = whole ? waves.Byte() : -1;
        bool checkRead = check >= 0;
        bool checkOk = checkRead && check == sum;

        // Counts the waves after the check byte that are shorter than 6720, up to the first one
        // that is not. More than 40 such waves, or a check byte that did not read, rejects the
        // block.
        int at = waves.At, end = at;
        while (end < w.Length && w[end] < 6720d) end++;
        int gap = end - at;
        if (!checkRead || gap > 40) return (null, Math.Max(waves.At, leader + 1));

        // Because of the rejection above, every block returned here ran to its end and read its
        // check byte.
        int trailerEnd = waves.TrailerEnd(at);
        byte[] marks = waves.Marks.Slice(leader, trailerEnd);

        int timerFaults = 0;
        if (timerValue > 0)
        {
            for (int k = 0; k < marks.Length; k++)
            {
                double usPerTick = w[leader + k] * c64Clock;
                double checkpoint = timerValue + 5;
                // A wave marked 3 counts as a fault when its width times c64Clock is at or below
                // the timer value minus 3. A wave marked 1 counts when it is at or above the timer
                // value plus 13. For a timer of $0200 (512), that means ≤ 509 and ≥ 525, and
                // values in between are left alone.
                if ((marks[k] == 3 && usPerTick <= checkpoint - 8) || (marks[k] == 1 && usPerTick >= checkpoint + 8)) timerFaults++;
            }
        }
        if (!checkOk) faults.Add($"The check byte is ${check:X2}; the bytes' exclusive or is ${sum & 0xFF:X2}");
        if (timerFaults > 0) faults.Add($"{timerFaults:N0} wave{(timerFaults == 1 ? "" : "s")} the loader's own timer, started from ${timerValue:X4}, reads the other way");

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
            Checksum = (byte)check,
            ChecksumBad = !checkOk,
            ChecksumRead = true,
            CountdownWhole = true,
            EndMarker = false,
            RanToEnd = true,
            Faults = faults,
            FaultWaves = bads,
            Means = waves.Means(startBit, at),
            Losses = [],
            Start = destination,
            Limit = -1,
        };
        // Resumes after the trailer, or one wave past the leader if the trailer ends before that.
        return (block, Math.Max(trailerEnd, leader + 1));
    }
}
