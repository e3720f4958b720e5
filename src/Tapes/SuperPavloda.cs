/*
 * Finds Super Pavloda turbo pages on a tape and assembles them into files. Each boot file is
 * played on an emulated C64 until the loader's bit routine is about to run. The loader's timer
 * value, tables and sync bytes are then read out of the emulated RAM. Waves after that boot, up to
 * the next boot, are searched for leaders, and each leader gets a fresh Stream that turns waves
 * into bits with those tables. Read decodes one page per leader, and Files and Make group
 * consecutive pages into files and check them. Without ROMs, or on an NTSC tape, only a note is
 * returned.
 */
using System.Runtime.CompilerServices;
using MediaAnalyzer.Emulation.C64;

namespace MediaAnalyzer.Tapes;

// Super Pavloda: the boot file is played on the C64 until the loader's bit routine is reached, and the
// loader's own tables are then used to turn the waves after it into pages.
public static class SuperPavloda
{
    /// <summary>
    /// Set as Loader on every block and file built here, so results can be told apart from other
    /// loaders'.
    /// </summary>
    public static readonly TapeLoader Loader = new("Super Pavloda", "C64");

    // When a key is held during the play, for how long, and how long the motor may stay off.
    private const double KeysAt = 3, KeysFor = 0.2, MotorIdle = 20;

    // The waves a page's leader must have at least, and the slack in cycles around a wave's length.
    private const int LeadWaves = 16, Margin = 31;

    // Cycles taken off a length before it is counted in timer intervals.
    private const int Offset = 21;

    // The loader's bit routine, with its table addresses as wildcards.
    private const string BitRoutine =
        "A9 10 2C 0D DC F0 FB AD 06 DD 4A AA BD ?? ?? 8D 06 DD A9 ?? 8D 0E DD 8D 0F DD BD ?? ?? 85 ?? BD ?? ?? 85 ??";

    /// <summary>
    /// Blocks and Files gather pages and files from every boot on the tape; Notes carries the
    /// reason a boot gave nothing.
    /// </summary>
    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files,
        List<string> Notes);

    // What the loader's code reads its waves by: timer A, the tables naming the next selection, the bits
    // and how many of them each entry places, the selection it starts with, and the sync bytes.
    private sealed record Code(int TimerA, byte[] Next, byte[] Bits, byte[] Count, int StartNext,
        byte[] Sync, int At, string Where);

    // One block, with the page's file, number, the header's last page and offset.
    private sealed record Page(TapeBlock Block, int File, int Number, int LastPage, int Offset);

    /// <summary>
    /// Returns an empty Result when no file passes IsBoot; otherwise each boot is played in turn
    /// and its pages are read before the next boot is handled.
    /// </summary>
    public static Result Find(TapeImage tape, Waves waves, IReadOnlyList<TapeFile> files, C64Roms? roms,
        double c64Clock, IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        Result r = new(new(), new(), new());
        // Sorted by FirstWave so that the next entry's first wave can end the search for the
        // current boot's pages.
        List<TapeFile> boots = files.Where(IsBoot).OrderBy(f => f.FirstWave).ToList();
        if (boots.Count == 0) return r;

        // Only the first boot is named in the note, and nothing is played.
        if (roms == null)
        {
            r.Notes.Add($"Super Pavloda's boot is in the file at {Cyberload.Clock(waves, boots[0].FirstWave)}; " +
                "reading it needs the C64's KERNAL and BASIC ROMs, added in Settings, C64 ROMs");
            return r;
        }

        if (tape.Video is VideoStandard.Ntsc or VideoStandard.OldNtsc)
        {
            r.Notes.Add($"Super Pavloda's boot is in the file at {Cyberload.Clock(waves, boots[0].FirstWave)}; " +
                $"it is not played: the header names a {tape.VideoName} C64, whose video chip's timing is not modelled here");
            return r;
        }

        // Shared by all boots; its Skip, Count and Limit bound where pages may be searched for and
        // read.
        LoaderReading reading = new LoaderReading(waves, c64Clock, taken, Loader);
        for (int bootIndex = 0; bootIndex < boots.Count; bootIndex++)
        {
            TapeFile boot = boots[bootIndex];
            // Pages are searched from the end of this boot up to the first wave of the next boot,
            // or to the tape's last wave for the last boot.
            int limit = bootIndex + 1 < boots.Count ? boots[bootIndex + 1].FirstWave : waves.Count;
            (Code? code, string why) = Play(tape, waves, boot, roms, token);
            if (code == null)
            {
                r.Notes.Add($"Super Pavloda's boot at {Cyberload.Clock(waves, boot.FirstWave)} was played on " +
                    $"the C64, but its loader was not found: {why}");
                continue;
            }

            List<Page> plays = new();
            // The bound keeps LeadWaves waves available after at, which LeadIn reads without
            // further checks.
            for (int at = boot.EndWave; at + LeadWaves < Math.Min(limit, reading.Count);)
            {
                // The cancellation check runs only when at lands on a multiple of 65536.
                if (((uint)at & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
                // When Skip reports true, the loop tests again from the position Skip leaves in
                // at.
                if (reading.Skip(ref at)) continue;
                double? half = LeadIn(waves.Micro, at);
                if (half is not { } known) { at++; continue; }
                (Page? page, int next) = Read(reading, c64Clock, code, at, Math.Min(limit, reading.Limit(at)),
                    known, token);
                // A failed read resumes past the wave where reading stopped, and always at least
                // one wave further on.
                if (page == null) at = Math.Max(at + 1, next);
                else
                {
                    plays.Add(page);
                    // A page found resumes the search at its end, so its waves are not scanned
                    // again as a leader.
                    at = Math.Max(page.Block.TrailerEnd, at + 1);
                }
            }

            // Pages are grouped with this boot's Code, whose tables and sync bytes appear in each
            // file's notes.
            foreach ((TapeFile file, List<TapeBlock> pieces) in Files(waves, plays, code))
            {
                r.Files.Add(file);
                r.Blocks.AddRange(pieces);
            }
        }

        return r;
    }

    // A boot is a good standard file loaded at 806 whose start vector points into code that writes CIA2
    // timer A and reads CIA2's timer.
    private static bool IsBoot(TapeFile f) =>
        f.Loader == RomProfile.Cbm && f.ContentGood && f.Content is { Length: > 2 } data && f.Start == 806
        && (data[0] | data[1] << 8) - f.Start is var code and > 1 && code < data.Length
        && Cyberload.Find(data, code, code + 64, "8D 0E DD") is >= 0
        && Cyberload.Find(data, code, code + 128, "4D 04 DD") >= 0;

    // A leader of waves all close to one length; the result is half of it.
    private static double? LeadIn(double[] w, int k)
    {
        // Sums LeadWaves consecutive waves starting at k to get their mean.
        double e = 0;
        for (int n = 0; n < LeadWaves; n++) e += w[k + n];
        double half = e / LeadWaves;
        // 6720 is the same length Stream.Bit treats as the page's end.
        if (half >= 6720) return null;

        // Every wave must lie within LeadSpread of the mean; with a mean of 400 that is 340 to
        // 460.
        for (int n = 0; n < LeadWaves; n++) if (Math.Abs(w[k + n] - half) > half * LeadSpread) return null;

        // A leader wave counts as two halves: a mean of 400 gives 200, and Stream.Bit then reads
        // waves near 400, 600 and 800 as two, three and four halves.
        return half / 2;
    }

    private const double LeadSpread = 0.15;

    // Plays the boot on the C64 until the loader's bit routine is about to run, holding a key for a
    // moment after the start.
    private static (Code? Code, string Why) Play(TapeImage tape, Waves waves, TapeFile boot, C64Roms roms,
        CancellationToken token)
    {
        // The emulated deck is placed at the boot's first wave, so the emulated program loads the
        // boot itself.
        C64Machine c64 = new(roms, tape.Video == VideoStandard.Ntsc, tape.MachineClock, waves.Micro,
            boot.FirstWave);
        double clock = c64.Clock;
        // limit is compared with the emulated time in cycles, allowing 120 seconds more than the
        // tape's length.
        long steps = 0, limit = (long)((tape.Seconds + 120) * clock);
        do
        {
            // The cancellation check runs every 262,144 steps.
            if ((++steps & 0x3FFFF) == 0) token.ThrowIfCancellationRequested();

            double now = c64.Time / clock;
            // The two key positions are held together from 3 s to 3.2 s of emulated time and
            // released at all other times.
            bool held = now >= KeysAt && now < KeysAt + KeysFor;
            c64.Key(1, 7, held);
            c64.Key(7, 7, held);

            ushort pc = c64.Cpu.PC;
            // Checking the first two opcode bytes and that the code is outside ROM before the full
            // pattern keeps most steps cheap; the pattern must match exactly at pc.
            if (c64.Ram[pc] == 169 && c64.Ram[pc + 1 & 0xFFFF] == 0x10 && !c64.InRom(pc)
                && Cyberload.Find(c64.Ram, pc, pc, BitRoutine) == pc)
            {
                Code? code = CodeOf(c64.Ram, pc, $"played from the boot file at {Cyberload.Clock(waves, boot.FirstWave)}");
                return code is { } found
                    ? (found, "")
                    : (null, $"the bit routine at ${pc:X4} has none of the loader's other code with it");
            }

            // Step returns false when the processor jams, and the opcode that jammed it goes into
            // the note.
            if (!c64.Step())
                return (null, $"the C64 stopped at ${c64.Cpu.PC:X4} on the opcode " +
                    $"${c64.Cpu.Jammed:X2}, which halts the processor");
            // A motor left off for MotorIdle seconds ends the play, but only after the key window
            // is over.
            if (!c64.Deck.Running && c64.Time - c64.Deck.StoppedAt > MotorIdle * clock && now > KeysAt + KeysFor)
                return (null, $"the program stopped reading the tape at {Cyberload.Clock(waves, c64.Deck.Wave)}, " +
                    $"leaving the motor off for {MotorIdle:F0} s");
            if (c64.Deck.AtEnd) return (null, "the tape ran to its end");
        } while (c64.Time <= limit);
        return (null, "the tape was played for two minutes past its length");
    }

    private static Code? CodeOf(byte[] m, int at, string where)
    {
        // The three table addresses are the operands of the routine's three LDA absolute,X
        // instructions, at offsets 12, 26 and 31 of the pattern.
        int nextAt = m[at + 13] | m[at + 14] << 8, bitsAt = m[at + 27] | m[at + 28] << 8,
            countAt = m[at + 32] | m[at + 33] << 8;

        // The tables the bit routine reads, and the loader's setup, sync search and call of the routine.
        if (nextAt > 0xFFFC || bitsAt > 0xFFFC || countAt > 0xFFFC) return null;

        // LDY # sets CIA2 timer A's high byte and LDA # at offset 14 its low byte, so TimerA is
        // built from offsets 15 and 1.
        int setup = Cyberload.Find(m, 0, 0xFFFF,
            "A0 ?? 8C ?? ?? 8C 05 DD 8C 07 DD 8C 06 DD A9 ?? 8D 04 DD");
        // The CPX operand at offset 6, minus one, becomes the first sync byte; the CMP operands at
        // offsets 1 and 8 of find become the second and third.
        int list = Cyberload.Find(m, 0, 0xFFFF, "A6 ?? E8 F0 ?? E0 ?? D0");
        int find = list < 0 ? -1 : Cyberload.Find(m, list, list + 48, "C9 ?? D0 ?? 20 ?? ?? C9 ?? D0");
        int scan = Cyberload.Find(m, 0, 0xFFFF, "38 8A 65 ?? 85 ?? 8A 60");
        // Scan must be present but gives no values; a non-zero timer high byte is rejected, so
        // TimerA never exceeds 255.
        if (setup < 0 || list < 0 || find < 0 || scan < 0 || m[setup + 1] != 0) return null;

        // bA is the address of the routine's first table read, and a LDX #n then JSR to it is
        // searched for.
        int bA = at + 12;
        int call = Cyberload.Find(m, 0, 0xFFFF, $"A2 ?? 20 {bA & 0xFF:X2} {bA >> 8:X2}");
        // n picks the starting selection from the 4-entry Next table, so it must be 0 to 3.
        if (call < 0 || m[call + 1] > 3) return null;

        // Each of the three tables is taken as four bytes, one for each entry Entry can return.
        byte[] next = m.AsSpan(nextAt, 4).ToArray();
        return new(m[setup + 15] | m[setup + 1] << 8, next, m.AsSpan(bitsAt, 4).ToArray(),
            m.AsSpan(countAt, 4).ToArray(),
            next[m[call + 1]], new[] { (byte)(m[list + 6] - 1), m[find + 1], m[find + 8] }, at, where);
    }

    // One page after a leader: the sync, the file and page numbers, a header on page 0, the bytes and
    // the check byte, each sum counting every byte plus one.
    private static (Page? Page, int Next) Read(LoaderReading reading, double c64Clock, Code code, int leader,
        int limit, double half, CancellationToken token)
    {
        // Each page gets its own Stream, so the half length and selection start over from the
        // leader.
        Stream r = new(reading, c64Clock, code, leader, limit, half);
        int sum = 0;

        // Each byte read through Counted adds its value plus one to sum, modulo 256.
        int Counted()
        {
            int b = r.Byte();
            if (b >= 0) sum = (sum + b + 1) & 0xFF;
            return b;
        }

        // Bits are shifted into an 8-bit register until it equals the first sync byte; eight 1
        // bits in a row reject the page.
        int shift = 0, bits = 0;
        do
        {
            int bit = r.Bit();
            if (bit < 0) return (null, r.At + 1);
            shift = (shift << 1 | bit) & 0xFF;
            bits++;
            if (shift == 0xFF) return (null, r.At + 1);
        } while (shift != code.Sync[0]);

        // At least LeadWaves bits must come before the sync, and the leader's own waves count
        // toward that.
        if (bits < LeadWaves) return (null, r.At + 1);
        if (r.Byte() != code.Sync[1] || r.Byte() != code.Sync[2]) return (null, r.At + 1);

        int dataWave = r.At;
        List<string> faults = new();
        // From here sum covers the file and page numbers; only on page 0 is it reset again after
        // the header.
        sum = 0;
        int file = Counted(), number = Counted();
        if (file < 0 || number < 0) return (null, r.At + 1);

        int start = -1, lastPage = -1, offset = 0;
        bool headerBad = false;
        // The header on page 0 holds the load address low and high, the last page and a skip
        // count, checked against their sum together with the file and page numbers.
        if (number == 0)
        {
            int low = Counted(), high = Counted(), last = Counted(), skip = Counted();
            int headerSum = sum;
            int check = r.Byte();
            if (skip < 0 || check < 0) return (null, r.At + 1);
            // The page's data starts skip bytes into the load address: low $01, high $08, skip $10
            // gives $0811.
            start = ((low | high << 8) + skip) & 0xFFFF;
            lastPage = last;
            offset = skip;
            headerBad = check != headerSum;
            if (headerBad)
                faults.Add($"The header's check byte is ${check:X2}; its bytes' sum, each plus one, is ${headerSum:X2}");
            sum = 0;
        }

        // Page 0 holds 256 minus the skip count, so a skip of 16 leaves 240 bytes; other pages
        // have offset 0 and hold 256.
        int count = 256 - offset;
        List<byte> bytes = new(count);
        for (int n = 0; n < count; n++)
        {
            int b = Counted();
            if (b < 0) break;
            bytes.Add((byte)b);
        }

        token.ThrowIfCancellationRequested();
        bool whole = bytes.Count == count;
        int dataSum = sum;
        // The check byte is read only after a full page of bytes.
        int checksum = whole ? r.Byte() : -1;
        if (!whole) faults.Add($"The block ends after {bytes.Count:N0} of its {count:N0} bytes");
        else if (checksum < 0) faults.Add("The block ends before its check byte");
        else if (checksum != dataSum)
            faults.Add($"The check byte is ${checksum:X2}; the bytes' sum, each plus one, is ${dataSum:X2}");

        int end = r.At;
        // Both counts start at the data's first wave, so leader and sync waves never raise faults.
        int other = r.Other.Count(x => x >= dataWave);
        int odd = r.Odd.Count(x => x >= dataWave);
        if (other > 0)
            faults.Insert(0, $"{other:N0} wave{(other == 1 ? "" : "s")} the loader's own timers, " +
                $"timer A from ${code.TimerA:X4}, read as another length");
        List<int> oddWaves = r.Odd.Where(x => x >= dataWave).ToList();
        // Inserted at the front, so this fault is listed before the timer fault.
        if (odd > 0)
            faults.Insert(0, $"{odd:N0} wave{(odd == 1 ? " is" : "s are")} more than a quarter of a length off " +
                $"its own, the first at pulse {reading.Waves.Pulse[oddWaves[0]]:N0}");

        // Kinds is trimmed to the waves the stream consumed, each 1 to 3 for two to four halves.
        byte[] kinds = r.Kinds.AsSpan(0, end - leader).ToArray();
        TapeBlock block = new()
        {
            Loader = Loader, Copy = 0, LeaderWave = leader, DataWave = dataWave, EndWave = end, TrailerEnd = end,
            ReadAs = kinds, LeaderWaves = dataWave - leader, Bytes = bytes.ToArray(), BadBytes = new HashSet<int>(),
            Checksum = (byte)Math.Max(checksum, 0), ChecksumBad = headerBad || checksum >= 0 && checksum != dataSum,
            ChecksumRead = checksum >= 0, CountdownWhole = whole && checksum >= 0, EndMarker = false,
            RanToEnd = whole, Faults = faults, FaultWaves = oddWaves,
            Means = Enumerable.Range(0, 3).Select(i => r.N[i] > 0 ? r.Sum[i] / r.N[i] : 0).ToArray(),
            Losses = Array.Empty<ByteLoss>(), Start = start, Limit = -1
        };
        // end is also where Find resumes its search.
        return (new Page(block, file, number, lastPage, offset), end);
    }

    // Runs of pages of one file, each run starting at a page 0 or a change of file.
    private static IEnumerable<(TapeFile File, List<TapeBlock> Blocks)> Files(Waves waves, List<Page> blocks,
        Code code)
    {
        // A run ends before a page 0 or before a page of another file, so a page 0 always starts a
        // new file.
        for (int i = 0; i < blocks.Count; i++)
        {
            List<Page> pages = new() { blocks[i] };
            while (i + 1 < blocks.Count && blocks[i + 1].Number != 0 && blocks[i + 1].File == pages[0].File)
                pages.Add(blocks[++i]);
            yield return Make(waves, pages, code);
        }
    }

    private static (TapeFile File, List<TapeBlock> Blocks) Make(Waves waves, List<Page> pages, Code code)
    {
        Page first = pages[0];
        int file = first.File, lastPage = first.LastPage;
        List<string> notes = new();
        // Only page 0 carries the header, so LastPage is -1 and the start is unknown for any run
        // without it.
        int start = first.Number == 0 ? first.Block.Start : -1;
        // From the header: a last page of 3 and an offset of 16 give 4 × 256 − 16 = 1008 bytes;
        // otherwise the bytes actually read are summed.
        int length = lastPage >= 0 ? (lastPage + 1) * 256 - first.Offset : pages.Sum(p => p.Block.Bytes.Length);

        if (first.Number == 0)
            notes.Add(LoaderReading.Range(start, length) + $", pages 0 to {lastPage}, as the header gives it");
        else
            notes.Add($"No page 0, whose header says where the file goes: the first page here is {first.Number}");
        notes.Add($"Super Pavloda, run at ${code.At:X4}, {code.Where}: timer A ${code.TimerA:X4}, a run of 0s, " +
            $"sync ${code.Sync[0]:X2}, then ${code.Sync[1]:X2} ${code.Sync[2]:X2}; file ${file:X2}; " +
            "each check byte the sum of the bytes before it, each plus one");

        List<int> missing = new();
        List<Page> used = new(), again = new();
        int next = 0;
        // Pages 0, 1, 3, 1 with last page 3 give page 2 missing, and the second page 1 is put in
        // again because it is below next, which is 4 by then.
        foreach (Page p in pages)
        {
            if (p.Number < next || (lastPage >= 0 && p.Number > lastPage && next > lastPage))
            {
                again.Add(p);
                continue;
            }

            for (; next < p.Number; next++) missing.Add(next);
            used.Add(p);
            next = p.Number + 1;
        }

        for (; lastPage >= 0 && next <= lastPage; next++) missing.Add(next);

        if (missing.Count > 0)
            notes.Add($"Page{(missing.Count == 1 ? "" : "s")} {string.Join(", ", missing)} not found");
        foreach (Page p in again)
            notes.Add($"Page {p.Number} again at {Cyberload.Clock(waves, p.Block.LeaderWave)}, which the loader passes over");

        // At most four faulty pages are described, each with at most four faults, and the rest are
        // counted.
        List<Page> faulty = pages.Where(p => p.Block.Faults.Count > 0).ToList();
        foreach (Page p in faulty.Take(4))
            notes.Add($"Page {p.Number}: " + string.Join("; ", p.Block.Faults.Take(4)) +
                (p.Block.Faults.Count > 4 ? $"; {p.Block.Faults.Count - 4:N0} more" : ""));
        if (faulty.Count > 4) notes.Add($"{faulty.Count - 4:N0} more pages with faults");

        // Content is built only when page 0 is present, no page is missing and every used page is
        // good.
        bool good = first.Number == 0 && missing.Count == 0 && used.All(p => p.Block.Good);
        // bas is the header's load address; page n is placed at bas plus n × 256, so bas $0801
        // puts page 2 at $0A01, while page 0 keeps its own start.
        int bas = start - first.Offset;
        List<TapeBlock> blocks = pages.Select(p => p.Number != 0 && start >= 0
            ? p.Block with { Start = (bas + p.Number * 256) & 0xFFFF }
            : p.Block).ToList();

        TapeFile tapeFile = new()
        {
            Loader = Loader, Type = TapeFileType.NonRelocatable, Header = Array.Empty<TapeBlock>(),
            Data = blocks.Select(b => new[] { b }).ToList(), NameBytes = LoaderReading.Name($"${file:X2}"),
            Start = Math.Max(start, 0), End = Math.Max(start, 0) + length,
            Content = good ? used.SelectMany(p => p.Block.Bytes).ToArray() : null, ContentGood = good,
            Notes = notes, FirstWave = first.Block.LeaderWave, EndWave = pages[^1].Block.TrailerEnd
        };
        return (tapeFile, blocks);
    }

    // The waves after a leader, turned into bits by the loader's tables.
    private sealed class Stream
    {
        private readonly double machineClock;
        private readonly Code code;
        private readonly int limit;
        /// <summary>
        /// Starts from the leader's value and follows each wave that lies on a whole number of
        /// halves, by 1/64 of the difference.
        /// </summary>
        private double half;
        private readonly double[] w;
        /// <summary>
        /// One wave can place several bits, so bits not yet returned wait here.
        /// </summary>
        private readonly Queue<int> pending = new();
        /// <summary>
        /// The current selection: it starts from Code.StartNext and each wave replaces it from
        /// Code.Next.
        /// </summary>
        private int latch;
        /// <summary>
        /// Index origin for Kinds, so Kinds[0] is the leader's first wave.
        /// </summary>
        private readonly int first;

        /// <summary>
        /// The next wave to read; after a page it is the first wave not consumed.
        /// </summary>
        public int At;
        /// <summary>
        /// Odd holds waves far off a whole number of halves; Other holds waves whose measured
        /// length lands in a different entry from their nominal one.
        /// </summary>
        public readonly List<int> Odd = new(), Other = new();
        public readonly byte[] Kinds;
        /// <summary>
        /// Sum and N collect lengths per kind, two, three or four halves, for the block's means.
        /// </summary>
        public readonly double[] Sum = new double[3];
        public readonly int[] N = new int[3];

        public Stream(LoaderReading reading, double c64Clock, Code code, int from, int limit, double half)
        {
            w = reading.Waves.Micro;
            machineClock = c64Clock;
            this.code = code;
            this.limit = limit;
            this.half = half;
            latch = code.StartNext;
            first = from;
            At = from;
            Kinds = new byte[Math.Max(0, limit - from)];
        }

        // The entry a length in cycles falls in, counted in timer intervals back from the selection.
        private int Entry(double cycles, int start)
        {
            // With TimerA 99 the interval is 100 cycles: 421 cycles gives (421 − 21) / 100 = 4
            // intervals, start 9 gives i = 5, and the entry is 5 >> 1 = 2; an i below 0 or above 7
            // gives -1.
            int times = (int)Math.Floor((cycles - Offset) / (code.TimerA + 1));
            int i = start - times;
            return i >= 0 && i >> 1 <= 3 ? i >> 1 : -1;
        }

        // The next bit; '-1' is the page ending.
        public int Bit()
        {
            while (pending.Count == 0)
            {
                // The limit, or a wave of 6720 or more, ends the page.
                if (At >= limit || w[At] >= 6720) return -1;
                double wave = w[At];
                // With half 200, a wave of 560 rounds to 3 and is 40 off 600, within 50, so half
                // moves by (186.67 − 200) / 64, about −0.21.
                int decade = (int)Math.Round(wave / half);
                bool offDecade = decade < 2 || decade > 4 || Math.Abs(wave - decade * half) > half / 4;
                decade = Math.Clamp(decade, 2, 4);

                if (offDecade) Odd.Add(At);
                else half += (wave / decade - half) / 64;

                Sum[decade - 2] += wave;
                N[decade - 2]++;
                Kinds[At - first] = (byte)(decade - 1);

                // The entry is chosen from the nominal length, two timer intervals per half, not
                // from the measured wave.
                int entry = Entry(decade * 2 * (code.TimerA + 1), latch);
                if (entry < 0) return -1;

                double cycles = wave * machineClock;
                // Margin is 31 cycles either side of the measured length; the wave is only noted
                // here, and the nominal entry is still used.
                if (Entry(cycles - Margin, latch) != entry && Entry(cycles + Margin, latch) != entry)
                    Other.Add(At);

                // Count[entry] bits of Bits[entry] are queued, lowest bit first.
                for (int n = 0; n < code.Count[entry]; n++) pending.Enqueue(code.Bits[entry] >> n & 1);
                latch = code.Next[entry];
                At++;
            }

            return pending.Dequeue();
        }

        // Eight bits, most significant bit first.
        public int Byte()
        {
            // Bits are shifted in from the left; if the stream ends partway through, the bits
            // already taken are lost and -1 is returned.
            int b = 0;
            for (int i = 0; i < 8; i++)
            {
                int bit = Bit();
                if (bit < 0) return -1;
                b = (b << 1) | bit;
            }

            return b;
        }
    }
}
