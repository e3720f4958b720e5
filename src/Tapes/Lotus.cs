/*
 * Recognises a tape loader inside C64 files read by the standard ROM routine, then reads the
 * blocks that loader pulls from tape after them. ValuesOf matches the loader's interrupt, NMI and
 * wait routines by byte pattern and cross-checks the addresses their operands share. From each
 * call to the wait routine it collects one block's start and end address. Find takes the matching
 * copies in tape order, pairs each with the earlier file that calls into it, and passes the waves
 * between that copy and the next to Read. Read finds each block's lead-in, decodes its bytes and
 * records a TapeBlock and, through Make, a TapeFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MediaAnalyzer.Tapes;

public static class Lotus
{
    /// <summary>
    /// Identity stamped on every file Make returns and handed to LoaderReading.
    /// </summary>
    public static readonly TapeLoader Loader = new TapeLoader("Lotus", "C64");
    private const int Margin = 24;
    private const int BitOffset = 26;   //the bit loop's overhead, counted out of CIA 2's timer A
    private const int LeadOffset = 28;   //...and the lead-in's

    /// <summary>
    /// The interrupt routine. In lead-in mode it counts long waves and switches mode on a short
    /// wave once the count is reached. In bit mode it rotates in a 1 for a long wave, stores every
    /// eighth bit's byte through a self-modified STA, and sets the done flag when the store address
    /// reaches the end. ValuesOf reads operands at fixed offsets from this match, so any change to
    /// the pattern shifts those offsets.
    /// </summary>
    private const string Interrupt = "48 AD 0D DC A9 08 8D 0E DD AD ?? ?? D0 0A A9 ?? 8D 04 DD A9 ?? 4C ?? ?? A9 ?? 8D 04 DD " +
        "A9 ?? 8D 05 DD A9 09 8D 0E DD AD ?? ?? D0 43 AD ?? ?? F0 19 AD ?? ?? C9 ?? D0 07 AD ?? ?? C9 ?? F0 26 EE ?? ?? D0 21 EE ?? ?? 4C ?? ?? " +
        "AD ?? ?? C9 ?? D0 0C AD ?? ?? C9 ?? D0 05 A9 01 8D ?? ?? A9 00 8D ?? ?? 8D ?? ?? A9 00 8D ?? ?? EE 20 D0 68 40 " +
        "AD ?? ?? F0 02 38 24 18 2E ?? ?? AD ?? ?? 4D ?? ?? 8D 20 D0 CE ?? ?? 10 28 A9 07 8D ?? ?? AD ?? ?? 8D ?? ?? EE ?? ?? D0 03 EE ?? ?? " +
        "AD ?? ?? CD ?? ?? D0 0D AD ?? ?? CD ?? ?? D0 05 A9 01 8D ?? ?? A9 00 8D ?? ?? AD ?? ?? C9 C0 90 05 A9 2B 8D 11 D0 68 40";

    /// <summary>
    /// The NMI routine acknowledges CIA 2 and sets the flag the interrupt routine tests, so a wave
    /// outlasting the timer reads as long.
    /// </summary>
    private const string Ran = "48 AD 0D DD A9 01 8D ?? ?? 68 40";

    /// <summary>
    /// Sets up CIA 2's timer A and its NMI, enables CIA 1's FLAG interrupt, clears the interrupt
    /// mask and spins until the done flag turns nonzero; ValuesOf takes that flag's address from
    /// offset 45.
    /// </summary>
    private const string Load =
        "A9 08 8D 0E DD AD 0F DD 29 FE 8D 0F DD A9 00 8D 0E DC A9 ?? 8D 04 DD A9 ?? 8D 05 DD A9 90 8D 0D DC A9 81 8D 0D DD A9 00 8D 0E DC 58 AD ?? ?? F0 FB 60";
    /// <summary>
    /// Stores the end and store addresses from immediates, clears mode, count, flag and done, and
    /// sets the bit counter to 7; Table checks every store target against the interrupt routine's
    /// addresses.
    /// </summary>
    private const string Place = "A9 ?? 8D ?? ?? A9 ?? 8D ?? ?? A9 ?? 8D ?? ?? A9 ?? 8D ?? ?? A9 00 8D 20 D0 8D ?? ?? 8D ?? ?? 8D ?? ?? 8D ?? ?? 8D ?? ?? 8D ?? ?? A9 07 8D ?? ?? 60";
    /// <summary>
    /// Loads a four-byte table (store address low and high, end low and high) into the end and
    /// store addresses, then jumps 17 bytes into a Place routine to store the last byte and finish
    /// the reset.
    /// </summary>
    private const string FromTable = "AD ?? ?? 8D ?? ?? AD ?? ?? 8D ?? ?? AD ?? ?? 8D ?? ?? AD ?? ?? 4C ?? ??";
    private const string Fill =
        "A2 00 B9 ?? ?? 9D ?? ?? C8 E8 E0 04 D0 F4";

    /// <summary>
    /// Run is the memory address of the file's first byte, Count the long waves the lead-in needs,
    /// and Blocks each block's start and exclusive end in call order.
    /// </summary>
    private sealed record Values(TapeFile File, int Run, int LeadTimer, int BitTimer, int Count, List<(int Start, int End)> Blocks);

    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
        IReadOnlyList<TapeBlock> taken, System.Threading.CancellationToken token = default)
    {
        var result = new Result(new List<TapeBlock>(), new List<TapeFile>());
        // Sorting by first wave lets the boot search and the read limits below rely on tape order.
        var boots = files.Where(f => f.Loader == RomProfile.Cbm && f.ContentGood && f.Content != null)
            .OrderBy(f => f.FirstWave).ToList();
        var values = boots.Select(ValuesOf).OfType<Values>().ToList();
        if (values.Count == 0)
        {
            return result;
        }
        var reading = new LoaderReading(waves, c64Clock, taken, Loader);
        for (int i = 0; i < values.Count; i++)
        {
            var v = values[i];
            int length = v.File.Content.Length;
            //the boot is the last earlier file with a call landing inside this copy
            var boot = boots.LastOrDefault(f => f.FirstWave < v.File.FirstWave && Calls(f, v.Run, length)) ?? v.File;
            //read only up to the next of these copies
            int margin = Math.Min(reading.Count, i + 1 < values.Count ? values[i + 1].File.FirstWave : waves.Count);
            Read(reading, waves, c64Clock, v, boot, v.File.EndWave, margin, result, token);
        }
        return result;
    }

    /// <summary>
    /// True when any 0x20 or 0x4C byte (JSR or JMP) in f is followed by an address from run to
    /// run+length-1; every byte is checked, not just instruction starts.
    /// </summary>
    private static bool Calls(TapeFile f, int run, int length)
    {
        var m = f.Content;
        for (int i = 0; i + 2 < m.Length; i++)
        {
            if (m[i] is 0x20 or 0x4C)
            {
                int a = m[i + 1] | m[i + 2] << 8;
                if (a >= run && a < run + length)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Matching state for one file: m is its content, moved maps a file index to its run address,
    /// and the other fields are interrupt-routine addresses the other routines must reuse.
    /// </summary>
    private sealed class Code
    {
        public byte[] m;
        public int moved;
        public int irq, end, place, done;
        public int mode, countLo, countHi, ran, bits;

        /// <summary>
        /// Little-endian word at file index a; reads past either end give -1 instead of throwing.
        /// </summary>
        internal int Word(int a)
        {
            if (a < 0 || a + 1 >= m.Length)
            {
                return -1;
            }
            return m[a] | m[a + 1] << 8;
        }

        /// <summary>
        /// Example: with moved = $BF00, index $0131 maps to $C031; the mask wraps past $FFFF.
        /// </summary>
        internal int Moved(int index) => index + moved & 0xFFFF;

        internal bool Holds(int value, params int[] at) => at.All(x => Word(irq + x) == value);

        /// <summary>
        /// Finds the block that a call's setup routine at file index s loads. This is either a
        /// Place routine with its own immediates, or a FromTable routine whose table is filled by
        /// the single Fill routine aimed at it. In that case the bytes are read from the Fill
        /// source plus the caller's Y. It returns null on any disagreeing address or non-unique
        /// match.
        /// </summary>
        internal (int Start, int End)? Table(int s)
        {
            if (s < 0 || s >= m.Length)
            {
                return null;
            }
            if (Cyberload.Find(m, s, s, Place) == s)
            {
                if (Word(s + 3) != end || Word(s + 8) != end + 1 || Word(s + 13) != place || Word(s + 18) != place + 1 || Word(s + 26) != done ||
                    Word(s + 29) != mode || Word(s + 32) != countLo || Word(s + 35) != countHi || Word(s + 38) != ran || Word(s + 46) != bits)
                {
                    return null;
                }
                // Start comes from the immediates stored to the store address, end from those
                // stored to the end address.
                return (m[s + 11] | m[s + 16] << 8, m[s + 1] | m[s + 6] << 8);
            }
            if (Cyberload.Find(m, s, s, FromTable) != s)
            {
                return null;
            }
            int stride = Word(s + 13);
            // The JMP target as a file index; it must land 17 bytes into a Place routine, on the
            // store of the store address's high byte.
            int back = Word(s + 22) - moved;
            if (Word(s + 1) != stride + 2 || Word(s + 4) != end || Word(s + 7) != stride + 3 || Word(s + 10) != end + 1 ||
                Word(s + 16) != place || Word(s + 19) != stride + 1 || back < 17 || Cyberload.Find(m, back - 17, back - 17, Place) != back - 17)
            {
                return null;
            }
            int fill = -1;
            // Exactly one Fill routine may write to the table; a second one makes the result
            // ambiguous.
            int at = Cyberload.Find(m, 0, m.Length, Fill);
            while (at >= 0)
            {
                if (Word(at + 6) == stride)
                {
                    if (fill >= 0)
                    {
                        return null;
                    }
                    fill = at;
                }
                at = Cyberload.Find(m, at + 1, m.Length, Fill);
            }
            if (fill < 0)
            {
                return null;
            }
            int ldy = -1;
            // Looks for LDY #n then JSR to the Fill routine; exactly one such call is accepted,
            // and n indexes the source.
            for (int i = 0; i + 4 < m.Length; i++)
            {
                if (m[i] == 0xA0 && m[i + 2] == 0x20 && Word(i + 3) == Moved(fill))
                {
                    if (ldy >= 0)
                    {
                        return null;
                    }
                    ldy = m[i + 1];
                }
            }
            // Example: Fill source $C400, moved $C000 and Y = 8 give file index $0408, where the
            // start and end words sit.
            int offset = Word(fill + 3) - moved + ldy;
            if (ldy < 0 || offset < 0 || offset + 3 >= m.Length)
            {
                return null;
            }
            int start = m[offset] | m[offset + 1] << 8;
            int stop = m[offset + 2] | m[offset + 3] << 8;
            return (start, stop);
        }
    }

    private static Values ValuesOf(TapeFile f)
    {
        var code = new Code();
        code.m = f.Content;
        code.irq = Cyberload.Find(code.m, 0, code.m.Length, Interrupt);
        if (code.irq < 0)
        {
            return null;
        }
        // The JMP at routine offset 21 targets offset 31, so its operand minus 31 is the routine's
        // run address; irq at $0100 with JMP $C131 gives moved = $C000.
        code.moved = code.Word(code.irq + 22) - 31 - code.irq;
        code.mode = code.Word(code.irq + 10); code.ran = code.Word(code.irq + 45); code.countLo = code.Word(code.irq + 50); code.countHi = code.Word(code.irq + 57);
        int timer = code.Word(code.irq + 120); code.bits = code.Word(code.irq + 123); code.place = code.Moved(code.irq + 145); code.end = code.Word(code.irq + 159);
        code.done = code.Word(code.irq + 174);
        // Each address recurs at several fixed offsets in the routine; any mismatch rejects the
        // file.
        if (!code.Holds(code.mode, 40, 91) || !code.Holds(code.ran, 104, 112, 179) || !code.Holds(code.countLo, 64, 75, 96) || !code.Holds(code.countHi, 69, 82, 99) ||
            !code.Holds(timer, 126, 142) || !code.Holds(code.bits, 132, 139) || !code.Holds(code.place, 148, 156) || !code.Holds(code.place + 1, 153, 164, 182) ||
            code.Word(code.irq + 167) != code.end + 1 || code.Word(code.irq + 72) != code.Moved(code.irq + 101))
        {
            return null;
        }
        // The count compares appear twice, low at 53 and 78, high at 60 and 85, and both copies
        // must agree.
        if (code.m[code.irq + 53] != code.m[code.irq + 78] || code.m[code.irq + 60] != code.m[code.irq + 85])
        {
            return null;
        }
        int ran = Cyberload.Find(code.m, 0, code.m.Length, Ran);
        if (ran < 0 || code.Word(ran + 7) != code.ran)
        {
            return null;
        }
        //the interrupt routine's vector at $FFFE and the other one's at $FFFA
        if (Cyberload.Find(code.m, 0, code.m.Length,
            $"A9 {code.Moved(code.irq) & 0xFF:X2} 8D FE FF A9 {code.Moved(code.irq) >> 8:X2} 8D FF FF") < 0 ||
            Cyberload.Find(code.m, 0, code.m.Length,
            $"A9 {code.Moved(ran) & 0xFF:X2} 8D FA FF A9 {code.Moved(ran) >> 8:X2} 8D FB FF") < 0)
        {
            return null;
        }
        int load = Cyberload.Find(code.m, 0, code.m.Length, Load);
        if (load < 0 || code.Word(load + 45) != code.done)
        {
            return null;
        }
        var blocks = new List<(int Start, int End)>();
        // Each block is requested as JSR setup followed by JSR Load, so the JSR before a JSR to
        // Load names the setup routine; one unrecognised setup rejects the whole file.
        for (int i = 3; i + 2 < code.m.Length; i++)
        {
            if (code.m[i] == 0x20 && code.Word(i + 1) == code.Moved(load) && code.m[i - 3] == 0x20)
            {
                int table = code.Word(i - 2) - code.moved;
                (int Start, int End)? b = code.Table(table);
                if (b == null)
                {
                    return null;
                }
                blocks.Add(b.Value);
            }
        }
        if (blocks.Count == 0)
        {
            return null;
        }
        // The interrupt loads the lead-in timer when mode is zero (offsets 15 and 20), the bit
        // timer otherwise (25 and 30).
        return new Values(f, code.moved & 0xFFFF, code.m[code.irq + 15] | code.m[code.irq + 20] << 8, code.m[code.irq + 25] | code.m[code.irq + 30] << 8,
            code.m[code.irq + 53] | code.m[code.irq + 60] << 8, blocks);
    }

    private static void Read(LoaderReading reading, Waves waves, double c64Clock, Values v, TapeFile boot, int from, int to, Result result, System.Threading.CancellationToken token)
    {
        double[] micro = waves.Micro;
        // Thresholds in micro's unit: a loader timer value plus its overhead, divided by the
        // clock.
        double lead = (v.LeadTimer + LeadOffset) / c64Clock;
        double bit = (v.BitTimer + BitOffset) / c64Clock;
        int at = from;
        int number = 0;
        foreach ((int start, int end) b in v.Blocks)
        {
            int lo = b.start, hi = b.end;
            int lead1 = -1, seen = 0;
            // Waves of at least lead count toward the lead-in; a shorter one ends it once Count
            // long waves came first, otherwise the run restarts.
            for (; at < to; at++)
            {
                if ((at & 0xFFFF) == 0)
                {
                    token.ThrowIfCancellationRequested();
                }
                // at-- cancels the loop's increment so scanning resumes where Skip left at.
                if (reading.Skip(ref at))
                {
                    seen = 0;
                    at--;
                }
                else if (micro[at] >= 6720)
                {
                    seen = 0;
                }
                else if (micro[at] >= lead)
                {
                    if (seen++ == 0)
                    {
                        lead1 = at;
                    }
                }
                else if (seen >= v.Count)
                {
                    break;
                }
                else
                {
                    seen = 0;
                }
            }
            // With no lead-in before the limit, neither this block nor any later one is read.
            if (at >= to)
            {
                return;
            }
            // The short wave ending the lead-in; Make reports its time.
            int leader = at;
            int at1 = at + 1;
            at = at1;
            double low = 0, high = 0;
            int ln = 0, hn = 0;
            // Averages short and long bit waves over up to 400 waves for WaveBits; without both
            // kinds the block is skipped and the next is searched from at1.
            for (int j = at1; j < Math.Min(to, at1 + 400); j++)
            {
                if (micro[j] < bit)
                {
                    low += micro[j]; ln++;
                }
                else if (micro[j] < lead)
                {
                    high += micro[j]; hn++;
                }
            }
            if (ln == 0 || hn == 0)
            {
                continue;
            }
            var bits = new LoaderReading.Bits(WaveBits.With(waves, at1, reading.Limit(at1), 0, low / ln, high / hn));
            // End is exclusive and wraps: lo $0801 and hi $0A01 give 512 bytes, and equal values
            // give 65,536.
            int bytes = (hi - lo) & 0xFFFF;
            if (bytes == 0)
            {
                bytes = 0x10000;
            }
            var data = new List<byte>(bytes);
            for (int i = 0; i < bytes; i++)
            {
                if ((i & 0xFFF) == 0)
                {
                    token.ThrowIfCancellationRequested();
                }
                int x = bits.Byte();
                if (x < 0)
                {
                    break;
                }
                data.Add((byte)x);
            }
            bool final = data.Count == bytes;
            var notes = new List<string>();
            if (!final)
            {
                notes.Add($"The block ends after {data.Count:N0} of its {bytes:N0} bytes");
            }
            // Counts waves the loader's timer reads the other way from the midpoint of the two
            // averages, by over 24 cycles. The first data wave is compared with the lead-in timer,
            // because the interrupt reloads the timer before it switches mode. Example: exp 300
            // with a 250-cycle wave the midpoint calls long gives 274 and 226, both short, so it
            // counts.
            int waywrong = 0;
            for (int j = at1; j < bits.At; j++)
            {
                double x = j == at1 ? lead : bit;
                double us = micro[j] * c64Clock, exp = x * c64Clock;
                int shoudBeLong = micro[j] >= (low / ln + high / hn) / 2 ? 1 : 0;
                if (((us - 24 < exp ? 0 : 1) != shoudBeLong) && ((us + 24 < exp ? 0 : 1) != shoudBeLong))
                {
                    waywrong++;
                }
            }
            if (waywrong > 0)
            {
                notes.Insert(0, $"{waywrong:N0} wave{(waywrong == 1 ? "" : "s")} the loader's own timer, CIA 2's timer A from ${v.BitTimer:X4}, reads the other way");
            }
            var block = reading.Block(bits, lead1, at1, bits.At, data.ToArray(), notes, false, false, 0, lo, final, null, Margin, "", bits.At);
            // With no check byte, such waves are the only sign of a bad read, so a complete block
            // with any is marked bad.
            if (waywrong > 0 & final)
            {
                block = block with { ChecksumBad = true };
            }
            result.Blocks.Add(block);
            result.Files.Add(Make(waves, block, boot, v, ++number, leader));
            // The next lead-in is searched after this block's trailer, at least one wave on.
            at = Math.Max(block.TrailerEnd, at + 1);
        }
    }

    private static TapeFile Make(Waves waves, TapeBlock b, TapeFile boot, Values v, int number, int ends)
    {
        //the boot's name with the block's number after it, kept within 16 characters
        string name = boot.PlainName.TrimEnd();
        string num = $"{number}";
        string d = $"{name} {num}";
        if (d.Length > 16)
        {
            // Example: a 16-character name with number 3 keeps 15 - 1 = 14 characters plus " 3",
            // giving 16.
            d = name[..Math.Max(0, 15 - num.Length)].TrimEnd() + " " + num;
        }
        var t = boot;
        var notes = LoaderReading.Notes(b, LoaderReading.Range(b.Start, b.Bytes.Length),
            $"The loader in the file at {Cyberload.Clock(waves, v.File.FirstWave)}, run at ${v.Run:X4}, from the boot file at {Cyberload.Clock(waves, t.FirstWave)}: " +
            $"CIA 2's timer A from ${v.LeadTimer:X4} for the lead-in, {v.Count} long waves and a short one, at {Cyberload.Clock(waves, ends)}; from ${v.BitTimer:X4} for the bits, a long wave a 1; " +
            $"block {number} of {v.Blocks.Count} the code names; no check byte");
        // Content is null when the block is not good.
        return new TapeFile
        {
            Loader = Loader,
            Type = TapeFileType.NonRelocatable,
            Header = Array.Empty<TapeBlock>(),
            Data = new List<TapeBlock[]> { new[] { b } },
            NameBytes = LoaderReading.Name(d),
            Start = b.Start,
            End = b.Start + b.Bytes.Length,
            Content = b.Good ? b.Bytes : null,
            ContentGood = b.Good,
            Notes = notes,
            FirstWave = b.LeaderWave,
            EndWave = b.TrailerEnd
        };
    }
}
