using MediaAnalyzer.Emulation.M6502;

namespace MediaAnalyzer.Tapes;

/// <summary>Finds the blocks of the Enigma fast loader on Commodore 64 tapes. A file whose program waits for
/// the loader's $40 pilot and $5A sync is played on its own 6502, and each block the program asks the loader
/// for is read from the next lead-in; blocks it asks for only later are placed by the calls to the loader it
/// holds in memory.</summary>
public static class Enigma
{
    public static readonly TapeLoader Loader = new("Enigma", "C64");

    const int Lead = 0x40, Sync = 0x5A;

    /// <summary>The most instructions the program may run after a block before the play stops.</summary>
    const long Budget = 20_000_000;

    /// <summary>Whether the program compares a byte with the pilot and the sync, CMP #$40 / BEQ and
    /// CMP #$5A / BEQ, between $0100 and $05FF.</summary>
    static bool TestsSync(byte[] m)
    {
        for (var a = 0x100; a + 8 < 0x600; a++)
            if (m[a] == 0xC9 && m[a + 1] == Lead && m[a + 2] == 0xF0 &&
                m[a + 4] == 0xC9 && m[a + 5] == Sync && m[a + 6] == 0xF0) return true;
        return false;
    }

    /// <summary>Finds the loader's byte store by its code between $0100 and $05FF, and returns the zero-page
    /// pointer it stores through and the flag it sets once the pointer reaches the block's end.</summary>
    static (int Pointer, int Flag)? Store(byte[] m)
    {
        for (int a = 0x100; a + 34 < 0x600; a++)
            if (m[a] == 0xA0 && m[a + 1] == 4 && m[a + 2] == 0x84 && m[a + 3] == 1 && m[a + 4] == 0xA0 &&
                m[a + 5] == 0 && m[a + 6] == 0x91)

            {
                int p = m[a + 7];
                if (p > 0xFC) continue;
                var go = new byte[] { 0xA0, 5, 0x84, 1, 0xE6, (byte)p, 0xD0, 2, 0xE6, (byte)(p + 1), 0xA5, (byte)(p + 1), 0xC5, (byte)(p + 3), 0xD0 };
                if (!m.AsSpan(a + 8, go.Length).SequenceEqual(go)) continue;
                var n = a + 8 + go.Length + 1;
                var test = new byte[] { 0xA5, (byte)p, 0xC5, (byte)(p + 2), 0xD0 };
                if (!m.AsSpan(n, test.Length).SequenceEqual(test)) continue;
                n += test.Length + 1;
                if (m[n] == 0xA9 && m[n + 1] == 1 && m[n + 2] == 0x85) return (p, m[n + 3]);
            }

        return null;
    }

    static Boot? BootOf(TapeFile f)
    {
        if (f.Loader != RomProfile.Cbm || f.Content is not { } c || !f.ContentGood) return null;
        if (f.Start > 0x0302 || f.Start + c.Length < 0x0304) return null;
        var start = Freeload.StartValue(f);
        if (start < 0) return null;
        var m = Memory(f);
        var pointer = m[0x0302] | (m[0x0303] << 8);
        // The vector the program is entered through lies in the program or in the header's buffer.
        var resident = pointer >= f.Start && pointer < f.Start + c.Length;
        var withheld = f.HeaderBytes != null && pointer >= 0x033C && pointer < 0x3FC;
        if (!resident && !withheld) return null;
        if (!TestsSync(m)) return null;
        if (Store(m) is not var (store, flag)) return null;
        var push = new byte[] { 0x85, (byte)(store + 2), 0x84, (byte)(store + 3) };
        var at = m.AsSpan(0x100, 0x500).IndexOf(push);
        if (at < 0) return null;
        return new Boot(f, pointer, store, flag, at + 0x100, start);
    }

    /// <summary>The computer's memory with the header and the file loaded.</summary>
    static byte[] Memory(TapeFile f)
    {
        var m = new byte[0x10000];
        f.HeaderBytes?.CopyTo(m, 0x033C);
        f.Content.CopyTo(m, f.Start);
        return m;
    }

    /// <summary>Finds the blocks of every file whose boot the loader's code is found in, each from the waves
    /// after that file and before the next; notes tells how the blocks placed by the program's calls were
    /// placed.</summary>
    public static List<TapeBlock> Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
        VideoStandard video, IReadOnlyList<TapeBlock> taken, out Dictionary<TapeBlock, string> notes,
        CancellationToken token = default)
    {
        var blocks = new List<TapeBlock>();
        var spans = taken.Select(b => (b.LeaderWave, Math.Max(b.TrailerEnd, b.EndWave))).OrderBy(s => s.LeaderWave).ToList();
        notes = new(ReferenceEqualityComparer.Instance);
        foreach (var f in files.OrderBy(f => f.FirstWave))
        {
            token.ThrowIfCancellationRequested();
            if (blocks.Count > 0 && f.FirstWave < blocks[^1].TrailerEnd) continue;
            if (BootOf(f) is not { } boot) continue;
            // The boot's blocks lie before the next file.
            var until = files.Where(x => x.FirstWave > f.EndWave).Select(x => x.FirstWave).DefaultIfEmpty(waves.Count).Min();
            blocks.AddRange(Play(waves, boot, spans, until, notes, c64Clock, video, token));
        }
        return blocks;
    }

    /// <summary>Runs the file's boot on a 6502 in the file's memory. Each time the loader, once called, waits
    /// for its flag, the next block is read with the start and end the program set at the pointer, put into
    /// memory, and the flag set. When the play stops, the remaining lead-ins are matched to the program's calls
    /// to the loader by where the tape pauses after them.</summary>
    static List<TapeBlock> Play(Waves waves, Boot boot, List<(int From, int Until)> spans, int until,
        Dictionary<TapeBlock, string> notes, double c64Clock, VideoStandard video, CancellationToken token)
    {
        var blocks = new List<TapeBlock>();
        var banked = new Banked(Memory(boot.File), video);
        banked.M[0] = 0x2F;
        banked.M[1] = 0x37;
        var cpu = new Cpu6502(banked) { PC = (ushort)boot.Entry, S = 0xFA };
        banked.Cycles = () => cpu.Cycles;
        var m = banked.M;
        var from = boot.File.EndWave;
        var next = NextLeadIn(waves.Micro, from, spans);
        var last = 0L;
        var pending = false;
        while (next is not null && cpu.Jammed is null && !banked.OutOfReach && !banked.Rom(cpu.PC) &&
               cpu.Instructions - last < Budget)
        {
            if ((cpu.Instructions & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            if (cpu.PC == boot.Call) pending = true;
            // After the call, the loader's LDA flag / BEQ with the flag clear is where the block is read.
            var p = cpu.PC;
            if (pending && m[p] == 0xA5 && m[(p + 1) & 0xFFFF] == boot.Flag && m[(p + 2) & 0xFFFF] == 0xF0 && m[boot.Flag] == 0)
            {
                pending = false;
                var pointer = boot.Pointer;
                var start = m[pointer] | (m[pointer + 1] << 8);
                var end = m[pointer + 2] | (m[pointer + 3] << 8);
                var count = (end - start) & 0xFFFF; if (count == 0) count = 0x10000;
                TapeBlock? s = null;
                while (next is not null && s is null)
                {
                    var w = next.Wave;
                    var (b, end_) = Read(waves, w - 1, next.Limit, next.Lengths,
                        _ => (start, count), boot.StartValue, c64Clock, token);
                    s = b;
                    from = end_;
                    next = NextLeadIn(waves.Micro, from, spans);
                }
                if (s is null) break;
                blocks.Add(s);
                for (var i = 0; i < s.Bytes.Length; i++) m[(start + i) & 0xFFFF] = s.Bytes[i];
                var e = (start + s.Bytes.Length) & 0xFFFF;
                m[pointer] = (byte)e; m[pointer + 1] = (byte)(e >> 8);
                m[boot.Flag] = 1;
                // The processor port as the loader leaves it after a block.
                m[1] = 5;
                last = cpu.Instructions;
                continue;
            }
            cpu.Step();
        }
        var micro = waves.Micro;
        var calls = Calls(m, boot);
        while (calls.Count > 0 && next is not null)
        {
            var w = next.Wave;
            if (w >= until) break;
            (int At, int Start, int Length) chosen = default;
            var (b, end_) = Read(waves, w - 1, Math.Min(next.Limit, until), next.Lengths, dataWave =>
            {
                var pause = dataWave;
                while (pause < micro.Length && micro[pause] < 6720) pause++;
                var near = calls.Where(c => Math.Abs(pause - (dataWave + c.Length * 8)) <= 40).ToList();
                if (near.Select(c => (c.Start, c.Length)).Distinct().Count() != 1) return null;
                chosen = near[0];
                return (chosen.Start, chosen.Length);
            }, boot.StartValue, c64Clock, token);
            if (b is not null)
            {
                blocks.Add(b);
                var note = String.Join(" and ", calls.Where(c => c.Start == chosen.Start && c.Length == chosen.Length).Select(c => $"${c.At:X4}"));
                notes[b] = $"Placed by the call to the loader at {note} in the program, which the game makes after waiting for the player; " +
                           "the block ends where the tape pauses, as that call's length gives";
            }
            next = NextLeadIn(micro, end_, spans);
        }
        return blocks;
    }

    /// <summary>Each call to the loader the program holds in memory, LDA #start / STA pointer / LDA #start+1 /
    /// STA pointer+1 / LDA #end / LDY #end+1 / JSR loader, with its address, its start and its length.</summary>
    static List<(int At, int Start, int Length)> Calls(byte[] m, Boot boot)
    {
        var calls = new List<(int At, int Start, int Length)>();
        var p = boot.Pointer;
        for (var i = 0; i + 15 <= 0x10000; i++)
            if (m[i] == 0xA9 && m[i + 2] == 0x85 && m[i + 3] == p && m[i + 4] == 0xA9 && m[i + 6] == 0x85 && m[i + 7] == p + 1 &&
                m[i + 8] == 0xA9 && m[i + 10] == 0xA0 && m[i + 12] == 0x20 && (m[i + 13] | (m[i + 14] << 8)) == boot.Call)

            {
                var start = m[i + 1] | (m[i + 5] << 8);
                var d = ((m[i + 9] | (m[i + 11] << 8)) - start) & 0xFFFF;
                calls.Add((i, start, d == 0 ? 0x10000 : d));
            }

        return calls;
    }

    sealed record Boot(TapeFile File, int Entry, int Pointer, int Flag, int Call, int StartValue);

    sealed record LeadIn(int Wave, int Limit, (double Short, double Long) Lengths);

    /// <summary>The first lead-in at or after from that lies outside the blocks already taken, with the wave
    /// it starts at, the start of the next taken block as its limit, and the lengths of its waves.</summary>
    static LeadIn? NextLeadIn(double[] w, int from, List<(int From, int Until)> spans)
    {
        var n = w.Length;
        var s = 0;
        var scan = Math.Max(from, 1);
        while (scan + 128 < n)
        {
            while (s < spans.Count && spans[s].Until <= scan) s++;
            if (s < spans.Count && spans[s].From <= scan) scan = spans[s].Until;
            else if (Freeload.LeadInAt(w, scan) is var (short_, long_))
                return new(scan, s < spans.Count ? spans[s].From : n, (short_, long_));
            scan++;
        }
        return null;
    }

    /// <summary>Reads one block from a lead-in: the $40 pilot, at least sixteen of them, the $5A sync, then the
    /// bytes at the start and count that place gives for the wave the data begins at. The block carries no
    /// checksum; it is marked bad if it is cut short, pauses inside a byte, changes phase, or holds waves the
    /// loader's own timer reads the other way.</summary>
    static (TapeBlock? Block, int End) Read(Waves waves, int leader, int limit, (double Short, double Long) lead,
        Func<int, (int Pointer, int Count)?> place,
        int startValue, double c64Clock, CancellationToken token)
    {
        // Read to the start of the pilot
        var r = WaveBits.Of(waves, leader, limit, 0) ?? WaveBits.With(waves, leader, limit, 0, lead.Short, lead.Long);
        var micro = waves.Micro;
        var seen = 0;
        while (true)
        {
            var bit = r.Bit();
            if (bit < 0) return (null, Math.Max(r.At, leader + 1));
            var were = seen; seen = ((seen << 1) | bit) & 0xFF;
            if (were < 0x80 && seen == Lead) break;
        }
        // Pilot bytes and the sync
        var ones = 1;
        int next;
        while ((next = r.Byte()) == Lead) ones++;
        if (next != Sync || ones < 16) return (null, Math.Max(r.At, leader + 1));
        var data = r.At;
        var odd = r.Odd;
        (int Pointer, int Count)? p = place(data);
        if (p is null) return (null, Math.Max(r.At, leader + 1));
        var (start, count) = p.Value;
        var got = new List<byte>(count);
        var faults = new List<string>();
        var oddAt = new List<int>();
        var joined = false;
        for (var i = 0; i < count; i++)
        {
            if ((i & 0xFF) == 0) token.ThrowIfCancellationRequested();
            var by = Byte(i);
            if (by < 0) break;
            got.Add((byte)by);
            if (r.Odd != odd)
            {
                odd = r.Odd;
                oddAt.Add(r.Odd);
                if (faults.Count < 20) faults.Add(r.OddFault(i));
            }
        }
        var complete = got.Count == count;
        // Lead-out
        var end = r.At;
        var trailer = r.TrailerEnd(end);
        for (var i = end + 1; i < trailer && i + 128 < micro.Length; i++)
            if (Freeload.LeadInAt(micro, i) is not null)
            {
                trailer = i - 1;
                break;
            }
        // Waves the loader's own timer reads the other way
        var read = r.Marks.Slice(leader, trailer);
        var unlike = 0;
        for (var i = 0; i < read.Length; i++)
            if (read[i] is 1 or 3 && Freeload.LoaderBit(micro[leader + i] * c64Clock, startValue) != (read[i] == 3 ? 1 : 0)) unlike++;
        if (!complete) faults.Add($"The tape ends after {got.Count:N0} of the {count:N0} bytes");
        if (unlike > 0) faults.Add($"{unlike:N0} wave{(unlike == 1 ? "" : "s")} the loader's own timer, started from ${startValue:X4}, reads the other way");
    return (new TapeBlock
        {
            Loader = Loader, Copy = 0,
            LeaderWave = leader, DataWave = data, EndWave = end, TrailerEnd = trailer,
            ReadAs = read, LeaderWaves = data - leader,
            Bytes = got.ToArray(), BadBytes = new(),
            Checksum = 0, ChecksumBad = !complete || joined || oddAt.Count > 0 || unlike > 0, ChecksumRead = false,
            CountdownWhole = true,
            EndMarker = false, RanToEnd = complete,
            Faults = faults, FaultWaves = oddAt,
            Means = r.Means(data, end),
            Losses = [],
            Start = start, Limit = -1,
        }, Math.Max(trailer, leader + 1));

        // One byte, most significant bit first; a pause in the tape is skipped and noted.
        int Byte(int i)
        {
            var v = 0;
            for (var bit = 0; bit < 8; bit++)
            {
                int b; var gap = false;
                while ((b = r.Bit()) < 0) { if (r.AtEnd) return -1; r.Skip(); gap = true; }
                if (gap && bit > 0) { joined = true; faults.Add($"Byte {i:N0}: the tape pauses inside it; the loader joins its bits across the pause"); }
                else if (gap) faults.Add($"The tape pauses after {i:N0} of the {count:N0} bytes; the loader takes the rest from the waves after the pause");
                v = (v << 1) | b;
            }
            return v;
        }
    }

    internal sealed class Banked(byte[] m, VideoStandard video) : IBus6502
    {
        public readonly byte[] M = m;
        readonly byte[] io = new byte[0x1000];
        public bool OutOfReach;
        public Func<long> Cycles = () => 0L;
        readonly (int Per, int Lines) frame = video switch
        {
            VideoStandard.Ntsc => (65, 263),
            VideoStandard.OldNtsc => (64, 262),
            VideoStandard.PalN => (65, 312),
            _ => (63, 312),
        };
        int Line => (int)(Cycles() / frame.Per % frame.Lines);
        int Port => (M[1] | ~M[0]) & 7;
        bool Io(int a) => a is >= 0xD000 and < 0xE000 && (Port & 3) != 0 && (Port & 4) != 0;
        public bool Rom(int a) => a >= 0xE000 ? (Port & 2) != 0 : a is >= 0xA000 and < 0xC000 ? (Port & 3) == 3 : a >= 0xD000 && (Port & 3) != 0;
        public byte Read(ushort a)
        {
            if (Io(a) && (a & 0xFC3F) == 0xD012) return (byte)Line;
            if (Io(a) && (a & 0xFC3F) == 0xD011) return (byte)((io[0x11] & 0x7F) | ((Line >> 1) & 0x80));
            if (Io(a)) return io[a - 0xD000];
            if (Rom(a)) OutOfReach = true;
            return M[a];
        }
        public void Write(ushort a, byte v) { if (Io(a)) io[a - 0xD000] = v; else M[a] = v; }
    }
}
