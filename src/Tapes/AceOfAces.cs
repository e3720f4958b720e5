/*
 * Recognises one C64 tape loader in a 64 KB memory image and decodes the blocks it writes.
 * ValuesOf starts from an interrupt handler that already matches Interrupt. It follows the chain
 * of state routines that the handler's indirect jump runs, checking each routine by its opcodes,
 * and collects the timer, lead-in, sync, name length and EOR operand into Values. Read uses those
 * values to scan the waves after the boot file for each header, body and XOR check byte, and Make
 * turns each block into a TapeFile.
 */
namespace MediaAnalyzer.Tapes;

/// <summary>The Ace of Aces tape loader: finds its code in memory and reads the blocks it loads.</summary>
public static class AceOfAces
{
    /// <summary>
    /// The loader's interrupt handler, from "PHA ... TYA ... PHA" to "PLA ... TAY ... PLA ... RTI";
    /// ?? marks the bytes that vary.
    /// </summary>
    internal const string Interrupt = "48 98 48 AD 05 DC EE 20 D0 A0 ?? 8C 0E DC 49 ?? 4A 4A 26 " +
                                      "?? A5 ?? B0 ?? 6C ?? ?? A9 FE 85 ?? AD 0D DC 68 A8 68 40";

    /// <summary>
    /// Returns null as soon as an opcode, operand or branch target differs from the loader's
    /// expected layout. Each state routine must end by setting the jump vector and jumping back to
    /// at + 27, the LDA #$FE after the handler's indirect jump.
    /// </summary>
    internal static AceOfAces.Values? ValuesOf(byte[] m, int at, string where)
    {
        const int uncounted = 15;
        const string lead = "C9 ?? D0 ?? A9 ?? 8D";
        const string more = "C9 ?? F0 ?? C9 ?? F0 ??";
        const string addresses = "95 ?? E8 E0 04 F0 04 4C ?? ?? EA A2 00";
        const string name = "DD ?? ?? D0 ?? E8 E0 ?? D0 ??";
        const string bytes = "20 ?? ?? E6 ?? D0 04 E6 ?? EA EA A5 ?? C5 ?? A5 ?? E5 ?? 90 ??";
        const string store = "A0 00 91 ?? 45 ?? 85 ?? 60";
        const string check = "C5 ?? D0 ?? A9 00 85 ??";
        const string timer = "A9 ?? 8D 04 DC A9 ?? 8D 05 DC";
        // The LDY operand that is stored to $DC0E must have bits 0, 3 and 4 set (25 = $19).
        if ((m[at + 10] & 25) != 25) return null;
        var eor = m[at + 19];
        // The handler's ROL target, LDA source and STA target must all be the same zero-page cell.
        if (m[at + 21] != eor || m[at + 30] != eor) return null;
        var vector = Word(at + 25);
        int back = at + 27, found = -1, mask = -1, step, count = -1;
        // Reads a little-endian word and wraps addresses past $FFFF to the start of memory.
        int Word(int a) { return (m[a & 65535] | (m[a + 1 & 65535] << 8)); }
        // Decodes a state change at x: LDA #lo; STA vector, optionally with LDA #hi; STA vector+1
        // in either order, then a few NOPs and JMP back. When only the low byte is set, the high
        // byte comes from step, the calling routine's address, so step $C123 and LDA #$40 give
        // $C140. Returns -1 if it does not match.
        int Next(int x, int step)
        {
            // The upper bound keeps x + 15 inside the 64 KB image.
            if (x < 0 || x > 65520 || m[x] != 0xA9 || m[x + 2] != 0x8D) return -1;
            var cell = Word(x + 3);
            int value, nop;
            if (m[x + 5] == 0xA9 && m[x + 7] == 0x8D && (cell == vector || cell == vector + 1))
            {
                var other = Word(x + 8);
                if (cell == vector && other == vector + 1) value = m[x + 1] | (m[x + 6] << 8);
                else if (cell == vector + 1 && other == vector) value = m[x + 6] | (m[x + 1] << 8);
                else return -1;
                nop = x + 10;
            }
            else if (cell == vector)
                (value, nop) = (step & 0xFF00 | m[x + 1], x + 5);
            else return -1;
            while (nop < x + 16 && m[nop] == 0xEA) nop++;
            return m[nop] == 0x4C && Word(nop + 1) == back ? value : -1;
        }
        // Returns x only if the pattern matches exactly at x; it passes -1 through so that the
        // checks can chain.
        int Fits(int x, string pattern) { return x < 0 || Cyberload.Find(m, x, x, pattern) != x ? -1 : x; }
        // Gives the target of the relative branch at x, so D0 FE at $1000 branches to $1000.
        int Branch(int x) { return x + 2 + (sbyte)m[x + 1]; }
        // Finds the lead-in state, whose BNE leaves through the handler's exit at at + 31. Its
        // next state must compare the same lead byte, stay put on it, branch on for the sync byte
        // and otherwise return to this state.
        for (var p = Cyberload.Find(m, 0, 65535, lead); p >= 0 && found < 0;
            p = Cyberload.Find(m, p + 1, 65535, lead))
        {
            if (Branch(p + 2) != at + 31) continue;
            var q = Fits(Next(p + 4, p), more);
            if (q >= 0 && m[q + 1] == m[p + 1] && Branch(q + 2) == back && Next(q + 8, q) == p) (found, mask) = (p, q);
        }
        if (found < 0) return null;
        // The sync branch leads to the routine that stores four header bytes with STA zp,X and
        // then sets X to 0 for the name.
        var one = Fits(Next(Branch(mask + 6), mask), addresses);
        if (one < 0 || Word(one + 8) != back) return null;
        var two = Fits(Next(one + 13, one), name);
        if (two < 0 || Branch(two + 8) != back) return null;
        // A name mismatch goes here: CPX $B7, whose BPL rejoins the INX.
        var three = Branch(two + 3);
        if (m[three] != 0xE4 || m[three + 1] != 0xB7 || m[three + 2] != 0x10 || Branch(three + 2) != two + 5)
            return null;
        // The data routine calls a store subroutine, increments the pointer held in the first two
        // header cells and compares it with the end address held in the next two.
        var four = Fits(Next(two + 10, two), bytes);
        if (four < 0 || m[Branch(four + 19)] != 0x4C || Word(Branch(four + 19) + 1) != back) return null;
        var lda = m[one + 1];
        var dest = Word(four + 1);
        // step is the zero-page cell that each stored byte is XORed into and that the check
        // routine compares.
        step = m[dest + 5];
        if (Fits(dest, store) < 0 || m[dest + 3] != lda || m[dest + 7] != step) return null;
        if (m[four + 4] != lda || m[four + 8] != lda + 1 || m[four + 12] != lda || m[four + 14] != lda + 2
            || m[four + 16] != lda + 1 || m[four + 18] != lda + 3) return null;
        var five = Fits(Next(four + 21, four), check);
        if (five < 0 || m[five + 1] != step) return null;
        // Takes the timer from the first LDA/STA pair into $DC04/$DC05 that is followed within 64
        // bytes by code pointing $FFFE/$FFFF at the handler, in either byte order.
        for (var n = Cyberload.Find(m, 0, 65535, timer); n >= 0 && count < 0;
            n = Cyberload.Find(m, n + 1, 65535, timer))
            if (Cyberload.Find(m, n, n + 64, $"A9 {at >> 8:X2} 8D FF FF A9 {at & 255:X2} 8D FE FF") >= 0 ||
                Cyberload.Find(m, n, n + 64, $"A9 {at & 255:X2} 8D FE FF A9 {at >> 8:X2} 8D FF FF") >= 0)
                count = n;
        return count < 0 ? null : new(m[count + 1] | (m[count + 6] << 8), m[at + uncounted], m[found + 1],
            m[mask + 5], m[two + 7], at, where);
    }

    internal sealed record Values(int Timer, int Eor, int Lead, int Sync, int NameLength, int At, string Where);

    public static readonly TapeLoader Loader = new("Ace of Aces", "C64");

    internal static void Read(LoaderReading reading, Waves waves, TapeFile boot, Values v, int to,
        List<TapeBlock> blocks, List<TapeFile> files, CancellationToken token)
    {
        const int margin = 24, uncounted = 15;
        for (var b = boot.EndWave; b + 64 < to;)
        {
            // Checks for cancellation once every 65,536 waves.
            if ((b & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            if (reading.Skip(ref b)) continue;
            if (reading.LeadIn(b, v.Lead, 8) is not { } lead) { b++; continue; }
            var dataMark = reading.Synced(b, lead, v.Lead, v.Sync, 8, out var sync);
            if (dataMark is null) { b++; continue; }
            var header = new int[4 + v.NameLength];
            for (var i = 0; i < header.Length; i++)
                if ((header[i] = dataMark.Byte()) < 0) break;
            // A short header gives no block, and scanning resumes past both b and the point where
            // reading stopped.
            if (header.Any(x => x < 0)) { b = Math.Max(b + 1, dataMark.At); continue; }
            var start = header[0] | (header[1] << 8);
            var end = header[2] | (header[3] << 8);
            // The end address is exclusive, so start $0801 and end $0901 give 256 bytes; an end at
            // or below start still reads one byte.
            var expected = end > start ? end - start : 1;
            var body = new List<byte>(expected);
            var xor = 0;
            for (var i = 0; i < expected; i++)
            {
                if ((i & 0xFFF) == 0) token.ThrowIfCancellationRequested();
                var x = dataMark.Byte();
                if (x < 0) break;
                body.Add((byte)x);
                xor ^= x;
            }
            var full = body.Count == expected;
            // The check byte is read only after a complete body.
            var check = full ? dataMark.Byte() : -1;
            var notes = new List<string>();
            if (!full) notes.Add($"The block ends after {body.Count:N0} of its {expected:N0} bytes");
            else if (check < 0) notes.Add("The block ends before its check byte");
            else if (check != xor) notes.Add($"The check byte is ${check:X2}; the bytes' exclusive or is ${xor:X2}");
            var block = reading.Block(dataMark, b, sync, dataMark.At, [.. body], notes, check >= 0,
                check >= 0 && check != xor, (byte)Math.Max(check, 0), start, full && check >= 0,
                Snakeload51.OneShotBit(v.Timer, v.Eor, uncounted),
                margin, $"started from ${v.Timer:X4}");
            blocks.Add(block);
            files.Add(Make(block, v, [.. header.Skip(4).Select(x => (byte)x)]));
            // Advances at least one wave, so a block that ends early cannot stall the loop.
            b = Math.Max(block.TrailerEnd, b + 1);
        }
    }

    /// <summary>
    /// End comes from the bytes actually read rather than from the header, and Content is kept only
    /// for a good block.
    /// </summary>
    private static TapeFile Make(TapeBlock b, Values v, byte[] name)
    {
        var notes = LoaderReading.Notes(b, LoaderReading.Range(b.Start, b.Bytes.Length),
            $"The Ace of Aces loader, run at ${v.At:X4}, {v.Where}: timer ${v.Timer:X4}, a lead-in of ${v.Lead:X2}, sync ${v.Sync:X2}, " +
            $"the start and the end, low byte first, a name of {v.NameLength} bytes; the check byte is the bytes' exclusive or");
        // Shows the name as 16 bytes, cut off or padded with spaces ($20).
        var shown = new byte[16];
        Array.Fill(shown, (byte)0x20);
        name.AsSpan(0, Math.Min(16, name.Length)).CopyTo(shown);
        return new TapeFile
        {
            Loader = Loader, Type = TapeFileType.NonRelocatable, Header = [], Data = [[b]],
            NameBytes = shown, Start = b.Start, End = b.Start + b.Bytes.Length,
            Content = b.Good ? b.Bytes : null, ContentGood = b.Good, Notes = notes,
            FirstWave = b.LeaderWave, EndWave = b.TrailerEnd
        };
    }
}
