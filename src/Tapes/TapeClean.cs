using System.Buffers.Binary;
using System.Text;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Viruses;

namespace MediaAnalyzer.Tapes;

/// <summary>
/// Cleans a tape's waves: every wave a known loader reads is written back at that loader's length,
/// what no loader reads is kept as recorded or, where it is quiet, turned into a pause, missing pauses
/// between a header and its program are put back, and the new file is read back and compared.
/// </summary>
public static class TapeClean
{
    /// <summary>The name what's done on the tape is filed as.</summary>
    public static string FileName(TapeImage t) => "clean." + Path.GetFileNameWithoutExtension(t.Name) + ".tap";

    /// <summary>The files that don't read back whole whatever loader is asked, worth looking at rather than cleaning.</summary>
    public static IReadOnlyList<TapeFile> BadFiles(TapeAnalysis a) => [.. a.Files.Where(f => !f.ContentGood)];

    // The step pauses are counted in, in cycles.
    private const int PauseStep = 20000;
    // A wave of this many units of 8 cycles or more is a pause.
    private const int PauseFrom = 256;
    // A wave of this many units of 8 cycles or fewer is noise.
    private const int Spike = 15;
    // The pause between a header and its program, in cycles.
    private const int HeaderPause = 320000;

    private const int CbmBootLeader = 27136, TedBootLeader = 16382;

    /// <summary>
    /// The lengths a block's waves are written at: a ROM's, a TurboTape's, a Novaload's, an Ocean's or
    /// the Visiload speed that fits the block. Null when the loader isn't one of the known ones.
    /// </summary>
    private static Lengths? KnownLengths(TapeBlock b, TapeImage t)
    {
        var m = t.Machine;
        var micro = t.MachineClock / 1e6;
        var cpu = m is TapeMachine.C64 or TapeMachine.C5x0 or TapeMachine.Unknown;
        if (b.Loader == RomProfile.Cbm)
            return cpu
                ? new(384, 528, 688, "TAPClean's for the C64's ROM, $30, $42 and $56")
                : m is TapeMachine.Vic20 or TapeMachine.Pet
                    ? new(352, 512, 672, $"the {Machines.Name(m)} ROM's, $2C, $40 and $54")
                    : null;
        if (b.Loader == RomProfile.Ted)
        {
            if (m == TapeMachine.C16)
                return new(432, 848, 1712, "the C16 and Plus4 ROM's, $36, $6A and $D6");
            // An unknown video standard is taken as PAL.
            var scale = t.MachineClock / Machines.Clock(TapeMachine.C16, t.Video == VideoStandard.Unknown ? VideoStandard.Pal : t.Video);
            double R(int units) => Math.Round(units * 8 * scale / 8) * 8;
            return new(R(54), R(106), R(214), $"the C16 and Plus4 ROM's, $36, $6A and $D6 in the TED's clock, ${(int)R(54) / 8:X2}, ${(int)R(106) / 8:X2} and ${(int)R(214) / 8:X2} in the {Machines.Name(m)}'s the header names");
        }
        if (!cpu)
            return null;
        if (b.Loader == TurboTape.Loader) return new(208, 0, 320, "TAPClean's, $1A and $28");
        if (b.Loader == Novaload.Loader) return new(288, 0, 688, "TAPClean's, $24 and $56");
        if (b.Loader == Ocean.Loader) return new(288, 0, 688, "TAPClean's, $24 and $56");
        if (b.Loader == Visiload.Loader && b.Limit > 0 && b.Means[0] > 0 && b.Means[2] > 0)
        {
            var (shortUs, longUs) = (b.Means[0] * micro, b.Means[2] * micro);
            var fit = VisiloadSpeeds.Where(x => x.Short * 8 < b.Limit && b.Limit < x.Long * 8).ToList();
            if (fit.Count > 0)
            {
                var best = fit.MinBy(x => Math.Abs(x.Short * 8 - shortUs) + Math.Abs(x.Long * 8 - longUs));
                return new(best.Short * 8, 0, best.Long * 8, $"TAPClean's {best.Name}, ${best.Short:X2} and ${best.Long:X2}");
            }
        }
        return null;
    }

    /// <summary>The lengths a loader's waves are written at, in cycles.</summary>
    private sealed record Lengths(double Short, double Middle, double Long, string Source)
    {
        /// <summary>The length of a kind of wave, 1 the short, 2 the middle one, anything else the long one.</summary>
        public double Of(byte kind) => kind == 1 ? Short : kind == 2 ? Middle : Long;
    }

    // Visiload's speeds: the name, and the middle, short and long waves in units of 8 cycles.
    private static readonly (string Name, int Mid, int Short, int Long)[] VisiloadSpeeds =
        [("T1", 53, 37, 72), ("T2", 59, 37, 75), ("T3", 62, 37, 84), ("T4", 71, 48, 93), ("T5", 82, 55, 107),
         ("T6", 43, 28, 55), ("T7", 68, 45, 90)];

    /// <summary>
    /// This tape's waves cleaned. A done tape back, with what it did about each thing.
    /// <para>The waves of every block a known loader reads are written at that loader's lengths, quiet
    /// stretches become pauses, noise beside a pause is dropped, pauses are put between a header and its
    /// program, and a tape that boots gets its first header's leader back. The new file is then read back
    /// and its files compared with the ones read before.</para>
    /// </summary>
    public static TapeCleanResult Clean(TapeAnalysis a, CancellationToken token = default)
    {
        var st = new State { t = a.Tape, w = a.Waves };
        var n = st.w.Count;
        st.perMicro = st.t.MachineClock / 1e6;

        var notes = new List<string>();
        if (st.t.Overflows > 0)
            notes.Add($"Each of the {st.t.Overflows:N0} $00s of the TAP version 0 taken as 20,000 cycles, as TAPClean takes it");

        // Which of the ROM's blocks are headers and which are programs.
        var role = new Dictionary<int, Role>();
        foreach (var f in a.Files.Where(f => f.Loader is RomProfile))
        {
            foreach (var h in f.Header)
                if (h is not null) role[h.LeaderWave] = Role.Header;
            foreach (var b in f.Data.SelectMany(p => p))
                if (b is not null) role[b.LeaderWave] = Role.Data;
        }

        // The stretches of waves a loader reads: a Visiload file as a whole, every other block on its own.
        var units = new List<(int A, int E, List<TapeBlock> B)>();
        foreach (var kv in a.Files.Where(f => f.Loader == Visiload.Loader)
                .Select(f => (A: f.FirstWave, E: f.EndWave, B: f.Data.SelectMany(p => p).OfType<TapeBlock>().ToList()))
            .Concat(a.Blocks.Where(b => b.Loader != Visiload.Loader).Select(b => (A: b.LeaderWave, E: Math.Max(b.TrailerEnd, b.EndWave), B: new List<TapeBlock> { b })))
            .Where(u => u.E > u.A).OrderBy(u => u.A))
        {
            if (units.Count > 0 && kv.A < units[^1].E)
            {
                var last = units[^1];
                if (kv.A >= last.B.Max(b => b.EndWave))     // it starts after the last one's blocks: the last one ends where it starts.
                {
                    units[^1] = (last.A, kv.A, last.B);
                    units.Add((kv.A, Math.Min(kv.E, n), kv.B));
                }
                else
                {
                    last.B.AddRange(kv.B);
                    units[^1] = (last.A, Math.Max(last.E, kv.E), last.B);
                }
            }
            else
                units.Add((kv.A, Math.Min(kv.E, n), kv.B));
        }

        int i = 0, j = -1, last_ = -1;
        for (int k = 0; k < n; k++)
        {
            i = !IsPause(k, ref st) && Units(Cycles(k, ref st)) >= Spike ? i + 1 : 0;
            if (i >= 100) { if (j < 0) j = k - 99; last_ = k + 1; }
        }
        int from = 0, to = n;
        if (j >= 0)
        {
            from = units.Count == 0 ? j : Math.Min(j, units[0].A);
            to = units.Count == 0 ? last_ : Math.Max(last_, units[^1].E);
        }
        double cut0 = Seconds(0, from, ref st), cut1 = Seconds(to, n, ref st);

        st.tokens = new List<Token>();
        st.pausesBefore = 0;
        int replaced = 0, changed = 0, broken = 0, basicode = 0;
        var loaders = new List<string>();
        int start = from;
        foreach (var (A, E, B) in units)
        {
            token.ThrowIfCancellationRequested();
            if (E <= from || A >= to) continue;
            Gap(start, A, ref st);
            var u = new Token { Kind = Kind.Unit, Blocks = B, Role = role.GetValueOrDefault(B[0].LeaderWave) };
            for (int k = A; k < E; k++) u.Waves.Add(WaveAt(k, ref st));
            foreach (var b in B)
            {
                if (b.Loader == Basicode.Loader) { basicode++; continue; }
                if (!b.Good) { broken++; continue; }
                var L = KnownLengths(b, st.t) ?? new(ToCycles(b.Means[0], ref st), b.Means[1] > 0 ? ToCycles(b.Means[1], ref st) : 0, ToCycles(b.Means[2] > 0 ? b.Means[2] : b.Means[0] * 2, ref st), "no lengths known for it on this machine, so the block's own as measured");
                u.Lengths ??= L;
                var why = $"{b.Loader.Name}: {L.Source}";
                if (!loaders.Contains(why)) loaders.Add(why);
                for (int q = 0; q < b.ReadAs.Length; q++)
                {
                    int idx = b.LeaderWave + q - A;
                    var kind = b.ReadAs[q];
                    if (kind == 0 || idx < 0 || idx >= u.Waves.Count) continue;
                    var cycles = L.Of(kind);
                    if (cycles <= 0) continue;
                    var old = u.Waves[idx];
                    if (Units(old.Cycles) * 8 != cycles) changed++;
                    u.Waves[idx] = new(cycles, double.NaN);
                    replaced++;
                }
            }
            st.tokens.Add(u);
            start = E;
        }
        Gap(start, to, ref st);

        // What follows a Novaload block that no loader reads is made the loader's short waves.
        int nov = 0;
        for (int q = 0; q + 1 < st.tokens.Count; q++)
            if (st.tokens[q] is { Kind: Kind.Unit, Lengths: { } nova } && st.tokens[q].Blocks[0].Loader == Novaload.Loader
                && st.tokens[q + 1].Kind == Kind.Gap)
            {
                var tail = st.tokens[q + 1];
                for (int e = 0; e < tail.Waves.Count; e++)
                    tail.Waves[e] = new(nova.Short, double.NaN);
                nov++;
            }

        // A broken trailer after a Commodore ROM block, before a pause, is made the ROM's short waves.
        int trailers = 0;
        for (int q = 0; q + 2 < st.tokens.Count; q++)
            if (st.tokens[q] is { Kind: Kind.Unit, Lengths: { } rom, Cbm: true }
                && st.tokens[q + 1] is { Kind: Kind.Gap, Waves: { Count: > 70 and < 85 } } tail
                && st.tokens[q + 2].Kind == Kind.Pause)
            {
                for (int e = 0; e < tail.Waves.Count; e++)
                    tail.Waves[e] = new(rom.Short, double.NaN);
                trailers++;
            }

        int rebuilt = 0, added = 0, inserted;
        st.cut = 0;
        st.cutWaves = 0;
        do
        {
            // A short stretch after a pause, right before a block, is made one byte of that block's leader.
            for (int q = 0; q + 1 < st.tokens.Count; q++)
                if (st.tokens[q] is { Kind: Kind.Gap, Waves: { Count: >= 5 and <= Spike } } gap
                    && (q == 0 || st.tokens[q - 1].Kind == Kind.Pause)
                    && st.tokens[q + 1] is { Kind: Kind.Unit } next && next.Blocks[0].Loader != Basicode.Loader)
                {
                    var take = Math.Min(next.Blocks[0].WavesPerByte, next.Waves.Count);
                    gap.Waves = next.Waves.Take(take).ToList();
                    rebuilt++;
                    next.Waves.InsertRange(0, gap.Waves);
                    next.Front += gap.Waves.Count;
                    st.tokens.RemoveAt(q);
                }

            // A few waves on either side of a pause are dropped.
            for (int q = st.tokens.Count - 2; q >= 0; q--)
                if (st.tokens[q] is { Kind: Kind.Gap, Waves: { Count: < 5 } } && st.tokens[q + 1].Kind == Kind.Pause)
                    DropGap(q, ref st);
            for (int q = st.tokens.Count - 1; q > 0; q--)
                if (st.tokens[q] is { Kind: Kind.Gap, Waves: { Count: < 5 } } && st.tokens[q - 1].Kind == Kind.Pause)
                    DropGap(q, ref st);
            Merge(ref st);

            // A header and its program, or a program and the next header, that touch get a pause between them.
            inserted = 0;
            for (int q = st.tokens.Count - 2; q >= 0; q--)
            {
                var x = st.tokens[q];
                if (x.Kind != Kind.Unit || !x.Cbm) continue;
                var next = st.tokens[q + 1];
                var after = q + 2 < st.tokens.Count ? st.tokens[q + 2] : null;
                bool adjacent = next is { Kind: Kind.Unit, Cbm: true } && (x.Role, next.Role) is (Role.Header, Role.Data) or (Role.Data, Role.Header);
                bool split = x.Role == Role.Header && next is { Kind: Kind.Gap, Waves: { Count: > 60 and < 90 } } && after is { Kind: Kind.Unit, Cbm: true, Role: Role.Data };
                if (adjacent)
                    st.tokens.Insert(q + 1, new Token { Kind = Kind.Pause, Pause = PauseStep });
                else if (split)
                    st.tokens.Insert(q + 2, new Token { Kind = Kind.Pause, Pause = PauseStep });
                else
                    continue;
                inserted++;
            }
            added += inserted;
        } while (inserted > 0);

        int headerPauses = 0;
        for (int q = 1; q + 1 < st.tokens.Count; q++)
            if (st.tokens[q].Kind == Kind.Pause
                && st.tokens[q - 1] is { Kind: Kind.Unit, Role: Role.Header, Cbm: true }
                && st.tokens[q + 1] is { Kind: Kind.Unit, Role: Role.Data, Cbm: true })
            {
                st.tokens[q].Pause = HeaderPause;
                headerPauses++;
            }

        // A tape that boots, two headers followed by two programs, gets the first header's leader the ROM writes.
        string? bootNote = null;
        var blocks = st.tokens.Where(x => x.Kind == Kind.Unit).ToList();
        for (int q = 0; q + 3 < blocks.Count && bootNote is null; q++)
            if (blocks.Skip(q).Take(4).All(x => x.Rom) && blocks[q].Role == Role.Header && blocks[q + 1].Role == Role.Header
                && blocks[q + 2].Role == Role.Data && blocks[q + 3].Role == Role.Data)
            {
                var first = blocks.First(x => x.Rom && x.Role == Role.Header);
                var hb = first.Blocks[0];
                var lengths = first.Lengths ?? KnownLengths(hb, st.t);
                if (lengths is null) break;
                int leader = hb.Loader == RomProfile.Ted ? TedBootLeader : CbmBootLeader;
                int old = Math.Clamp(first.Front + hb.DataWave - hb.LeaderWave, 0, first.Waves.Count);
                first.Waves.RemoveRange(0, old);
                first.Waves.InsertRange(0, Enumerable.Repeat(new Wave(lengths.Short, double.NaN), leader));
                bootNote = $"The first header's leader written as {leader:N0} short waves, as the ROM writes it on a tape that boots";
            }

        // Short stretches right after a block, and at the very start, are dropped.
        for (int k = st.tokens.Count - 1; k > 0; k--)
            if (st.tokens[k] is { Kind: Kind.Gap, Waves: { Count: < 20 } } && st.tokens[k - 1].Kind == Kind.Unit) DropGap(k, ref st);
        if (st.tokens.Count > 0 && st.tokens[0] is { Kind: Kind.Gap, Waves: { Count: < 20 } }) DropGap(0, ref st);
        Merge(ref st);
        AddPause(Math.Round(5 * st.t.MachineClock), ref st);

        st.halves = st.t.HalfWaves;
        var version = st.halves ? 2 : 1;
        st.data = new List<byte>(n + 1024);
        int count = 0, pauses = 0;
        foreach (var x in st.tokens)
            if (x.Kind == Kind.Pause) { pauses++; Emit(new(x.Pause, double.NaN), ref st); }
            else { foreach (var wv in x.Waves) Emit(wv, ref st); count += x.Waves.Count; }

        var file = new byte[20 + st.data.Count];
        Encoding.ASCII.GetBytes(st.halves ? "C16-TAPE-RAW" : "C64-TAPE-RAW").CopyTo(file, 0);
        file[12] = (byte)version;
        file[13] = st.t.Kind == "TAP" && st.t.Version > 0 ? st.t.Header[13] : Machines.ToTap(st.t.Machine);
        file[14] = st.t.Kind == "TAP" && st.t.Version > 0 ? st.t.Header[14] : (byte)(st.t.Video == VideoStandard.Ntsc ? 1 : 0);
        BinaryPrimitives.WriteUInt32LittleEndian(file.AsSpan(16), (uint)st.data.Count);

        st.data.CopyTo(file, 20);
        notes.Insert(0, $"TAP version {version}, {st.t.MachineName}, {st.t.VideoName}");
        notes.Add($"{replaced:N0} waves of {a.Blocks.Count(b => b.Good && b.Loader != Basicode.Loader):N0} blocks written at the loader's lengths, {changed:N0} of them changed");
        foreach (var l in loaders) notes.Add("  " + l);
        if (broken > 0) notes.Add($"{broken:N0} block{(broken == 1 ? "" : "s")} read with errors kept as recorded");
        if (basicode > 0) notes.Add($"{basicode:N0} BASICODE block{(basicode == 1 ? "" : "s")} kept as recorded");
        if (cut0 > 0 || cut1 > 0) notes.Add($"Cut off: {cut0:F1} s before the first clean waves, {cut1:F1} s after the last");
        notes.Add($"Pauses: {st.pausesBefore:N0} before, {pauses:N0} after, a 5 s one at the end among them");
        if (added > 0) notes.Add($"{added:N0} pause{(added == 1 ? "" : "s")} of 20,000 cycles put in between a header and its program, or a program and the next header");
        if (headerPauses > 0) notes.Add($"{headerPauses:N0} pause{(headerPauses == 1 ? "" : "s")} between a header and its program set to 0.32 s");
        if (rebuilt > 0) notes.Add($"{rebuilt:N0} broken leader{(rebuilt == 1 ? "" : "s")} after a pause rebuilt as one leader byte");
        if (trailers > 0) notes.Add($"{trailers:N0} broken ROM trailer{(trailers == 1 ? "" : "s")} before a pause filled with short waves");
        if (nov > 0) notes.Add($"{nov:N0} Novaload trailer{(nov == 1 ? "" : "s")} made short waves");
        if (st.cut > 0) notes.Add($"{st.cut:N0} short stretch{(st.cut == 1 ? "" : "es")} beside a pause or after a block cut, {st.cutWaves:N0} waves");
        if (bootNote is not null) notes.Add(bootNote);

        var gaps = st.tokens.Where(x => x.Kind == Kind.Gap).ToList();
        if (gaps.Count > 0)
            notes.Add($"Not read, kept as recorded: {gaps.Count:N0} stretch{(gaps.Count == 1 ? "" : "es")}, {gaps.Sum(x => x.Waves.Sum(v => v.Cycles)) / st.t.MachineClock:F1} s");

        var onDisk = TapeAnalysis.Run(TapeReaders.Read(FileName(st.t), file), token, a.Roms);
        var read = onDisk.Kinds.Count(k => k is 1 or 2 or 3);
        notes.Add($"{onDisk.Waves.Count:N0} waves, {read:N0} of them read by a loader ({(onDisk.Waves.Count == 0 ? 0 : 100.0 * read / onDisk.Waves.Count):F1} %), {onDisk.Tape.Seconds:F1} s");
        notes.Add($"CRC32 of the new file {Crc32.Compute(file):X8}");

        bool verified = SameFiles(a, onDisk, notes);
        return new(file, notes, verified, onDisk.Files.Count(f => f.ContentGood));
    }

    private enum Kind { Unit, Pause, Gap }
    private enum Role { Other, Header, Data }

    /// <summary>What a run of <see cref="Clean"/> works on.</summary>
    private struct State { public Waves w; public TapeImage t; public double perMicro; public List<Token> tokens; public int pausesBefore; public int cut; public int cutWaves; public List<byte> data; public bool halves; }

    /// <summary>Whether a wave is an overflow of the TAP's, a pulse too long to count.</summary>
    private static bool Overflow(int k, ref State a)
    {
        int p = a.w.Pulse[k];
        return a.t.Pulses[p] == uint.MaxValue || a.t.HalfWaves && p + 1 < a.t.Pulses.Length && a.t.Pulses[p + 1] == uint.MaxValue;
    }

    /// <summary>A wave's length in cycles, an overflow taken as one pause step.</summary>
    private static double Cycles(int k, ref State a) => Overflow(k, ref a) ? PauseStep : a.w.Micro[k] * a.perMicro;

    /// <summary>A wave as it is on the tape, with its first half when the tape keeps halves.</summary>
    private static Wave WaveAt(int k, ref State a) =>
        new(Cycles(k, ref a), a.t.HalfWaves && !Overflow(k, ref a) ? a.t.Micro(a.w.Pulse[k]) * a.perMicro : double.NaN);

    /// <summary>Cycles in units of 8, as a TAP counts them.</summary>
    internal static int Units(double cycles) => (int)Math.Round(cycles / 8);

    private static bool IsPause(int k, ref State a) => Overflow(k, ref a) || Units(Cycles(k, ref a)) >= PauseFrom;

    private static bool IsQuiet(int k, ref State a) => IsPause(k, ref a) || Units(Cycles(k, ref a)) <= Spike;

    /// <summary>The seconds the waves from one to another take.</summary>
    private static double Seconds(int from, int to, ref State a)
    {
        double sum = 0;
        for (int k = from; k < to; k++)
            sum += Cycles(k, ref a);
        return sum / a.t.MachineClock;
    }

    private static void AddPause(double cycles, ref State a)
    {
        if (a.tokens.Count > 0 && a.tokens[^1].Kind == Kind.Pause)
        {
            a.tokens[^1].Pause += cycles;
            return;
        }
        a.tokens.Add(new Token { Kind = Kind.Pause, Pause = cycles });
    }

    private static void AddGap(Wave x, ref State a)
    {
        if (a.tokens.Count == 0 || a.tokens[^1].Kind != Kind.Gap)
            a.tokens.Add(new Token { Kind = Kind.Gap });
        a.tokens[^1].Waves.Add(x);
    }

    /// <summary>The waves no loader reads: kept as they are, and quiet stretches made pauses in whole steps.</summary>
    private static void Gap(int from, int to, ref State a)
    {
        int k = from;
        while (k < to)
        {
            if (!IsQuiet(k, ref a))
            {
                AddGap(WaveAt(k++, ref a), ref a);
                continue;
            }
            int end = k + 1, run = 0;
            while (end + run < to)
            {
                if (IsQuiet(end + run, ref a)) { end += run + 1; run = 0; }
                else if (++run == 30) break;
            }
            double cycles = 0;
            for (int q = k; q < end; q++)
                if (IsPause(q, ref a))
                {
                    a.pausesBefore++;
                    cycles += Math.Max(1, Math.Floor(Cycles(q, ref a) / PauseStep)) * PauseStep;
                }
                else
                    cycles += Units(Cycles(q, ref a)) * 8;
            AddPause(Math.Max(1, Math.Floor(cycles / PauseStep)) * PauseStep, ref a);
            k = end;
        }
    }

    /// <summary>Microseconds as cycles, in whole units of 8, at least one.</summary>
    private static double ToCycles(double micro, ref State a) => Math.Max(8, Math.Round(micro * a.perMicro / 8) * 8);

    /// <summary>Pauses next to each other made one.</summary>
    private static void Merge(ref State a)
    {
        for (int k = a.tokens.Count - 1; k > 0; k--)
            if (a.tokens[k].Kind == Kind.Pause && a.tokens[k - 1].Kind == Kind.Pause) { a.tokens[k - 1].Pause += a.tokens[k].Pause; a.tokens.RemoveAt(k); }
    }

    private static void DropGap(int i, ref State a) { a.cut++; a.cutWaves += a.tokens[i].Waves.Count; a.tokens.RemoveAt(i); }

    /// <summary>A length written to the TAP: one byte, or a zero and three bytes for as long as it takes.</summary>
    private static void Put(double cycles, ref State a)
    {
        int units = Units(cycles);
        if (units is >= 1 and <= 255)
        {
            a.data.Add((byte)units);
            return;
        }
        long left = Math.Max(1, (long)Math.Round(cycles));
        while (left > 0)
        {
            long part = Math.Min(left, 0xFFFFFF);
            a.data.Add(0);
            a.data.Add((byte)part);
            a.data.Add((byte)(part >> 8));
            a.data.Add((byte)(part >> 16));
            left -= part;
        }
    }

    /// <summary>A wave written to the TAP, as two halves when the tape keeps halves.</summary>
    private static void Emit(Wave x, ref State a)
    {
        if (!a.halves)
            Put(x.Cycles, ref a);
        else
        {
            var p = double.IsNaN(x.First) ? Math.Floor(x.Cycles / 16) * 8 : x.First;
            Put(p, ref a);
            Put(x.Cycles - p, ref a);
        }
    }

    private sealed class Token
    {
        public Kind Kind;
        public double Pause;            // cycles
        public List<Wave> Waves = new();
        public List<TapeBlock> Blocks = new();
        public Role Role;
        public Lengths? Lengths;
        public int Front;              // how many waves were put in front of the block's own.
        public bool Rom => Blocks.Count > 0 && Blocks[0].Loader is RomProfile;
        public bool Cbm => Blocks.Count > 0 && Blocks[0].Loader == RomProfile.Cbm;
        public int Count => Kind == Kind.Pause ? 1 : Waves.Count;
    }

    /// <summary>One wave: its length in cycles, and the length of its first half, or <see cref="double.NaN"/> when that isn't known.</summary>
    private readonly record struct Wave(double Cycles, double First);

    private static bool SameFiles(TapeAnalysis original, TapeAnalysis back, List<string> lines)
    {
        var a = original.Files.Where(f => f.ContentGood).ToList();
        var b = back.Files.Where(f => f.ContentGood).ToList();
        static bool Same(TapeFile x, TapeFile y) => x.Loader == y.Loader && x.Type == y.Type && x.Start == y.Start && x.End == y.End && x.NameBytes.AsSpan().SequenceEqual(y.NameBytes ?? []) && (x.Content ?? []).AsSpan().SequenceEqual(y.Content ?? []);
        var lost = new List<TapeFile>();
        int k = 0;
        foreach (var x in a)
        {
            int i = k;
            while (i < b.Count && !Same(x, b[i])) i++;
            if (i == b.Count)
                lost.Add(x);
            else
                k = i + 1;      // the files are matched in their order.
        }
        int extra = original.Files.Count - a.Count;
        if (lost.Count == 0)
        {
            lines.Add($"Read back: the same {a.Count:N0} file{(a.Count == 1 ? "" : "s")} read whole, with the same bytes{(extra > 0 ? $"; {extra:N0} not read whole before, {back.Files.Count - b.Count:N0} not now" : "")}");
            return true;
        }
        lines.Add($"Read back: NOT the same; {lost.Count:N0} of the {a.Count:N0} files read whole before are not read whole with the same bytes:");
        lines.AddRange(lost.Take(20).Select(f => $"  {f.Loader.Name} {TapeClean.Name(f)}"));
        if (lost.Count > 20) lines.Add($"  {lost.Count - 20:N0} more");
        return false;
    }

    /// <summary>What a file's called: its name, or what there is for no name the loader reads.</summary>
    internal static string Name(TapeFile f)
    {
        var n = Petscii.ToPlain(f.NameBytes, false).TrimEnd();
        return n is { Length: > 0 } ? n : f.IsProgram ? $"${f.Start:X4}–${f.End:X4}" : f.TypeName;
    }
}

/// <summary>What TapeClean did, and the file it came to, already read back, waves and all.</summary>
public sealed record TapeCleanResult(byte[] File, IReadOnlyList<string> Lines, bool Verified, int WholeAfter);
