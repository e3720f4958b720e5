/*
 * Finds the Visiload loaders a tape's ROM-loaded blocks carry and plays the tape on an emulated
 * C64 from the header before each one. While a run goes, the CPU's RAM writes and the loader's
 * wave measurements are collected into loads, one per burst of reading. After the run, each load's
 * writes are cut into pieces of consecutive addresses, and each piece becomes a block over the
 * waves it was read from. Pieces that follow one another in memory form a file. Pieces that lie
 * wholly in $0300-$03FF are attached as notes to the next file, or to the last one.
 */
namespace MediaAnalyzer.Tapes;

using MediaAnalyzer.Emulation.C64;

/// <summary>
/// Visiload, a C64 tape loader.  The tape is played on an emulated C64
/// from the header that boots the loader.  While the loader's bit
/// routine is in memory, the bytes it writes to RAM are collected.  The
/// limit comes from the latch of CIA 2's Timer A, and a wave longer than
/// the limit is a 1.  Writes into the loader's own area, $0300-$03FF,
/// are reported with the file they come before and are not part of it.
/// </summary>
public static class Visiload
{
    /// <summary>
    /// Stamped on every block and file this class makes.
    /// </summary>
    public static readonly TapeLoader Loader = new("Visiload", "C64");

    /// <summary>
    /// The loader's own area, $0300-$03FF.
    /// </summary>
    private const int OwnFrom = 0x300, OwnTo = 0x400;

    /// <summary>
    /// The loader's bit routine: BIT $DC0D ; BEQ back ; LDA #$11 ;
    /// STA $DD0E ; LDA $DD0D ; LSR ; BIT $DC0D.
    /// </summary>
    private static readonly byte[] BitRoutine =
    [
        0x2C, 0x0D, 0xDC, 0xF0, 0xFB, 0xA9, 0x11, 0x8D,
        0x0E, 0xDD, 0xAD, 0x0D, 0xDD, 0x4A, 0x2C, 0x0D,
        0xDC,
    ];

    /// <summary>
    /// Whether a block read by the ROM loader holds the bit routine.
    /// </summary>
    public static bool HoldsLoader(TapeBlock b) =>
        b.Loader == (TapeLoader)RomProfile.Cbm &&
        b.Bytes.AsSpan().IndexOf((ReadOnlySpan<byte>)BitRoutine) >= 0;

    /// <summary>
    /// Plays the tape on an emulated C64 from each header that boots the
    /// loader, skipping those that lie inside what an earlier run loaded.
    /// </summary>
    public static Result Find(TapeImage tape, Waves waves, IReadOnlyList<TapeBlock> rom,
        C64Roms? roms, CancellationToken token = default)
    {
        // Turns a wave index into a minutes:seconds position on the tape, for the notes.
        string Clock(int wave) => TapeClock(waves, wave);
        var r = new Result([], [], []);
        // Sorted and without duplicates, so runs are started in tape order.
        var boot = Boots(rom);
        if (boot.Count == 0)
            return r;
        // The emulator needs both ROM images; without them only a note naming the first boot's
        // place is returned.
        if (roms == null)
        {
            r.Notes.Add($"Visiload's loader is in the file at {Clock(boot[0])}; reading it needs the C64's KERNAL and BASIC ROMs, added in Settings, C64 ROMs");
            return r;
        }
        if (tape.Video is VideoStandard.OldNtsc or VideoStandard.PalN)
        {
            r.Notes.Add($"Visiload's loader is in the file at {Clock(boot[0])}; it is not played: the header names a {tape.VideoName} C64, whose video chip's timing is not modelled here");
            return r;
        }
        // End wave of the furthest file any earlier run made; -1 before the first run, so the
        // first boot always plays.
        int end = -1;
        // A boot before `end` is skipped: an earlier run has already played past it, and playing
        // it again would repeat those files.
        foreach (int at in boot)
            if (at >= end)
            {
                var s = new Session(tape, waves, roms, at, token);
                s.Run();
                // A run that makes no file leaves `end` as it was, so the next boot is still
                // tried.
                if (s.Files.Count > 0)
                    end = Math.Max(end, s.Files.Max(f => f.EndWave));
                r.Blocks.AddRange(s.Blocks);
                r.Files.AddRange(s.Files);
            }
        return r;
    }

    /// <summary>
    /// The waves where the header before a block holding the loader
    /// starts, taking the first copy where there are two, in tape order.
    /// </summary>
    private static List<int> Boots(IReadOnlyList<TapeBlock> rom)
    {
        var w = new List<int>();
        // Only blocks read by the CBM ROM loader are looked at, put in tape order so that walking
        // back from a block reaches the headers before it.
        var blocks = rom.Where(b => b.Loader == (TapeLoader)RomProfile.Cbm)
            .OrderBy(b => b.LeaderWave).ToList();
        for (int i = 0; i < blocks.Count; i++)
            if (HoldsLoader(blocks[i]))
            {
                // Walks back from the block holding the routine to the nearest header; a routine
                // with no header before it adds nothing.
                int h = i;
                while (h >= 0 && !IsHeader(blocks[h]))
                    h--;
                if (h >= 0)
                {
                    // With two copies of a header, the run starts at the first, so that the
                    // emulated KERNAL sees both.
                    if (blocks[h].Copy == 2 && h > 0 && blocks[h - 1].Copy == 1 && IsHeader(blocks[h - 1]))
                        h--;
                    // Several routine blocks can share one header; its wave is kept once.
                    if (!w.Contains(blocks[h].LeaderWave))
                        w.Add(blocks[h].LeaderWave);
                }
            }
        w.Sort();
        return w;
    }

    /// <summary>
    /// A 192-byte block whose first byte is 1 or 3 counts as a header.
    /// </summary>
    private static bool IsHeader(TapeBlock b) => b.Bytes.Length == 192 && b.Bytes[0] is 0x01 or 0x03;

    /// <summary>
    /// Sums the lengths of the waves before `wave`, capped at the tape's wave count. For example,
    /// 75.3 s in total gives "1:15.3".
    /// </summary>
    private static string TapeClock(Waves waves, int wave)
    {
        double u = 0;
        for (int i = 0; i < wave && i < waves.Count; i++)
            u += waves.Micro[i];
        u /= 1e6;
        return $"{(int)(u / 60)}:{u % 60:00.0}";
    }

    /// <summary>
    /// Blocks and files from every run, in run order, and notes for the cases where nothing was
    /// played.
    /// </summary>
    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files, List<string> Notes);

    /// <summary>
    /// One byte the loader stored: where, what, the last tape edge at the time, and the bit count
    /// read from the routine.
    /// </summary>
    private sealed record Write(ushort Address, byte Value, int Edge, int Bits);

    /// <summary>
    /// One burst of reading by the loader, from the first measurement with the routine in RAM to
    /// its end.
    /// </summary>
    private sealed class Load
    {
        /// <summary>
        /// 16 bytes, space-padded, taken from the filename the KERNAL holds in RAM.
        /// </summary>
        public required byte[] Name;
        /// <summary>
        /// CIA 2 Timer A's latch in cycles when the load began.
        /// </summary>
        public required int Limit;
        public required int FirstEdge;
        /// <summary>
        /// Set only when the load ended by returning from the KERNAL call or by 0.5 s without a
        /// measurement, and not by the run stopping.
        /// </summary>
        public bool Ended;
        public readonly List<Write> Writes = [];
        /// <summary>
        /// Edges measured, in order, with no edge twice in a row. Make's binary search needs them
        /// ascending.
        /// </summary>
        public readonly List<int> Measured = [];
    }

    /// <summary>
    /// One run of the emulated C64 from a header's wave on: the keys
    /// pressed, the tape played until the program stops reading it.
    /// </summary>
    private sealed class Session(TapeImage tape, Waves waves, C64Roms roms, int start, CancellationToken token)
    {
        /// <summary>
        /// All in seconds of emulated time.
        /// </summary>
        private const double KeysAt = 3, KeysFor = 0.2, Quiet = 0.5, MotorIdle = 20, AfterEnd = 2;
        public readonly List<TapeBlock> Blocks = [];
        public readonly List<TapeFile> Files = [];
        private readonly List<Load> loads = [];
        /// <summary>
        /// Created at the start of Run; the callbacks and Make use it only after that.
        /// </summary>
        private C64Machine m = null!;
        /// <summary>
        /// Why the run stopped; added to the last file's notes.
        /// </summary>
        private string stopped = "";

        public void Run()
        {
            bool ntsc = tape.Video == VideoStandard.Ntsc;
            m = new C64Machine(roms, ntsc, tape.MachineClock, waves.Micro, start);
            double rate = m.Clock;
            // The little-endian word at KERNAL image offset $1FC6. When the CPU reaches that
            // address in ROM, the stack pointer is saved. The load ends once the stack rises above
            // it, which means that call has returned.
            ushort done = (ushort)(roms.Kernal[0x1FC6] | roms.Kernal[0x1FC7] << 8);
            Load? current = null;
            int end = -1;
            long lastMeasure = 0;
            // `prior` is the PC of the instruction being stepped, so the callbacks can tell ROM
            // code from RAM code. `sinceWrite` counts measurements since the last RAM write.
            int prior = 0, sinceWrite = 0;
            // Called for each write to memory. Writes made by ROM code, writes below $0200, and
            // writes outside a load are ignored.
            m.Written = (a, v) =>
            {
                if (current == null || a < 0x200 || m.InRom(prior))
                    return;
                // A write is kept only after at least 8 measurements since the last write, so
                // stores made between bytes are dropped. Every write still resets the count.
                if (sinceWrite >= 8)
                    current.Writes.Add(new Write(a, v, m.Deck.LastEdge, LimitDepth()));
                sinceWrite = 0;
            };
            // Called for each tape measurement the machine reports. Measurements taken from ROM
            // code are ignored, so the KERNAL's own loading does not open a load.
            m.Measured = () =>
            {
                if (m.InRom(prior))
                    return;
                if (current == null)
                {
                    if (!HoldsRoutine())
                        return;
                    // Filename length at $B7 and pointer at $BB/$BC. Only the first 16 bytes are
                    // kept, and shorter names are padded with spaces.
                    int n = m.Ram[0xB7];
                    int at = m.Ram[0xBB] | m.Ram[0xBC] << 8;
                    var name = Enumerable.Repeat((byte)' ', 16).ToArray();
                    for (int i = 0; i < Math.Min(16, n); i++)
                        name[i] = m.Ram[(at + i) & 0xFFFF];
                    current = new Load
                    {
                        Name = name,
                        Limit = m.Cia2.LatchA,
                        FirstEdge = m.Deck.LastEdge,
                    };
                    loads.Add(current);
                }
                // Time of the last measurement; the quiet and tape-end checks below count from it.
                lastMeasure = m.Time;
                // The same edge reported twice adds one entry, and counts once toward
                // `sinceWrite`.
                if (current.Measured.Count == 0 || current.Measured[^1] != m.Deck.LastEdge)
                {
                    current.Measured.Add(m.Deck.LastEdge);
                    sinceWrite++;
                }
            };
            // In cycles: the tape's length plus 120 seconds.
            long deadline = (long)((tape.Seconds + 120) * rate);
            long instructions = 0;
            do
            {
                // Checks for cancellation every 262,144 instructions, so the check costs little.
                if ((++instructions & 0x3FFFF) == 0)
                    token.ThrowIfCancellationRequested();
                double t = m.Time / rate;
                // Shift and RUN/STOP held for 0.2 s from the third second on.
                bool key = t >= KeysAt && t < KeysAt + KeysFor;
                m.Key(1, 7, key);
                m.Key(7, 7, key);
                // Saved before Step, because `Written` and `Measured` run during the step, after
                // PC has moved on.
                prior = m.Cpu.PC;
                if (prior == done && m.InRom(prior) && end < 0)
                    end = m.Cpu.S;
                // Step returns false on an opcode that jams the processor.
                if (!m.Step())
                {
                    stopped = $"The C64 stopped at ${m.Cpu.PC:X4} on the opcode ${m.Cpu.Jammed:X2}, which halts the processor";
                    break;
                }
                // The stack is back above its level on entering the saved routine, so that call
                // has returned and the load has ended.
                if (end >= 0 && m.Cpu.S > end)
                {
                    end = -1;
                    if (current != null)
                        current.Ended = true;
                    current = null;
                }
                // No measurement for 0.5 s ends a load.
                if (current != null && m.Time - lastMeasure > Quiet * rate)
                {
                    current.Ended = true;
                    current = null;
                }
                // With the tape at its end, the run stops only when no load is open and 2 s have
                // passed without a measurement.
                if (m.Deck.AtEnd && m.Time - lastMeasure > AfterEnd * rate && current == null)
                {
                    stopped = "The tape ran to its end";
                    break;
                }
                // An idle motor counts only after the keys have been released, so the pause before
                // the keys are pressed does not stop the run.
                if (!m.Deck.Running && m.Time - m.Deck.StoppedAt > MotorIdle * rate && t > KeysAt + KeysFor)
                {
                    stopped = $"The program stopped reading the tape at {TapeClock(waves, m.Deck.Wave)}, leaving the motor off for {MotorIdle:F0} s";
                    break;
                }
            }
            while (m.Time <= deadline);
            if (stopped.Length == 0)
                stopped = "The tape was played for two minutes past its length";
            Make();
        }

        /// <summary>
        /// Whether the bit routine is in RAM below $A000: measurements
        /// are only taken while it is there.
        /// </summary>
        private bool HoldsRoutine()
        {
            // Scans every start below $A000 where the whole routine fits, comparing bytes.
            for (int a = 0; a + Visiload.BitRoutine.Length < 0xA000; a++)
                if (m.Ram.AsSpan(a, Visiload.BitRoutine.Length).SequenceEqual(Visiload.BitRoutine))
                    return true;
            return false;
        }

        /// <summary>
        /// The bytes the loader wrote, in order, cut where an address
        /// does not follow the one before.
        /// </summary>
        private static List<Piece> Pieces(Load load)
        {
            // Pieces in write order. A new piece starts at the first write and at each address
            // other than the previous piece's start plus its byte count. For example, writes to
            // $0801, $0802, $0804 give pieces at $0801 (2 bytes) and $0804 (1 byte).
            var r = new List<Piece>();
            var b = new List<byte>();
            var e = new List<int>();
            var bits = new List<int>();
            int at = -1, first = 0, last = 0;
            void Close()
            {
                // `at` is -1 before the first write, so an empty load gives no pieces.
                if (at >= 0)
                    r.Add(new Piece((ushort)at, [.. b], first, last, [.. e], [.. bits]));
                b.Clear();
                e.Clear();
                bits.Clear();
                at = -1;
            }
            foreach (var w in load.Writes)
            {
                if (at < 0 || w.Address != at + b.Count)
                {
                    Close();
                    at = w.Address;
                    first = w.Edge;
                }
                b.Add(w.Value);
                e.Add(w.Edge);
                bits.Add(w.Bits);
                last = w.Edge;
            }
            Close();
            return r;
        }

        private void Make()
        {
            // Per file: its load, its blocks, the own-area pieces it carries, its start address
            // and its bytes.
            var groups = new List<(Load, List<TapeBlock>, List<(Piece, TapeBlock)>, int, List<byte>)>();
            // Own-area pieces and blocks not yet given to a file. They carry across loads until a
            // file takes them.
            var remains = new List<(Piece, TapeBlock)>();
            var pending = new List<TapeBlock>();
            foreach (var load in loads)
            {
                var pieces = Pieces(load);
                if (pieces.Count == 0)
                    continue;
                // `rate` is cycles per µs; `limit` is the latch in µs. For example, 500 cycles at
                // 1 MHz gives 500 µs.
                double rate = m.Clock / 1e6, limit = load.Limit / rate;
                var seen = new HashSet<int>(load.Measured);
                // The first piece's lead is searched from the load's first edge, and each later
                // piece's from just after the previous piece.
                int from = Math.Max(0, load.FirstEdge), depth;
                int EdgeAt(int edge)
                {
                    int i = load.Measured.BinarySearch(edge);
                    // Index of the last measurement at or before `edge`, or -1 if there is none.
                    return i < 0 ? ~i - 1 : i;
                }
                // Measurement counts between consecutive bytes of a piece.
                IEnumerable<int> Run(Piece p) => p.Edges.Zip(p.Edges.Skip(1), (x, y) => EdgeAt(y) - EdgeAt(x));
                // The most common count of measurements between two written bytes.
                var runs = pieces.SelectMany(Run).Where(d => d > 0).ToList();
                // For example, gaps 9, 9, 9, 10 give a depth of 9; with no gaps, 10 is used.
                depth = runs.Count > 0 ? runs.GroupBy(d => d).OrderByDescending(g => g.Count()).First().Key : 10;
                // The pieces' measured waves, split at the limit into
                // short and long ones.
                var widths = new List<double>();
                foreach (var p in pieces)
                {
                    int p0 = EdgeAt(p.FirstEdge), p1 = EdgeAt(p.LastEdge);
                    // Goes back `depth - 1` measurements before the first byte's measurement, so
                    // that the first byte's bits are included.
                    for (int k = Math.Max(0, p0 - depth + 1); k <= p1; k++)
                        if (load.Measured[k] >= 0)
                            widths.Add(waves.Micro[load.Measured[k]]);
                }
                // The short and long means become BlockOf's thresholds for outlying waves; each is
                // 0 when that side is empty.
                var shorter = widths.Where(x => x < limit).ToList();
                var longer = widths.Where(x => x >= limit).ToList();
                double short_ = shorter.Count > 0 ? shorter.Average() : 0;
                double long_ = longer.Count > 0 ? longer.Average() : 0;
                // Files are joined only within one load.
                int firstGroup = groups.Count;
                foreach (var p in pieces)
                {
                    var block = BlockOf(p, load, from, seen, EdgeAt, depth, limit, short_, long_);
                    from = p.LastEdge + 1;
                    Blocks.Add(block);
                    // A piece wholly inside $0300-$03FF still gets a block, but it is held back to
                    // join the next file.
                    if (p.Start is >= OwnFrom and < OwnTo && p.Start + p.Bytes.Length <= OwnTo)
                    {
                        remains.Add((p, block));
                        pending.Add(block);
                        continue;
                    }
                    // A piece starting where the last file of this load ends extends that file.
                    if (groups.Count > firstGroup && groups[^1].Item4 + groups[^1].Item5.Count == p.Start)
                    {
                        groups[^1].Item5.AddRange(p.Bytes);
                        groups[^1].Item2.AddRange(pending);
                        groups[^1].Item3.AddRange(remains);
                        groups[^1].Item2.Add(block);
                    }
                    else
                    {
                        // Held own-area blocks go before the piece's block, in tape order.
                        groups.Add((load, [.. pending, block], [.. remains], p.Start, [.. p.Bytes]));
                    }
                    remains = [];
                    pending = [];
                }
            }
            // Writes to the loader's own area after the last file go with
            // it; with no file at all they are dropped.
            if (groups.Count > 0 && pending.Count > 0)
            {
                // Writes to the own area after the last file go with it. With no file at all,
                // their blocks are taken back out of Blocks.
                groups[^1].Item2.AddRange(pending);
                groups[^1].Item3.AddRange(remains);
            }
            else if (pending.Count > 0)
            {
                foreach (var block in pending)
                    Blocks.Remove(block);
            }
            for (int n = 0; n < groups.Count; n++)
            {
                var (load, blocks, overwrites, at, data) = groups[n];
                var faults = new List<string>();
                // Only the first file of a run names where it was played from and which ROMs were
                // used.
                if (n == 0)
                    faults.Add($"Played from {TapeClock(waves, start)} on a C64 started with KERNAL {C64Roms.PartOf(roms.Kernal) ?? "(not a copy known here)"} and BASIC {C64Roms.PartOf(roms.Basic) ?? "(not a copy known here)"}: Shift and RUN/STOP pressed, PLAY down");
                // For example, a latch of 500 cycles at 1 MHz reads as 500 µs.
                faults.Add($"Loaded to ${at:X4}–${at + data.Count - 1:X4}; the loader's limit is {load.Limit:N0} cycles, {load.Limit / (m.Clock / 1e6):F0} µs: a longer wave is a 1");
                // The first 8 own-area pieces are listed. Pieces over 3 bytes show as ranges,
                // shorter ones as their bytes in hex. The rest are only counted.
                if (overwrites.Count > 0)
                    faults.Add($"The loader wrote over its own area $0300–$03FF {overwrites.Count:N0} time{(overwrites.Count == 1 ? "" : "s")} on the way: " +
                        string.Join("; ", overwrites.Take(8).Select(o => o.Item1.Bytes.Length > 3
                            ? $"${o.Item1.Start:X4}–${o.Item1.Start + o.Item1.Bytes.Length - 1:X4}, {o.Item1.Bytes.Length} bytes"
                            : $"${o.Item1.Start:X4}: {string.Join(" ", o.Item1.Bytes.Select(x => x.ToString("X2")))}")) +
                        (overwrites.Count > 8 ? $"; {overwrites.Count - 8:N0} more" : ""));
                // The first 4 block faults are given; the rest are only counted.
                var localFaults = blocks.SelectMany(b => b.Faults).ToList();
                if (localFaults.Count > 0)
                    faults.Add(string.Join("; ", localFaults.Take(4)) + (localFaults.Count > 4 ? $"; {localFaults.Count - 4:N0} more" : ""));
                if (!load.Ended)
                    faults.Add("The load had not ended when the C64 stopped");
                // The run's stop reason and the character-ROM reads belong to the whole run, so
                // they go on the last file only.
                if (n == groups.Count - 1)
                {
                    faults.Add(stopped);
                    if (m.CharacterRomReads > 0)
                        faults.Add($"The program read the character ROM {m.CharacterRomReads:N0} times; it is not loaded here, and each read gave 0");
                }
                // Content is given only for an ended load whose blocks are all good; otherwise it
                // is null.
                bool good = load.Ended && blocks.All(b => b.Good);
                Files.Add(new TapeFile
                {
                    Loader = Loader,
                    Type = TapeFileType.NonRelocatable,
                    Header = [],
                    Data = [.. blocks.Select(b => new[] { b })],
                    NameBytes = load.Name,
                    Start = at,
                    End = at + data.Count,
                    Content = good ? [.. data] : null,
                    ContentGood = good,
                    Notes = faults,
                    FirstWave = blocks.Min(b => b.LeaderWave),
                    EndWave = blocks.Max(b => b.TrailerEnd),
                });
            }
        }

        /// <summary>
        /// One loaded piece as a block over the waves its bytes were read
        /// from; measured waves near the limit or far from the means, and
        /// bytes read out of step, are its faults.
        /// </summary>
        private TapeBlock BlockOf(Piece p, Load load, int leadFrom, HashSet<int> measured,
            Func<int, int> order, int perByte, double limit, double s, double l)
        {
            var micro = waves.Micro;
            // The first byte's measurement index, or -1 if none was taken by then.
            int rank = order(p.FirstEdge);
            // `to` is one past the last byte's edge, capped at the wave count.
            int from = Math.Max(leadFrom, 0), to = Math.Min(p.LastEdge + 1, micro.Length);
            // The data starts six bytes' worth of measurements before the
            // piece's first byte.
            int start = from;
            if (rank >= 0)
            {
                // For example, a rank of 100 with 9 per byte gives 46, so the data starts at
                // measurement 46's edge. A result of 0 or less leaves the data starting at `from`.
                int before = rank - perByte * 6;
                if (before > 0)
                    start = Math.Max(from, load.Measured[before]);
            }
            // The lead starts after the last long gap before the data.
            for (int k = Math.Min(start, to) - 1; k >= from; k--)
                if (micro[k] >= 6720)
                {
                    // The lead runs from just after the last wave of 6720 µs or more before the
                    // data. With no such wave, it runs from `from`.
                    from = k + 1;
                    break;
                }
            start = Math.Max(start, from);

            var faults = new List<string>();
            var doubtful = new List<int>();
            for (int i = start; i < to; i++)
                if (measured.Contains(i))
                {
                    double a = micro[i];
                    // Checked in this order, so each wave gets one reason. For example, with a 500
                    // µs limit, waves from 450 to 550 µs are near the limit.
                    string? why = Math.Abs(a - limit) <= limit * 0.10 ? "within a tenth of the limit"
                        : s > 0 && a < s * 0.5 ? "shorter than half the short waves"
                        : l > 0 && a > l * 1.5 ? "half again as long as the long waves"
                        : null;
                    if (why != null)
                    {
                        // The first 4 doubtful waves are described; the rest are only counted
                        // below.
                        if (doubtful.Count < 4)
                            faults.Add($"${p.Start:X4}–${p.Start + p.Bytes.Length - 1:X4}: a wave of {a:F0} µs at pulse {waves.Pulse[i]:N0}, {why}");
                        doubtful.Add(i);
                    }
                }
            if (doubtful.Count > 4)
                faults.Add($"{doubtful.Count - 4:N0} more doubtful waves in ${p.Start:X4}–${p.Start + p.Bytes.Length - 1:X4}");
            var badBytes = new HashSet<int>();
            for (int k = 0; k < p.Edges.Count; k++)
            {
                int bits = p.Bits[k];
                // Only with a bit count of 9 or 10 do the bits before a byte's 8 data bits exist
                // to check.
                if (bits is 9 or 10)
                {
                    int gap = order(p.Edges[k]);
                    // The extra bits just before the byte's 8. For example, with 10 bits and the
                    // byte at measurement 50, measurements 41 and 42 are checked; any at or under
                    // the limit marks the byte.
                    for (int i = gap - bits + 1; i <= gap - 8; i++)
                        if (i >= 0 && load.Measured[i] >= 0 && load.Measured[i] < micro.Length && micro[load.Measured[i]] <= limit)
                        {
                            badBytes.Add(k);
                            if (!doubtful.Contains(load.Measured[i]))
                                doubtful.Add(load.Measured[i]);
                        }
                }
            }
            // Counted, so each bad byte counts once however many of its bits were short.
            if (badBytes.Count > 0)
                faults.Add($"${p.Start:X4}–${p.Start + p.Bytes.Length - 1:X4}: {badBytes.Count:N0} of {p.Bytes.Length:N0} byte{(p.Bytes.Length == 1 ? "" : "s")} had a 0 where the bits before a byte are always 1: read out of step");

            // How each measured wave was read: 3 for a 1, 1 for a 0.
            var readThat = new byte[to - from];
            // Indexed from the lead's start; unmeasured waves stay 0. The test agrees with the
            // bad-byte check: a wave at the limit reads as 0.
            for (int i = from; i < to; i++)
                if (measured.Contains(i))
                    readThat[i - from] = micro[i] > limit ? (byte)3 : (byte)1;
            // No checksum is read. ChecksumBad shows whether any wave was doubtful, and Means
            // holds the short and long averages with 0 between them.
            return new TapeBlock
            {
                Loader = Loader,
                Copy = 0,
                LeaderWave = from,
                DataWave = start,
                EndWave = to,
                TrailerEnd = to,
                LeaderWaves = start - from,
                Bytes = p.Bytes,
                BadBytes = badBytes,
                Checksum = 0,
                ChecksumBad = doubtful.Count > 0,
                ChecksumRead = false,
                CountdownWhole = true,
                EndMarker = false,
                RanToEnd = load.Ended,
                Faults = faults,
                FaultWaves = doubtful,
                Means = [s, 0, l],
                Losses = [],
                Start = p.Start,
                ReadAs = readThat,
                WavesPerByte = p.Bits.Count > 0 && p.Bits[0] is 9 or 10 ? p.Bits[0] : 8,
                Limit = load.Limit,
            };
        }

        /// <summary>
        /// The bit count the loader's routine holds: the operand of the
        /// LDX # at $034A, or 0 where there is none.
        /// </summary>
        private int LimitDepth() => m.Ram[0x34A] == 0xA2 ? m.Ram[0x34B] : 0;

        /// <summary>
        /// A run of consecutive written bytes: its start address, the bytes, the edges of its first
        /// and last bytes, and each byte's edge and bit count.
        /// </summary>
        private sealed record Piece(ushort Start, byte[] Bytes, int FirstEdge, int LastEdge,
            List<int> Edges, List<int> Bits);
    }
}
