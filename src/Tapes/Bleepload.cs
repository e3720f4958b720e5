/*
 * Finds where this fast loader is booted from the blocks the ROM loader read, plays the tape from
 * each such point on an emulated C64, and rebuilds blocks and files from what the loader did with
 * the tape. Find picks the play points with Boots and runs one Session per boot. When a tape LOAD
 * failed, it plays the boot again with whole ROM-read files handed to LOAD. During play, Session's
 * write and measure hooks record each byte put into the loader's ring, the order bytes leave it,
 * each store to memory and each measured edge. After play, Pieces cuts the stores into runs, Make
 * joins the runs into files, and BlockOf turns each piece into a TapeBlock with checks and notes
 * on doubtful waves.
 */
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Emulation.C64;

namespace MediaAnalyzer.Tapes;

/// <summary>
/// Bleepload tapes: the tape is played on an emulated C64, and the bytes the loader puts into its ring and then into
/// memory are collected into blocks and files.
/// </summary>
public static class Bleepload
{
    /// <summary>
    /// Start is the leader wave of the header block to play from; Name holds bytes 5 to 20 of that
    /// header, later shown as the files' name.
    /// </summary>
    sealed record Boot(int Start, byte[] Name);

    // LDA $DC0D; PHA; AND #$01; ORA $??; STA $??; PLA; CLC; AND #$10; BEQ; LDA #$19; STA $DD0E; LDA $DD0D; LSR; ROL $??:
    // the loader's code that reads a bit from the tape.
    static readonly int[] WaveRoutine = Pattern(
        "AD 0D DC 48 29 01 05 ?? 85 ?? 68 18 29 10 F0 0B A9 19 8D 0E DD AD 0D DD 4A 26 ??");

    /// <summary>
    /// Hex pairs are split on spaces, and "??" becomes -1, which Holds takes as a wildcard: "AD ??
    /// 0D" gives [0xAD, -1, 0x0D].
    /// </summary>
    static int[] Pattern(string p) => p.Split(' ').Select(x => x == "??" ? -1 : Convert.ToInt32(x, 16)).ToArray();
    /// <summary>
    /// Tries every offset and returns at the first full match; when the pattern is longer than m
    /// the loop never runs and the result is false.
    /// </summary>
    static bool Holds(byte[] m, int[] pattern)
    {
        for (int at = 0; at + pattern.Length <= m.Length; at++)
        {
            int i = 0;
            while (i < pattern.Length && (pattern[i] < 0 || m[at + i] == pattern[i])) i++;
            if (i == pattern.Length) return true;
        }
        return false;
    }

    /// <summary>A CBM block that holds the loader's bit-reading code.</summary>
    public static bool HoldsLoader(TapeBlock b) => b.Loader == RomProfile.Cbm && Holds(b.Bytes, WaveRoutine);

    /// <summary>
    /// The loader identity stamped on every block and file built here.
    /// </summary>
    public static readonly TapeLoader Loader = new("Bleepload", "C64");

    /// <summary>Plays each boot found among the CBM blocks; when a LOAD from tape failed during the play, the boot is
    /// played again with the files the ROM loader read handed to LOAD whole.</summary>
    public static Result Find(TapeImage tape, Waves waves, IReadOnlyList<TapeBlock> rom, IReadOnlyList<TapeFile> romFiles, C64Roms roms, CancellationToken token = default)
    {
        // Collects what every session found, so it is returned with content too, not only when
        // nothing was found.
        var none = new Result([], [], []);
        var boots = Boots(rom);
        if (boots.Count == 0) return none;

        if (roms is null)
        {
            none.Notes.Add($"Bleepload is in the file at {Cyberload.Clock(waves, boots[0].Start)}; reading it needs the C64's KERNAL and BASIC ROMs, added in Settings, C64 ROMs");
            return none;
        }
        // Only the Pal50 and Pal60 standards are refused; other standards go on to be played.
        if (tape.Video is VideoStandard.OldNtsc or VideoStandard.PalN)
        {
            none.Notes.Add($"Bleepload is in the file at {Cyberload.Clock(waves, boots[0].Start)}; it is not played: the header names a {tape.VideoName} C64, whose video chip's timing is not modelled here");
            return none;
        }

        // A boot that starts within what an earlier boot's play already read is skipped.
        int played = -1;
        foreach (var boot in boots)
        {
            if (boot.Start < played) continue;
            var session = new Session(tape, waves, roms, boot, null, token);
            session.Run();
            // A LOAD from tape failed: play again, with each LOAD given the file the ROM loader read.
            if (session.RomLoadFailed)
            {
                // The second play hands LOAD whole files; its result replaces the first only when
                // it produced files, otherwise the first play's blocks and note stand.
                var second = new Session(tape, waves, roms, boot, romFiles, token);
                second.Run();
                if (second.Files.Count > 0) session = second;
            }
            // A play that stored nothing still adds its blocks, and its stop reason goes into the
            // note.
            if (session.Files.Count > 0) played = Math.Max(played, session.Files.Max(f => f.EndWave));
            else none.Notes.Add($"Bleepload: the tape was played from {Cyberload.Clock(waves, boot.Start)} and the loader stored nothing from it. {session.Stopped}");
            none.Blocks.AddRange(session.Blocks);
            none.Files.AddRange(session.Files);
        }
        return none;
    }

    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files, List<string> Notes);

    /// <summary>The tape's boots, in the order of their first block: for each block holding the loader, the header
    /// before its file's header that names another file.</summary>
    static List<Boot> Boots(IReadOnlyList<TapeBlock> rom)
    {
        var starts = new List<Boot>();
        // Only CBM blocks count, in tape order, so the backward walks below move back along the
        // tape.
        var cbm = rom.Where(b => b.Loader == RomProfile.Cbm).OrderBy(b => b.LeaderWave).ToList();
        for (int i = 0; i < cbm.Count; i++)
        {
            if (!HoldsLoader(cbm[i])) continue;
            // h can land on the loader block itself when it is a header, or reach -1 when no
            // header precedes it.
            int h = i; while (h >= 0 && !IsHeader(cbm[h])) h--;                             // its file's header, when the header came before it
            int p = h - 1;
            while (p >= 0 && (!IsHeader(cbm[p]) || cbm[p].Bytes.AsSpan(5, 16).SequenceEqual(cbm[h].Bytes.AsSpan(5, 16)))) p--;
            if (p >= 0)
            {
                // When that header is the second copy and the first copy sits just before it, play
                // starts from the first copy's leader.
                if (cbm[p].Copy == 2 && p > 0 && cbm[p - 1].Copy == 1 && IsHeader(cbm[p - 1])) p--;
                // Two loader blocks that lead back to the same header give only one boot.
                if (starts.All(b => b.Start != cbm[p].LeaderWave)) starts.Add(new(cbm[p].LeaderWave, cbm[p].Bytes[5..21]));
            }
        }
        return starts.OrderBy(b => b.Start).ToList();
    }

    /// <summary>
    /// A header block is 192 bytes whose first byte is 1 or 3.
    /// </summary>
    static bool IsHeader(TapeBlock b) => b.Bytes.Length == 192 && (b.Bytes[0] == 1 || b.Bytes[0] == 3);

    /// <summary>A byte read from a tape block, and the edge at which its reading begins.</summary>
    sealed record TapeByte(byte Value, int Edge);

    /// <summary>One byte the loader stored to memory, and where it went.</summary>
    sealed record Store(ushort Address, int Byte, bool Chained);

    /// <summary>
    /// Holds the state of one play: Run drives the emulated machine and fills bytes, taken, stores
    /// and measured through hooks, then Make turns them into Blocks and Files.
    /// </summary>
    sealed class Session
    {
        /// <summary>
        /// TapeLoad is the ROM address at which Give steps in; LoadDone is where the CPU is sent
        /// once Give has stored a file.
        /// </summary>
        const ushort TapeLoad = 0xF539, LoadDone = 0xF5A9;
        readonly TapeImage tape;
        readonly Waves waves;
        readonly C64Roms roms;
        readonly Boot boot;
        readonly IReadOnlyList<TapeFile>? given;
        readonly CancellationToken token;
        /// <summary>
        /// The files Give actually handed over, listed in the first file's note.
        /// </summary>
        readonly List<TapeFile> givenFiles = [];
        public readonly List<TapeBlock> Blocks = [];
        public readonly List<TapeFile> Files = [];

        readonly List<TapeByte> bytes = [];
        readonly List<int> taken = [];                      // the indices of the bytes the loader took from its ring, in order
        readonly List<Store> stores = [];
        /// <summary>
        /// Distinct edges at which code outside ROM took a measurement, in order; the same edge
        /// twice in a row is kept once.
        /// </summary>
        readonly List<int> measured = [];

        /// <summary>
        /// Set by Run; Give and Make read it, so neither may run before Run.
        /// </summary>
        C64Machine m = null!;
        string stopped = "";
        /// <summary>
        /// Zero also means no byte ever reached the ring, and then Make builds nothing.
        /// </summary>
        int limit;                                          // the timer A latch when the first byte came in
        /// <summary>
        /// Seconds of machine time: the keys go down at 3 s and are released at 3.2 s.
        /// </summary>
        const double KeysAt = 3, KeysFor = 0.2;
        /// <summary>
        /// Play ends after MotorIdle seconds with the motor off, or AfterEnd seconds past the
        /// tape's end with no measurement.
        /// </summary>
        const double MotorIdle = 20, AfterEnd = 2;

        public Session(TapeImage tape, Waves waves, C64Roms roms, Boot boot, IReadOnlyList<TapeFile>? given, CancellationToken token)
        {
            (this.tape, this.waves, this.roms, this.boot, this.given, this.token) = (tape, waves, roms, boot, given, token);
        }

        /// <summary>True when a LOAD from tape for a file named like the boot ended with an error.</summary>
        public bool RomLoadFailed { get; private set; }
        public string Stopped => stopped;

        public void Run()
        {
            // The machine starts with the deck at the boot's leader wave, so earlier parts of the
            // tape are never played.
            m = new C64Machine(roms, tape.Video == VideoStandard.Ntsc, tape.MachineClock, waves.Micro, boot.Start);
            // Machine cycles per second, used to turn the second constants into machine time.
            double sec = m.Clock;
            // Taken before each Step so the hooks, which fire inside Step, see the address of the
            // instruction being run rather than the next one.
            ushort pc = 0;
            // For each ring location, the index of the byte last put there.
            var slots = new int[0x10000];
            int ring = -1, lastTaken = -1;
            long lastMeasure = 0;
            byte[] r = m.Ram;

            m.Written = (a, v) =>
            {
                // Writes made by ROM code are ignored, so the KERNAL's own tape reading never
                // counts as loader bytes.
                if (m.InRom(pc)) return;
                // STA ring,Y; LDA #1; STA zp; INY; TYA; AND #$1F: a byte read from the tape going into the loader's ring
                if (r[pc] == 0x99 && r[pc + 3 & 0xffff] == 0xa9 && r[pc + 4 & 0xffff] == 1
                    && r[pc + 5 & 0xffff] == 0x85 && r[pc + 7 & 0xffff] == 0xc8 && r[pc + 8 & 0xffff] == 0x98
                    && r[pc + 9 & 0xffff] == 0x29 && r[pc + 10 & 0xffff] == 0x1f
                    && a == ((r[pc + 1 & 0xffff] | r[pc + 2 & 0xffff] << 8) + m.Cpu.Y & 0xffff))
                {
                    // The ring's base comes from the STA's operand; until a match is seen, ring
                    // stays -1 and no byte can count as taken.
                    ring = r[pc + 1 & 0xffff] | r[pc + 2 & 0xffff] << 8;
                    slots[a] = bytes.Count;
                    bytes.Add(new(v, m.Deck.LastEdge));
                    // Only the first value is kept, so Make judges the whole play against a single
                    // threshold.
                    if (limit == 0) limit = m.Cia2.LatchA;
                }
                // STA (zp),Y; EOR zp; STA zp; INY: a byte taken from the ring stored to memory, followed either by a CPY and BNE
                // (a chained block) or by a BNE straight back
                else if (r[pc] == 0x91 && r[pc + 2 & 0xffff] == 0x45 && r[pc + 4 & 0xffff] == 0x85 && r[pc + 6 & 0xffff] == 0xc8 && lastTaken >= 0)
                {
                    // viaAc: CPY zero page then BNE; viaPair: a BNE with offset $F4, which jumps
                    // 12 bytes back. Only these two loop shapes are recorded.
                    bool viaAc = r[pc + 7 & 0xffff] == 0xc4 && r[pc + 9 & 0xffff] == 0xd0;
                    bool viaPair = r[pc + 7 & 0xffff] == 0xd0 && r[pc + 8 & 0xffff] == 0xf4;
                    int lo = r[pc + 1 & 0xffff];
                    // The store counts only when the written address equals the zero-page pointer
                    // plus Y, and it is tied to the byte taken most recently.
                    if ((viaAc || viaPair) && a == ((r[lo] | r[lo + 1 & 0xff] << 8) + m.Cpu.Y & 0xffff)) stores.Add(new(a, lastTaken, viaAc));
                }
            };
            m.Measured = () =>
            {
                if (m.InRom(pc)) return;
                lastMeasure = m.Time;
                if (measured.Count == 0 || measured[^1] != m.Deck.LastEdge) measured.Add(m.Deck.LastEdge);
            };

            // Play is bounded by the tape's length plus 120 seconds, in machine time.
            long deadline = (long)((tape.Seconds + 120) * sec);
            long step = 0;
            do
            {
                // The cancellation token is checked once every 262144 steps.
                if ((++step & 0x3ffff) == 0) token.ThrowIfCancellationRequested();
                double secs = m.Time / sec;
                // Shift and RUN/STOP held for a moment, three seconds in.
                bool ready = secs >= KeysAt && secs < KeysAt + KeysFor;
                m.Key(1, 7, ready);
                m.Key(7, 7, ready);
                pc = m.Cpu.PC;
                // LOAD from tape, with files to give: the file is handed over whole.
                if (pc == TapeLoad && m.InRom(pc) && given is not null && r[147] == 0) Give();
                // LOAD ending with carry or an error status, for a load from tape.
                if (pc == 0xF5AE && m.InRom(pc) && ((m.Cpu.P & 1) != 0 || (r[144] & 0x34) != 0) && r[186] == 1) RomLoadFailed = true;
                // LDA ring,X; PHA; INX; TXA; AND #$1F: a byte taken from the ring.
                int takenNow = ring >= 0 && r[pc] == 0xbd && (r[pc + 1 & 0xffff] | r[pc + 2 & 0xffff] << 8) == ring
                    && r[pc + 3 & 0xffff] == 0x48 && r[pc + 4 & 0xffff] == 0xe8 && r[pc + 5 & 0xffff] == 0x8a
                    && r[pc + 6 & 0xffff] == 0x29 && r[pc + 7 & 0xffff] == 0x1f ? slots[ring + m.Cpu.X & 0xffff] : -1;
                if (!m.Step())
                {
                    stopped = $"The C64 stopped at ${m.Cpu.PC:X4} on the opcode ${m.Cpu.Jammed:X2}, which halts the processor";
                    break;
                }
                // The take counts only when the step ends at pc + 3, the next instruction; a step
                // that ends anywhere else is not counted.
                if (takenNow >= 0 && m.Cpu.PC == (pc + 3 & 0xffff))
                {
                    lastTaken = takenNow;
                    taken.Add(takenNow);
                }
                if (m.Deck.AtEnd && m.Time - lastMeasure > AfterEnd * sec) { stopped = "The tape ran to its end"; break; }
                // The secs test keeps the motor-off check from ending play before the keys have
                // been pressed.
                if (!m.Deck.Running && m.Time - m.Deck.StoppedAt > MotorIdle * sec && secs > KeysAt + 0.2)
                {
                    stopped = $"The program stopped reading the tape at {Cyberload.Clock(waves, m.Deck.Wave)}, leaving the motor off for {MotorIdle:F0} s";
                    break;
                }
            } while (m.Time <= deadline);
            // Reached only when the deadline ran out.
            if (stopped == "") stopped = "The tape was played for two minutes past its length";
            Make();
        }
        /// <summary>
        /// Stores the chosen file's header and content in memory and sets the pointers and status
        /// as LOAD leaves them. It then winds the tape past the file and sends the CPU to LoadDone,
        /// so the program goes on as if the ROM had read it.
        /// </summary>
        void Give()
        {
            byte[] r = m.Ram;
            int length = r[183], at = r[187] | r[188] << 8;
            // Picks the earliest good CBM file with a 192-byte header of type 1 or 3 that lies at
            // or after the deck. Its name's first min(length, 16) bytes must match the name in
            // memory, so a length of 0 matches any file.
            var file = given!
                .Where(f => f.Loader == RomProfile.Cbm && f.ContentGood && f.Content is not null && f.HeaderBytes is { Length: 192 } h && h[0] is 1 or 3
                    && (f.Header.LastOrDefault(b => b is not null)?.DataWave ?? f.FirstWave) >= m.Deck.Wave
                    && Enumerable.Range(0, Math.Min(length, 16)).All(i => h[5 + i] == r[at + i & 0xffff]))
                .OrderBy(f => f.FirstWave).FirstOrDefault();
            if (file is null) return;
            var header = file.HeaderBytes!;
            int headerAt = r[178] | r[179] << 8;
            for (int i = 0; i < header.Length; i++) r[headerAt + i & 0xffff] = header[i];
            // A type-1 header with r[185] at zero loads at the address in r[195..196]; otherwise
            // at the header's own bytes 1 and 2, so header 01 01 08 loads at $0801.
            int address = header[0] == 1 && r[185] == 0 ? r[195] | r[196] << 8 : header[1] | header[2] << 8;
            var content = file.Content!;
            for (int i = 0; i < content.Length; i++) r[address + i & 0xffff] = content[i];
            // Wraps at 64 KB: $FF00 plus $200 bytes ends at $0100.
            int end = address + content.Length & 0xffff;
            r[193] = (byte)address; r[194] = (byte)(address >> 8);
            r[174] = (byte)end; r[175] = (byte)(end >> 8);
            r[144] = 0;
            // Winds past the file so the play goes on after it and never reads it again.
            m.Deck.Seek(file.EndWave);
            m.Cpu.PC = LoadDone;
            givenFiles.Add(file);
        }

        /// <summary>One run of stored bytes, and what was read from the tape before and after it: its header byte and,
        /// for a chained file, the bytes of the block it lived in.</summary>
        sealed record Piece(bool Chained, int Header, int[] Head, ushort Start,
            List<int> Data, int Filler, int Check, int HeaderAt, int EndAt)
        {
            /// <summary>
            /// Positions in taken between the piece's end and the next piece's head.
            /// </summary>
            public List<int> Trail { get; init; } = [];
        }

        /// <summary>Runs of bytes stored at consecutive addresses, in the order they came off the tape.</summary>
        List<Piece> Pieces()
        {
            var pieces = new List<Piece>();
            // The index in taken of each byte taken from the ring.
            var at = new Dictionary<int, int>();
            // TryAdd keeps the first time a byte was taken, if a byte index appears twice.
            for (int i = 0; i < taken.Count; i++) at.TryAdd(taken[i], i);
            for (int i = 0; i < stores.Count;)
            {
                int j = i + 1;
                // A run goes on while the kind stays the same, the address rises by one and the
                // ring byte index rises by one. Stores at $0800, $0801 and $0803 from bytes 40, 41
                // and 42 split before the third.
                while (j < stores.Count && stores[j].Chained == stores[i].Chained
                    && stores[j].Address == (ushort)(stores[i].Address + (j - i))
                    && stores[j].Byte == stores[j - 1].Byte + 1) j++;
                var run = stores.Skip(i).Take(j - i).Select(x => x.Byte).ToList();
                bool chained = stores[i].Chained;
                // The bytes read before the data: four for a chained block, seven otherwise.
                int body = chained ? 4 : 7;
                // Negative when the run's first byte was never taken or has too few bytes before
                // it; the head is then empty.
                int headAt = at.GetValueOrDefault(run[0], -1) - body;
                int[] head = headAt >= 0 ? Enumerable.Range(headAt, body).Select(x => (int)bytes[taken[x]].Value).ToArray() : [];
                int trailAt = at.GetValueOrDefault(run[^1], -1) + 1;
                int filler = -1, check = -1;
                if (trailAt > 0 && trailAt < taken.Count)
                {
                    // In a chained block the first byte after the data gives a filler count n, and
                    // the check byte comes n places later, 256 when n is 0. n = 3 with trailAt 500
                    // puts the check at 504.
                    if (chained) { filler = trailAt; int n = bytes[taken[trailAt]].Value; int c = trailAt + 1 + (n == 0 ? 256 : n); if (c < taken.Count) check = c; }
                    else check = trailAt;
                }
                pieces.Add(new(chained, headAt >= 0 ? taken[headAt] : run[0], head, stores[i].Address, run,
                    filler >= 0 ? taken[filler] : -1, check >= 0 ? taken[check] : -1, Math.Max(headAt, 0), check >= 0 ? check : Math.Max(trailAt - 1, 0)));
                i = j;
            }
            // The bytes read after each run up to the next one's header: a repeated byte (or its complement) just before
            // the next header is left out, and so is what follows a run of a sync byte ending in its complement.
            for (int i = 0; i < pieces.Count; i++)
            {
                var p = pieces[i];
                int nextHeader = i + 1 < pieces.Count ? pieces[i + 1].HeaderAt : taken.Count;
                // Strips a tail of bytes equal to the one just before the next header, or to its
                // complement. With 12 AA AA 55 before the header it strips 55, AA and AA and stops
                // at 12.
                if (i + 1 < pieces.Count && nextHeader - 1 > p.EndAt)
                {
                    int at8 = bytes[taken[nextHeader - 1]].Value;
                    while (nextHeader - 1 > p.EndAt + 0) { int v = bytes[taken[nextHeader - 1]].Value; if (v != at8 && v != (at8 ^ 255)) break; nextHeader--; }
                }
                // The sync values to look for: the byte before this piece's head, and for a
                // chained block the first head byte.
                var read = new List<int>();
                if (p.Header > 0) read.Add(bytes[p.Header - 1].Value);
                if (p.Chained && p.Head.Length > 0) read.Add(p.Head[0]);
                // The trail is cut where a run of a sync value ends in its complement.
                for (int x = p.EndAt + 1; x < nextHeader; x++)
                {
                    int v = bytes[taken[x]].Value;
                    if (!read.Contains(v)) continue;
                    int y = x;
                    while (y < nextHeader && bytes[taken[y]].Value == v) y++;
                    if (y < nextHeader && bytes[taken[y]].Value == (v ^ 255)) { nextHeader = x; break; }
                }
                if (nextHeader > p.EndAt + 1) pieces[i] = p with { Trail = taken.Skip(p.EndAt + 1).Take(nextHeader - p.EndAt - 1).ToList() };
            }
            return pieces;
        }

        void Make()
        {
            // Nothing is built when no stores formed pieces or no byte ever reached the ring.
            if (Pieces() is not { Count: > 0 } pieces || limit == 0) return;
            // The latch counts cycles, so dividing by cycles per microsecond gives µs: 400 cycles
            // at 1,000,000 Hz is 400 µs.
            double limitMicro = limit / (m.Clock / 1000000);
            double[] micro = waves.Micro;
            var inWaves = new HashSet<int>(measured);
            // The measured waves, short and long by the limit, leaving out the long gaps.
            var longs = new List<double>();
            var shorts = new List<double>();
            foreach (int e in measured)
            {
                // Skips edges outside the wave list and waves of 6720 µs or more.
                if (e < 0 || e >= micro.Length || micro[e] >= 6720) continue;
                (micro[e] < limitMicro ? shorts : longs).Add(micro[e]);
            }
            // An average stays 0 when its side had no waves, and that turns off the matching doubt
            // test in BlockOf.
            double s = shorts.Count > 0 ? shorts.Average() : 0;
            double l = longs.Count > 0 ? longs.Average() : 0;

            // A piece that goes on at the address where a run of the same kind and header byte ended joins that run;
            // a change of kind or header byte starts the search afresh.
            var runs = new List<(int Address, List<byte> Bytes, List<TapeBlock> Blocks, List<Piece> Parts)>();
            var beforeIt = new List<int>();                          // the indices in runs of the current group's runs
            (bool Chained, int Header)? group = null;
            // The first block's leader may begin at the first measured edge.
            int last = measured.Count > 0 ? Math.Max(0, measured[0]) : 0;
            for (int k = 0; k < pieces.Count; k++)
            {
                var p = pieces[k];
                // Each block's trailer may run only up to where the next piece's data starts.
                int fill = k + 1 < pieces.Count ? BlockAt(pieces[k + 1].Header) : micro.Length;
                var block = BlockOf(p, last, fill, BlockAt, inWaves, limitMicro, s, l);
                last = block.TrailerEnd; Blocks.Add(block);
                int h = p.Header > 0 ? bytes[p.Header - 1].Value : -1;
                // Chained pieces group together whatever their sync byte; unchained pieces group
                // by their sync byte.
                var g = (p.Chained, p.Chained ? 0 : h);
                if (group != g) { group = g; beforeIt.Clear(); }
                // A piece joins a run of its group whose end meets its start, modulo 64 KB: a run
                // at $C000 holding 256 bytes ends at $C100, so a piece at $C100 joins it.
                int hit = beforeIt.FindIndex(i => (runs[i].Address + runs[i].Bytes.Count & 0xffff) == p.Start);
                var values = p.Data.Select(i => bytes[i].Value).ToList();
                if (hit >= 0)
                {
                    var r = runs[beforeIt[hit]];
                    r.Bytes.AddRange(values);
                    r.Blocks.Add(block);
                    r.Parts.Add(p);
                }
                else
                {
                    runs.Add(((int)p.Start, values, new() { block }, new() { p }));
                    beforeIt.Add(runs.Count - 1);
                }
            }
            // Every file from this play takes the boot header's name.
            string name = Petscii.ScreenToUnicode(CbmPrint.Found(ScreenMachine.C64, boot.Name)).TrimEnd();

            for (int k = 0; k < runs.Count; k++)
            {
                var (address, content, blocks, parts) = runs[k];
                var notes = new List<string>();
                if (k == 0)
                {
                    notes.Add($"Played from {Cyberload.Clock(waves, boot.Start)} on a C64 started with KERNAL {C64Roms.PartOf(roms.Kernal) ?? "(not a copy known here)"}"
                        + $" and BASIC {C64Roms.PartOf(roms.Basic) ?? "(not a copy known here)"}: Shift and RUN/STOP pressed, PLAY down");
                    if (given is not null) notes.Add("The C64's own LOAD did not get the program and the loader whole from this tape when played;"
                        + " played again, each LOAD from tape was given the file the ROM loader read whole, as LOAD leaves it,"
                        + " and the tape wound past it: " + string.Join(", ", givenFiles.Select(f =>
                            $"\"{f.PlainName.TrimEnd()}\" at " + Cyberload.Clock(waves, f.FirstWave))));
                }
                var first = parts[0];
                string from = !first.Chained ? $"the file loader, called with sync ${(first.Header > 0 ? bytes[first.Header - 1].Value : 0):X2}"
                    : $"the chained loader: sync ${(first.Header > 0 ? bytes[first.Header - 1].Value : 0):X2}, each block naming the next block's sync byte";
                notes.Add($"{LoaderReading.Range(address, content.Count)}, {blocks.Count:N0} block{(blocks.Count == 1 ? "" : "s")} by {from}; timer A from ${limit:X4}, {limitMicro:F0} µs: a longer wave is a 1");

                // What the loader went on to read after the run.
                var tail = parts[^1];
                var extra = tail.Trail.Select(i => bytes[i].Value).ToList();
                // For a good chained run, the first two bytes read after it are taken as an
                // address, low byte first.
                if (tail.Chained && extra.Count >= 2 && blocks[^1].Good)
                {
                    notes.Add($"After its last block the loader went on at ${extra[0] | extra[1] << 8:X4}");
                    extra = extra[2..];
                }
                else if (!tail.Chained && tail.Head.Length == 7)
                {
                    // For an unchained file, head bytes 5 and 6 form the address to go on at, low
                    // byte first.
                    int resume = tail.Head[5] | tail.Head[6] << 8;
                    notes.Add(resume == 0 ? "The file's header gives no address to go on at: the loader returns"
                        : $"The file's header gives ${resume:X4}, where the loader goes after the last block");
                }
                if (extra.Count > 0) notes.Add($"Then the program took {extra.Count:N0} byte{(extra.Count == 1 ? "" : "s")} more from the tape: {string.Join(" ", extra.Take(16).Select(x => x.ToString("X2")))}{(extra.Count > 16 ? " …" : "")}");

                var faults = blocks.SelectMany(b => b.Faults).ToList();
                if (faults.Count > 0) notes.Add(string.Join("; ", faults.Take(4)) + (faults.Count > 4 ? $"; {faults.Count - 4:N0} more" : ""));
                // The stop reason and the character ROM count go with the last file only.
                if (k == runs.Count - 1)
                {
                    notes.Add(stopped);
                    if (m.CharacterRomReads > 0) notes.Add($"The program read the character ROM {m.CharacterRomReads:N0} times; it is not loaded here, and each read gave 0");
                }
                // A single bad block leaves the file without content.
                bool good = blocks.All(b => b.Good);
                Files.Add(new()
                {
                    Loader = Loader, Type = TapeFileType.NonRelocatable, Header = [],
                    Data = blocks.Select(b => new[] { b }).ToList(),
                    NameBytes = LoaderReading.Name((name.Length > 12 ? name[..12] : name) + " " + (k + 1)),
                    Start = address, End = address + content.Count,
                    Content = good ? content.ToArray() : null, ContentGood = good,
                    Notes = notes, FirstWave = blocks.Min(b => b.LeaderWave), EndWave = blocks.Max(b => b.TrailerEnd),
                });
            }

            // The edge seven measured waves before the one a byte's reading begins at.
            int BlockAt(int b)
            {
                int i = measured.BinarySearch(bytes[b].Edge);
                // When the edge is not in measured, ~i - 1 is the last measured edge before it.
                if (i < 0) i = ~i - 1;
                return i < 7 ? Math.Max(0, bytes[b].Edge - 7) : measured[i - 7];
            }
        }

        TapeBlock BlockOf(Piece p, int leadFrom, int nextData, Func<int, int> first, HashSet<int> measuredSet, double limitMicro, double s, double l)
        {
            double[] micro = waves.Micro;
            byte[] stored = p.Data.Select(i => bytes[i].Value).ToArray();

            // The data ends after the last byte read for the block; the trailer runs on up to the next long gap, when that
            // comes before the next block.
            var trail = p.Trail;
            // The block's data ends with its last trail byte, else its check byte, else its last
            // data byte.
            int after = trail.Count > 0 ? trail[^1] : (p.Check < 0 ? p.Data[^1] : p.Check);
            int dataEnd = Math.Min(bytes[after].Edge + 1, micro.Length);
            int end = dataEnd;
            while (end < Math.Min(nextData, micro.Length) && micro[end] < 6720) end++;
            // A trailer that finds no long gap before the next block shrinks back to the data's
            // end.
            if (end >= nextData) end = dataEnd;
            int dataFrom = first(p.Header);
            int from = Math.Min(Math.Max(leadFrom, 0), dataFrom);
            // The leader starts where the previous trailer ended, but no earlier than just after
            // the last long gap before the data.
            for (int k = dataFrom - 1; k >= from; k--) if (micro[k] >= 6720) { from = k + 1; break; }

            var notes = new List<string>();
            string where = LoaderReading.Range(p.Start, stored.Length);
            int check = p.Check < 0 ? -1 : bytes[p.Check].Value;
            // XOR of all stored bytes: 01 02 03 gives 00.
            int calc = 0; foreach (byte x in stored) calc ^= x;
            // A chained block whose second head byte is 0 holds 64 bytes; every other block holds
            // 256.
            int expected = p.Chained ? (p.Head is { Length: >= 2 } h && h[1] == 0 ? 64 : 256) : 256;
            bool whole = stored.Length == expected && p.Head.Length > 0;
            if (!whole) notes.Add($"{where}: {stored.Length:N0} bytes stored, not a whole block");
            if (check < 0) notes.Add(where + ": the tape ended before the check byte");
            else if (check != calc) notes.Add($"{where}: the check byte is ${check:X2}; the bytes exclusive-ored give ${calc:X2}");

            // Measured waves in the data that are close to the limit, or far from the average short or long wave.
            var doubtful = new List<int>();
            for (int i = dataFrom; i < dataEnd; i++)
            {
                if (!measuredSet.Contains(i)) continue;
                double d = micro[i];
                // The tests run in order and the first match wins: with a 400 µs limit, any wave
                // from 360 to 440 µs is doubtful.
                string? why = Math.Abs(d - limitMicro) <= limitMicro * 0.1 ? "within a tenth of the limit"
                    : s > 0 && d < s * 0.5 ? "shorter than half the short waves"
                    : l > 0 && d > l * 1.5 && d < 6720 ? "half again as long as the long waves" : null;
                if (why is null) continue;
                if (doubtful.Count < 4) notes.Add($"{where}: a wave of {d:F0} µs at pulse {waves.Pulse[i]:N0}, {why}");
                doubtful.Add(i);
            }
            if (doubtful.Count > 4) notes.Add($"{doubtful.Count - 4:N0} more doubtful waves in {where}");

            var reading = new byte[Math.Max(0, end - from)];
            // A measured wave longer than the limit is 3, any other measured wave is 1, and waves
            // never measured stay 0.
            for (int i = from; i < end; i++) if (measuredSet.Contains(i)) reading[i - from] = micro[i] > limitMicro ? (byte)3 : (byte)1;
            bool good = check >= 0 && whole && check == calc;
            return new()
            {
                Loader = Loader, Copy = 0, LeaderWave = from, DataWave = dataFrom, EndWave = dataEnd, TrailerEnd = end, LeaderWaves = dataFrom - from,
                Bytes = stored, BadBytes = [], Checksum = (byte)Math.Max(check, 0), ChecksumBad = !good || check != calc,
                ChecksumRead = check >= 0 && whole, CountdownWhole = whole, EndMarker = false, RanToEnd = whole,
                Faults = notes, FaultWaves = doubtful, Means = [s, 0, l], Losses = [],
                Start = p.Start, ReadAs = reading, Limit = limit,
            };
        }
    }
}
