/*
 * Recognises a cassette boot program by 6502 code signatures in ROM-loaded files, then reads the
 * pages its loader pulls from the waves that follow. Find picks good CBM files in tape order, and
 * BootIn matches the signatures and pulls loader constants and per-call check flags into a Boot.
 * For each Boot, a Player turns waves into bits, bytes and zero runs. Load runs once per loader
 * call, driving a state machine over page headers and 16-byte sectors, and returns a block plus a
 * factory for its file. Find then cuts each block's trailer at the next block's leader.
 */
namespace MediaAnalyzer.Tapes;

public static class Elite
{
    private const int Margin = 31;
    /// <summary>
    /// Cycles taken off a wave's time before Boot.Read wraps it into the timer period; times below
    /// this count as zero elapsed.
    /// </summary>
    private const int After = 26;

    /// <summary>
    /// Hex patterns with ?? wildcards, located through Cyberload.Find. BootIn rejects a file unless
    /// every pattern except Flag matches. It reads constants at fixed offsets into the Wave,
    /// ByteRead, Preamble, Header, Sector and NextPage matches; RunRead and Sixteen only need to be
    /// present.
    /// </summary>
    private const string Wave =
        "A9 10 2C 0D DC F0 FB CE 0F DC AE 07 DC AC 06 DC A9 ?? 8D 06 DC A9 ?? 8D 07 DC EE 0F DC 8A 30 03 A2 ?? 60 A2 ?? 60";

    private const string ByteRead =
        "B0 07 20 ?? ?? E0 ?? 90 F9 A9 08 85 ?? 20 ?? ?? E0 ?? 66 ?? C6 ?? D0 F5 A5 ?? 60";

    private const string RunRead = "20 ?? ?? E0 ?? B0 F9 A9 00 85 ?? E6 ?? 20 ?? ?? E0 ?? 90 F7 A5 ?? 60";

    private const string Start =
        "A9 00 20 ?? ?? A2 02 8E 0D DC CA 8E 0F DC CA 86 ?? 86 ?? 86 ?? 20 ?? ?? C6 ?? D0 F9";

    private const string Preamble =
        "18 20 ?? ?? C9 ?? D0 F8 18 20 ?? ?? C9 ?? D0 F8 18 20 ?? ?? C9 ?? F0 F8 85";

    private const string Header = "20 ?? ?? C9 ?? 90 F9 20 ?? ?? C9 ?? D0 F2";

    private const string Sector = "20 ?? ?? C9 ?? 90 ?? C9 ?? B0";

    private const string Sixteen = "C9 10 B0 ?? 85 ?? 85 ?? E6 ?? 0A 0A 0A 0A";

    private const string Flag = "A2 0F A9 00 24 ?? 10 06";

    private const string NextPage = "24 ?? 10 09 E6 ?? C6 ?? F0 ?? 4C ?? ?? 4C";

    private const string NewPage = "20 ?? ?? D0 ?? 85 ?? 20 ?? ?? 30 04";

    public static readonly TapeLoader Loader = new("Elite Loader", "C64");

    /// <summary>
    /// Blocks and Files are filled in step, so each file belongs to the block at the same index.
    /// </summary>
    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    /// <summary>
    /// Constants from one boot file. Lead and Sync are the leader and sync byte values, HeadRun and
    /// SectorRun the minimum zero runs before a header or sector, and Head the header marker.
    /// PageEnd is the run length that closes a page, Entry the SYS address and Loader the loader
    /// routine's address. Astray is a reported jump address or -1, and Checked holds one flag per
    /// loader call.
    /// </summary>
    private sealed record Boot(int Latch, int Lead, int Sync, int HeadRun, int Head, int SectorRun, int PageEnd,
                               int Entry, int Loader, int Astray, bool Flagged, List<bool> Checked, TapeFile File)
    {
        /// <summary>
        /// Decides an ambiguous wave from its time: elapsed cycles, less After, wrap at Latch + 1,
        /// and the bit is 1 once the remaining count is below 32768. With Latch 36864, a wave at
        /// 1026 cycles leaves 35864 and gives 0; one at 5026 leaves 31864 and gives 1.
        /// </summary>
        public int Read(double cycles)
        {
            var elapsed = Math.Max(0, (long)cycles - After) % (Latch + 1);
            return Latch - elapsed < 32768 ? 1 : 0;
        }
    }

    /// <summary>
    /// Returns empty lists when no CBM file carries the loader. Each boot's loads start where its
    /// boot file's waves end, and reading stops at the point reading.Limit gives.
    /// </summary>
    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock, IReadOnlyList<TapeBlock> taken,
                              CancellationToken token = default)
    {
        var result = new Result([], []);
        // Ordering by FirstWave makes index i in BootIn mean the files up to that point on tape.
        var cbm = files.Where(f => f.Loader == RomProfile.Cbm && f.ContentGood && f.Content != null)
                       .OrderBy(f => f.FirstWave)
                       .ToList();
        var boots = Enumerable.Range(0, cbm.Count).Select(i => BootIn(cbm, i)).OfType<Boot>().ToList();
        if (boots.Count == 0)
            return result;

        var reading = new LoaderReading(waves, c64Clock, taken, Loader);
        foreach (var boot in boots)
        {
            var start = boot.File.EndWave;
            if (reading.Skip(ref start))
                continue;

            var from = reading.Limit(start);
            // A null result leaves no thresholds to decode with, so the boot is dropped.
            var bits = WaveBits.Of(waves, start, from, 0);
            if (bits is null)
                continue;

            var player = new Player(waves, start, from, bits.Short, bits.Long, c64Clock, boot, token);

            var loaded = new List<(TapeBlock block, Func<TapeBlock, TapeFile> file)>();
            // One Load per call found by Walk. A call yielding no block ends the list, and a call
            // reporting last is kept, then stops the list.
            for (var call = 0; call < boot.Checked.Count; call++)
            {
                var (block, file, last) = Load(player, boot, call + 1, c64Clock);
                if (block is null || file is null)
                    break;

                loaded.Add((block, file));
                if (last)
                    break;
            }

            // Blocks are finished only after all calls are read, so a trailer running into the
            // next leader can be cut there. With leader 1000, trailer end 2100 and next leader
            // 1800, TrailerEnd becomes 1800 and the first 800 ReadAs entries are kept.
            for (var call = 0; call < loaded.Count; call++)
            {
                var (block, file) = loaded[call];
                if (call + 1 < loaded.Count && block.TrailerEnd > loaded[call + 1].block.LeaderWave)
                    block = block with { TrailerEnd = loaded[call + 1].block.LeaderWave, ReadAs = block.ReadAs[..(loaded[call + 1].block.LeaderWave - block.LeaderWave)] };
                result.Blocks.Add(block);
                // The file is built from the possibly trimmed block, which is why Load returns a
                // factory rather than a file.
                result.Files.Add(file(block));
            }
        }

        return result;
    }

    /// <summary>
    /// Returns null unless every required signature is present, the run bytes are consistent, an
    /// entry address is found and Walk reaches at least one loader call from it.
    /// </summary>
    private static Boot? BootIn(List<TapeFile> cbm, int i)
    {
        var f = cbm[i];
        var c = f.Content!;
        if (Find(c, Wave) is not { } bt || Find(c, ByteRead) is not { } by || Find(c, RunRead) is null
            || Find(c, Start) is not { } st || Find(c, Preamble) is not { } pa || Find(c, Header) is not { } head
            || Find(c, Sector) is not { } sec || Find(c, Sixteen) is null
            || Find(c, NextPage) is not { } np || Find(c, NewPage) is not { } newPage)
            return null;

        // Rejects a match unless the byte at offset 36 of Wave is below, and the byte at offset 33
        // is at least, the bytes at offsets 6 and 17 of ByteRead. It also rejects a match whose
        // two preamble compare bytes differ.
        var astray = c[bt + 33];
        var head_run = c[bt + 36];
        if (head_run >= c[by + 6] || c[by + 6] > astray || head_run >= c[by + 17] || c[by + 17] > astray
            || c[pa + 13] != c[pa + 21])
            return null;

        // A 64K image of this and every earlier CBM file that fits, later files overwriting
        // earlier ones, so Walk sees the code as it stands after these loads. first records
        // whether any of them covers addresses 770 and 771.
        var m = new byte[65536];
        var first = false;
        for (var k = 0; k <= i; k++)
        {
            var g = cbm[k];
            if (g.Start >= 0 && g.Start + g.Content.Length <= 65536)
            {
                g.Content.CopyTo(m, g.Start);
                if (g.Start <= 770 && g.Start + g.Content.Length >= 772)
                    first = true;
            }
        }

        // the BASIC line's SYS, which is where the machine code starts
        var sys = -1;
        // Only a file loaded at 2049 is searched for a 0x9e byte. Spaces after it are skipped and
        // decimal digits parsed, so 0x9e, space, '2','0','6','1' gives 2061; no digits leave sys
        // at -1.
        var sysAt = f.Start == 2049 ? Array.IndexOf(c, (byte)0x9e) : -1;
        if (sysAt >= 0)
        {
            var p = sysAt + 1;
            while (p < c.Length && c[p] == 32)
                p++;
            if (p < c.Length && c[p] is >= 48 and <= 57)
            {
                sys = 0;
                while (p < c.Length && c[p] is >= 48 and <= 57)
                    sys = sys * 10 + (c[p++] - 48);
            }
        }
        // Without a SYS, the entry is the little-endian word at 770–771 of the image, used only if
        // a loaded file covered those addresses.
        if (sys < 0 && first)
            sys = m[770] | m[771] << 8;
        if (sys < 0)
            return null;

        // Run-time address of the Start match; Walk compares JSR targets against it.
        var loaderPc = f.Start + st;

        var n = Find(c, Flag);
        // The byte at offset 5 of the Flag match is the zero-page location Walk tracks. With no
        // match, left is -1 and every call counts as checked.
        var left = n is null ? -1 : c[n.Value + 5];

        var checks = new Walk(m, loaderPc, left).From(sys);
        if (checks is null or { Count: 0 })
            return null;

        // The word at offsets 11 and 12 of the NextPage match becomes Astray, unless it equals the
        // NewPage match's address, which gives -1.
        var low = c[np + 11] | c[np + 12] << 8;
        var right = low == f.Start + newPage ? -1 : low;
        return new(c[bt + 17] | c[bt + 22] << 8, c[pa + 5], c[pa + 13], c[head + 4], c[head + 11], c[sec + 4],
            c[sec + 8], sys, loaderPc, right, left >= 0, checks, f);
    }

    /// <summary>
    /// Steps through a small subset of 6502 instructions from the entry, tracking A, and in x the
    /// value stored at the flag location. For each loader JSR it lists whether that flag's bit 7 is
    /// set. An unknown opcode, an unknown flag value at a call or too long a path fails the whole
    /// walk.
    /// </summary>
    private sealed class Walk(byte[] m, int loader, int flag)
    {
        private byte[] cs = m;
        private int loaderPc = loader;
        private int flagAt = flag;
        private readonly List<bool> calls = [];
        private int? a, x;

        public List<bool>? From(int entry) => Run(entry, 0) ? calls : null;

        private bool Run(int pc, int depth)
        {
            // 200 steps bound each level, so a loop with no known exit fails instead of spinning.
            for (var step = 0; step < 200; step++)
            {
                // Three bytes are required at every pc, even for one-byte opcodes, so abs can
                // always be read.
                if (pc < 0 || pc + 3 > cs.Length) return false;
                var op = cs[pc];
                var lo = cs[pc + 1];
                var abs = cs[pc + 1] | cs[pc + 2] << 8;
                switch (op)
                {
                    case 0x18 or 0x38 or 0x58 or 0x78 or 0xea: pc += 1; break;                         // clc / sec / cli / sei / nop
                    case 0xa9: a = lo; pc += 2; break;                                                 // lda #lo
                    case 0x29: a = a is { } ai ? ai & lo : null; pc += 2; break;                       // and #lo
                    case 0x09: a = a is { } bi ? bi | lo : null; pc += 2; break;                       // ora #lo
                    case 0xa5: a = lo == flagAt ? x : null; pc += 2; break;                            // lda <flag
                    case 0xad: a = null; pc += 3; break;                                               // lda abs
                    case 0x84 or 0x86 or 0xa0 or 0xa2: pc += 2; break;                                 // sty/stx <zp, ldy/ldx #lo
                    case 0x8c or 0x8d or 0x8e: pc += 3; break;                                         // sty/sta/stx abs
                    case 0x85:
                        if (lo == flagAt && a is null) return false;                             // sta <flag with a the follower cannot see
                        if (lo == flagAt) x = a;
                        pc += 2; break;
                    // Increments and decrements of the flag keep x at 8 bits: 0xff + 1 gives 0.
                    case 0xe6: if (lo == flagAt) x = x is { } xu ? xu + 1 & 0xff : null; pc += 2; break;
                    case 0xc6: if (lo == flagAt) x = x is { } xv ? xv - 1 & 0xff : null; pc += 2; break;
                    case 0x20:                                                                         // jsr
                        // A JSR to the loader records one call: checked when there is no flag
                        // location, else when bit 7 of the tracked flag is set (0x80 true, 0x7f
                        // false). Other JSRs are followed only from the top level, and only into
                        // routines that Calls shows reaching the loader; the rest are stepped
                        // over.
                        if (abs == loaderPc)
                        {
                            if (flagAt < 0) calls.Add(true);
                            else if (x is { } xs) calls.Add((xs & 0x80) != 0);
                            else return false;
                        }
                        else if (depth == 0 && Calls(abs) && !Run(abs, 1)) return false;
                        pc += 3; break;
                    // RTS ends a followed subroutine successfully but not the entry path; JMP ends
                    // only the entry path.
                    case 0x60: return depth > 0;
                    case 0x4c: return depth == 0;
                    default: return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans up to 64 straight-line instructions for a JSR to the loader, with the same opcode
        /// set as Run, and gives up at the first opcode outside it.
        /// </summary>
        private bool Calls(int pc)
        {
            for (var step = 0; step < 64 && pc >= 0 && pc + 3 <= cs.Length; step++)
            {
                var op = cs[pc];
                if (op == 0x20 && (cs[pc + 1] | cs[pc + 2] << 8) == loaderPc) return true;
                var n = op is 0x18 or 0x38 or 0x58 or 0x78 or 0xea ? 1
                      : op is 0x09 or 0x29 or 0x84 or 0x85 or 0x86 or 0xa0 or 0xa2 or 0xa5 or 0xa9 or 0xc6 or 0xe6 ? 2
                      : op is 0x20 or 0x8c or 0x8d or 0x8e or 0xad ? 3 : 0;
                if (n == 0) return false;
                pc += n;
            }
            return false;
        }
    }

    /// <summary>
    /// Wraps WaveBits for one boot. R advances through the waves, ambiguous waves go to Boot.Read,
    /// and Odd gathers the odd-wave positions R reports. End is thrown at the limit, which Load
    /// uses to unwind its loops.
    /// </summary>
    private sealed class Player(Waves waves, int from, int limit, double s, double l, double c64Clock, Boot boot,
                                CancellationToken token)
    {
        private Waves wv = waves;
        private int cap = limit;
        private double clock = c64Clock;
        private Boot b = boot;
        private CancellationToken ct = token;

        public readonly WaveBits R = WaveBits.With(waves, from, limit, 0, s, l);
        public int At => R.At;
        public Waves Waves => wv;
        public readonly List<int> Odd = [];
        private int last = -1;
        private int count;

        public int Wave()
        {
            // Cancellation is polled once every 65536 waves rather than on each.
            if ((++count & 0xffff) == 0)
                ct.ThrowIfCancellationRequested();
            if (R.At >= cap)
                throw new End();
            var bit = R.Bit();
            // A negative bit means WaveBits could not classify the wave. Its Micro value times the
            // clock goes to the boot's timer model, and the wave is skipped by hand.
            if (bit < 0)
            {
                bit = b.Read(wv.Micro[R.At] * clock);
                R.Skip();
            }
            // Only back-to-back repeats are filtered, so a position seen earlier can be added
            // again later.
            if (R.Odd >= 0 && R.Odd != last)
                Odd.Add(last = R.Odd);
            return bit;
        }

        /// <summary>
        /// Unless started, skips zero bits up to a 1 start bit, then reads eight bits, least
        /// significant first: 1,0,0,0,0,0,1,0 gives 65. Load passes true after Run, which has
        /// already consumed that 1.
        /// </summary>
        public int Byte(bool started)
        {
            if (!started)
                while (Wave() == 0) { }
            int value = 0;
            for (var i = 0; i < 8; i++)
                value |= Wave() << i;
            return value;
        }

        /// <summary>
        /// Skips ones, then counts zeros, consuming the 1 that ends them: 1,1,0,0,0,1 gives 3.
        /// Counts wrap at 256.
        /// </summary>
        public int Run()
        {
            while (Wave() == 1) { }
            var n = 1;
            while (Wave() == 0) n++;
            return n & 0xff;
        }

        public sealed class End : Exception;
    }

    /// <summary>
    /// Turns Cyberload.Find's negative not-found result into null.
    /// </summary>
    private static int? Find(byte[] c, string pattern) =>
        Cyberload.Find(c, 0, c.Length, pattern) is >= 0 and var at ? at : null;

    /// <summary>
    /// Reads the pages of one loader call; check decides whether missing sectors stop the load. The
    /// block is null only if the waves end before the page count, and last is true when a fault
    /// ended the load.
    /// </summary>
    private static (TapeBlock? block, Func<TapeBlock, TapeFile>? file, bool last) Load(Player p, Boot boot, int call, double c64Clock)
    {
        var check = boot.Checked[call - 1];
        var table = new int[16];
        var pages = new List<int>();
        var bySector = new Dictionary<int, byte[]>();
        var missing = new Dictionary<int, SortedSet<int>>();
        int leader, dataStart, end, tables = 0, soft = 0, page_;
        string? fault = null;
        string[] lines;
        string name;

        try
        {
            // The first 256 waves are discarded before the leader is sought.
            for (var i = 0; i < 256; i++) p.Wave();
            // leader is taken before each attempt, so it ends at the start of the first byte equal
            // to Lead.
            do { leader = p.At; } while (p.Byte(false) != boot.Lead);
            do { } while (p.Byte(false) != boot.Sync);
            int b;
            // Any number of Sync bytes may repeat; the first other byte is the page count.
            while ((b = p.Byte(false)) == boot.Sync) { }
            page_ = b;
            dataStart = p.At;
        }
        catch (Player.End)
        {
            return (null, null, true);
        }

        // header counts pages still to load, left is the current page and sixteenth the next
        // expected sector. odd is the index after the sector just handled, and repeated is true
        // while the page's second copy is read.
        int header = page_, left = -1, sixteenth = 0, odd;
        var repeated = false;
        string? why = "run";
        try
        {
            // State machine: run waits for a long zero run, header reads the marker and page
            // number, and sector reads runs and 16-byte sectors.
            while (true)
                if (why == "run")
                {
                    if (p.Run() < boot.HeadRun) continue;
                    why = "header";
                }
                else if (why == "header")
                {
                    if (p.Byte(true) != boot.Head)
                    {
                        why = "run";
                        continue;
                    }
                    sixteenth = 0;
                    var got = p.Byte(false);
                    // A header naming the current page again starts its repeat copy. A new page
                    // first requires, when checking, that every sector of the old one arrived.
                    if (got == left)
                    {
                        repeated = true;
                        tables++;
                    }
                    else
                    {
                        if (left >= 0) RecordMissing(left);
                        if (Outstanding() != 0)
                        {
                            fault = $"Page ${left:X2} is left without every sector; the loader stops with its load error";
                            break;
                        }
                        left = got;
                        repeated = false;
                        // 255 marks a sector not yet received; a good sector sets its entry to 0.
                        Array.Fill(table, 255);
                        pages.Add(left);
                    }
                    why = "sector";
                }
                else if (why == "sector")
                {
                    var r = p.Run();
                    if (r < boot.SectorRun)
                        continue;
                    // A run of PageEnd or more closes the page, and counts a page off only on the
                    // repeat copy.
                    if (r >= boot.PageEnd)
                    {
                        if (repeated) header = header - 1 & 0xff;
                        why = "header";
                        continue;
                    }
                    var index = p.Byte(false);
                    // An index below the expected one is summed, but its data is not stored. A
                    // good sum there advances to the next page on the repeat copy, or marks the
                    // copy as repeated otherwise.
                    if (index < sixteenth)
                    {
                        var restart = index;
                        var sum = index;
                        // The sum is the index plus all 16 bytes modulo 256: index 3 with sixteen
                        // bytes of 0x10 gives (3 + 256) & 0xff = 3.
                        for (var s = 0; s < 16; s++) sum = sum + p.Byte(false) & 0xff;
                        if (p.Byte(false) != sum) { sixteenth++; odd = sixteenth; }
                        else
                        {
                            sixteenth = restart + 1;
                            if (repeated)
                            {
                                RecordMissing(left);
                                if (boot.Astray >= 0)
                                {
                                    fault = $"The loader jumps to ${boot.Astray:X4} here, outside itself, and the load goes no further";
                                    break;
                                }
                                // Otherwise the next page follows on; the countdown reaching zero
                                // ends the load, cleanly only if nothing is outstanding.
                                left = left + 1 & 0xff;
                                header = header - 1 & 0xff;
                                if (header == 0)
                                {
                                    if (Outstanding() == 0) break;
                                    fault = $"Page ${left - 1 & 0xff:X2} is left without every sector; the loader stops with its load error";
                                    break;
                                }
                                if (Outstanding() != 0)
                                {
                                    fault = $"Page ${left - 1 & 0xff:X2} is left without every sector; the loader stops with its load error";
                                    break;
                                }
                                repeated = false;
                                Array.Fill(table, 255);
                                pages.Add(left);
                            }
                            else
                                repeated = true;
                            continue;
                        }
                    }
                    else if (index < 16)
                    {
                        // A sector already stored is not read again; only odd advances.
                        sixteenth = index + 1; odd = index;
                        if (table[odd] == 0) odd++;
                        else
                        {
                            var sectorBytes = new byte[16];
                            var sum = index;
                            for (var s = 0; s < 16; s++) sum = sum + (sectorBytes[s] = (byte)p.Byte(false)) & 0xff;
                            odd = sixteenth;
                            if (p.Byte(false) == sum)
                            {
                                // Only a matching sum stores the sector at index × 16 of its page.
                                // soft counts sectors first got from the repeat copy.
                                table[index] = 0;
                                if (repeated) soft++;
                                if (!bySector.TryGetValue(left, out var firm)) bySector[left] = firm = new byte[256];
                                sectorBytes.CopyTo(firm, index << 4);
                            }
                        }
                    }
                    else
                        continue;
                    // After sector 15 the page is done on its repeat copy or when the call skips
                    // the check. Otherwise the load waits for the repeat, whose header carries the
                    // same page.
                    if (odd == 16)
                    {
                        if (repeated || !check)
                        {
                            if ((header = header - 1 & 0xff) != 0) { why = "run"; continue; }
                            RecordMissing(left);
                            if (Outstanding() == 0) break;
                            fault = $"Page ${left:X2} is left without every sector; the loader stops with its load error";
                            break;
                        }
                        why = "run";
                    }
                }
        }
        catch (Player.End)
        {
            // Running out of waves records what the current page lacks and always faults.
            if (left >= 0) RecordMissing(left);
            fault = "The waves end before the load does";
        }
        end = p.At;

        // Stores a page's sector indexes still at 255, or drops the entry once the page is
        // complete.
        void RecordMissing(int page)
        {
            var lost = Enumerable.Range(0, 16).Where(s => table[s] != 0).ToList();
            if (lost.Count > 0)
                missing[page] = new SortedSet<int>(lost);
            else
                missing.Remove(page);
        }

        // ORing the 0/255 entries gives nonzero when any sector is outstanding; without the check
        // nothing is.
        int Outstanding() => check ? Enumerable.Aggregate(table, 0, (x, y) => x | y) : 0;

        // In order when each page is the first plus its position, wrapping at 256, so $FF then $00
        // counts.
        var inOrder = pages.Count > 0 && Enumerable.Select(pages, (x, i) => x == (pages[0] + i & 0xff)).All(t => t);
        var bytes = new List<byte>();
        // A page with no good sector adds 256 zero bytes, keeping every later page at its offset.
        foreach (var pageValue in pages)
            bytes.AddRange(bySector.TryGetValue(pageValue, out var v) ? v : new byte[256]);

        var sectorsLost = missing.Values.Sum(v => v.Count);
        var notes = new List<string>();
        if (sectorsLost > 0)
        {
            var first = missing.First();
            notes.Add($"{sectorsLost:N0} sector{(sectorsLost == 1 ? "" : "s")} came with no copy whose sum agrees, the first page ${first.Key:X2} sector {first.Value.First()}{(check ? "" : "; the loader, called without its check, goes on")}");
        }
        if (fault != null) notes.Add(fault);
        if (!inOrder && pages.Count > 0)
            notes.Add("The pages do not follow one another: " + string.Join(" ", pages.Select(x => $"${x:X2}")));

        // First page times 256; an empty load starts at 0.
        var startAddress = pages.Count > 0 ? pages[0] << 8 : 0;
        bool clean = fault == null && inOrder;

        var bits = new LoaderReading.Bits(p.R);
        bits.Odd.AddRange(p.Odd.Where(x => x >= leader && x < end));

        int ReadLevel(double cycles) => boot.Read(cycles);
        // Flagged when sectors are missing or the load is not clean; Boot.Read is passed as the
        // level function.
        var fileBlock = new LoaderReading(p.Waves, c64Clock, [], Loader).Block(
            bits, leader, dataStart, end, bytes.ToArray(), notes, true,
            missing.Count > 0 || !clean, 0, startAddress, clean, ReadLevel, Margin, $"timer B from ${boot.Latch:X4}", int.MaxValue);

        // Names come from the boot file with trailing spaces removed, else the loader's name. The
        // file name is cut to 14 characters before the call number is appended.
        name = boot.File.PlainName.Trim().Length > 0 ? boot.File.PlainName.TrimEnd() : Loader.Name.ToUpperInvariant();
        var title = boot.File.PlainName.Trim().Length > 0 ? boot.File.PlainName.TrimEnd() : "the file";
        lines =
        [
            pages.Count > 0 ? LoaderReading.Range(startAddress, bytes.Count) : "No page",
            $"Elite Loader, in {title} at {Cyberload.Clock(p.Waves, boot.File.FirstWave)}, called from ${boot.Entry:X4}: call {call} of {boot.Checked.Count}, {(!boot.Flagged ? "a loader that always checks" : check ? "with its check" : "without its check")}; {page_} page{(page_ == 1 ? "" : "s")}, {tables} of them on the tape twice; {soft} sector{(soft == 1 ? "" : "s")} taken from a repeat",
        ];
        // A fault marks this call as the last, so Find reads no more calls for this boot.
        return (fileBlock, b =>
        {
            var file = new TapeFile
            {
                Loader = Loader,
                Type = TapeFileType.NonRelocatable,
                Data = [[b]],
                Header = [],
                NameBytes = LoaderReading.Name($"{(name.Length > 14 ? name[..14] : name)} {call}"),
                Start = startAddress,
                End = startAddress + bytes.Count,
                Content = b.Good ? b.Bytes : null,
                ContentGood = b.Good,
                Notes = LoaderReading.Notes(b, lines),
                FirstWave = b.LeaderWave,
                EndWave = b.TrailerEnd,
            };
            return file;
        }, fault != null);
    }
}
