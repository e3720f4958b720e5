/*
 * Finds C64 boot files whose 192-byte tape header holds a particular loader, reads that loader's
 * settings from the header, and decodes the chain of blocks it loads. ValuesOf matches several
 * byte patterns in the header and checks that their addresses agree. It also checks that the boot
 * file's content stores the loader's start at $0330/$0331, then yields the timer, lead-in and sync
 * values. Find gives each accepted boot file the waves up to the next one and calls Read, which
 * decodes blocks one after another until a block's last byte says to stop. Make turns each block
 * into a TapeFile named after the boot file with a running number.
 */
namespace MediaAnalyzer.Tapes;

public static class KillingMachine
{
    public static readonly TapeLoader Loader = new TapeLoader("KillingMachine", "C64");

    /// <summary>
    /// Address of the header in memory, so a match at header offset x lives at 828 + x.
    /// </summary>
    private const int Buffer = 828;

    /// <summary>
    /// The ?? bytes vary between copies; ValuesOf reads or compares some of them at fixed offsets
    /// from the match.
    /// </summary>
    private const string Bits =
        "A9 08 85 ?? A9 10 2C 0D DC F0 FB AD 0D DD 8E 0F DD 4A 4A 66 ?? EE 20 D0 C6 ?? D0 E8 A5 ?? 60";

    private const string Timer = "A2 ?? A9 ?? 8D 06 DD A9 ?? 8D 07 DD 8E 0F DD";

    private const string Head = "A9 09 20 ?? ?? C9 ?? D0 F7 20 ?? ?? C9 ?? F0 F9 C9 ?? D0 EC 20 ?? ?? C9 ?? D0 E5 A0 06 20 ?? ?? 99 ?? 00 88 D0 F7";

    private const string Store = "84 90 20 ?? ?? 91 AC 45 90 85 90 20 DB FC 20 D1 FC 90 EF 20 ?? ?? 45 90 F0 02 A9 30 85 90 20 ?? ?? F0 ??";

    private const int MinLeadIn = 8;

    /// <summary>
    /// Serves both as the offset of the third entry word inside the Store match and as the margin
    /// passed to LoaderReading.Block.
    /// </summary>
    private const int Margin = 31;

    /// <summary>
    /// Added to the timer value to give the cycle count at and above which Split reads a 1.
    /// </summary>
    private const int Turn = 8;

    /// <summary>
    /// Timer is the start value for CIA 2's timer B, Lead the lead-in byte, Sync1 and Sync2 the two
    /// bytes after it, and At the entry address.
    /// </summary>
    private sealed record Values(int Timer, int Lead, int Sync1, int Sync2, int At);

    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock, IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var result = new Result(new List<TapeBlock>(), new List<TapeFile>());
        // Only good CBM-ROM files with content and a 192-byte header are tried, and only those
        // ValuesOf accepts; ordering by FirstWave lets each range end at the next boot file.
        var boots = files.Where(f => f.Loader == RomProfile.Cbm && f.ContentGood && f.Content is not null && f.HeaderBytes?.Length == 192)
            .Select(f => (File: f, Values: ValuesOf(f))).Where(x => x.Values is not null).OrderBy(x => x.File.FirstWave).ToList();
        if (boots.Count == 0)
            return result;

        // One LoaderReading serves all boot files, so its record of claimed waves is shared across
        // them.
        var reading = new LoaderReading(waves, c64Clock, taken, Loader);
        for (var k = 0; k < boots.Count; k++)
        {
            // The range ends at the next boot file's first wave or the wave count, and never past
            // reading.Count.
            var to = Math.Min(reading.Count, k + 1 < boots.Count ? boots[k + 1].File.FirstWave : waves.Count);
            Read(reading, waves, boots[k].File, boots[k].Values!, to, result, token);
        }
        return result;
    }

    private static Values? ValuesOf(TapeFile f)
    {
        var m = f.HeaderBytes!;
        var cia = Cyberload.Find(m, 0, m.Length, Bits);
        var timer = Cyberload.Find(m, 0, m.Length, Timer);
        var head = Cyberload.Find(m, 0, m.Length, Head);
        // All three patterns must be present, with Head after Timer.
        if (cia < 0 || timer < 0 || head < 0 || head < timer)
            return null;

        var lead = m[cia + 3];
        var toggle = m[cia + 20];
        // In the Bits match, the byte at 25 must repeat the one at 3, and the one at 29 must
        // repeat the one at 20.
        if (m[cia + 25] != lead || m[cia + 29] != toggle)
            return null;
        // The byte at timer + 1 needs bits $19 set and bits $60 clear: $19 and $99 pass, $39
        // fails.
        if ((m[timer + 1] & 0x19) != 0x19 || (m[timer + 1] & 0x60) != 0)
            return null;

        var entry = Buffer + cia;
        int W(int x) => m[x] | (m[x + 1] << 8);
        // W reads a word low byte first; Head must hold entry + 2 at offset 3, entry at 10, 21 and
        // 30, the same byte at 6 and 13, and $AB at 33.
        if (W(head + 3) != entry + 2 || new[] { 10, 21, 30 }.Any(x => W(head + x) != entry)
            || m[head + 6] != m[head + 13] || m[head + 33] != 0xAB)
            return null;

        // Store is searched only in the 16 bytes from head + 37, and its words at 3, 20 and 31
        // must also equal entry.
        var store = Cyberload.Find(m, head + 37, head + 37 + 16, Store);
        if (store < 0 || W(store + 3) != entry || W(store + 20) != entry || W(store + Margin) != entry)
            return null;

        int dest = -1;
        // Scans back from the Timer match for the nearest $78 byte and turns its offset into an
        // address; the boot content must store that address in one of SetsLoad's two forms.
        for (var x = timer; x >= 0 && dest < 0; x--)
            if (m[x] == 0x78)
                dest = Buffer + x;
        if (dest < 0 || !SetsLoad(f.Content!, dest))
            return null;
        // The timer is the low byte at timer + 3 and the high byte at timer + 8, so $80 and $01
        // give $0180; Lead and the sync bytes come from Head's offsets 6, 17 and 24.
        return new Values(m[timer + 3] | (m[timer + 8] << 8), m[head + 6], m[head + 17], m[head + 24], entry);
    }

    private static bool SetsLoad(byte[] m, int to)
    {
        // The address is split into two hex bytes for the patterns, so $034C gives 4C and 03.
        var lo = $"{to & 0xFF:X2}";
        var hi = $"{to >> 8:X2}";
        return Cyberload.Find(m, 0, m.Length, $"A2 {lo} A0 {hi} 8E 30 03 8C 31 03") >= 0
            || Cyberload.Find(m, 0, m.Length, $"A9 {lo} 8D 30 03 A9 {hi} 8D 31 03") >= 0;
    }

    /// <summary>
    /// Mirrors the bit order of a byte, so $01 becomes $80 and $0F becomes $F0; Read hands LeadIn
    /// the mirrored lead-in byte.
    /// </summary>
    private static int Reverse(int b)
    {
        var r = 0;
        for (var i = 0; i < 8; i++)
            r |= ((b >> i) & 1) << (7 - i);
        return r;
    }

    private static void Read(LoaderReading reading, Waves waves, TapeFile boot, Values v, int to, Result result, CancellationToken token)
    {
        var timer = v.Timer;
        // With timer $0180 (384), a wave of 392 cycles or more reads as 1 and a shorter one as 0.
        int Split(double cycles) => cycles >= timer + Turn ? 1 : 0;

        var number = 0;
        var stopped = false;
        var from = boot.EndWave;
        // Stops when a block's flag asks for it or when 64 or fewer waves remain before to.
        while (!stopped && from + 64 < to)
        {
            // Cancellation is checked only when from is a multiple of 65536.
            if ((from & 0xFFFF) == 0)
                token.ThrowIfCancellationRequested();
            // When Skip returns true, the loop runs again from the value it left in from.
            if (reading.Skip(ref from))
                continue;

            var start = reading.LeadIn(from, Reverse(v.Lead), MinLeadIn);
            if (start is null)
            {
                from++;
                continue;
            }

            var bits = new LoaderReading.Bits(WaveBits.With(waves, from, reading.Limit(from), 0, start.Value.Item1, start.Value.Item2));
            int B;
            var zeros = 0;
            // Counts lead-in bytes read low bit first; the first other byte must be Sync1 and
            // Sync2 must follow after at least MinLeadIn lead bytes, otherwise the search resumes
            // at least one wave on.
            while ((B = bits.LowFirst()) == v.Lead)
                zeros++;
            var sync1 = B == v.Sync1 ? bits.LowFirst() : -1;
            if (zeros < MinLeadIn || B != v.Sync1 || sync1 != v.Sync2) { from = Math.Max(from + 1, bits.At); continue; }
            var dataWave = bits.At;
            bits.Forget();

            var header = new int[6];
            for (var i = 0; i < 6; i++)
                if ((header[i] = bits.LowFirst()) < 0)
                    break;
            if (header.Any(x => x < 0)) { from = Math.Max(from + 1, bits.At); continue; }
            // The header holds three words, high byte first: where the program goes on, the end,
            // and the start. For example, end $0900 and start $0801 give 255 bytes, while an end
            // not past the start gives one byte.
            var exec = (header[0] << 8) | header[1];
            var end = (header[2] << 8) | header[3];
            var startAddr = (header[4] << 8) | header[5];
            var length = end > startAddr ? end - startAddr : 1;

            var bytes = new List<byte>(length);
            int sum = 0;
            for (var i = 0; i < length; i++)
            {
                if ((i & 0x0FFF) == 0)
                    token.ThrowIfCancellationRequested();
                var b = bits.LowFirst();
                if (b < 0)
                    break;
                bytes.Add((byte)b);
                // The check byte is the exclusive or of all data bytes.
                sum ^= b;
            }

            var complete = bytes.Count == length;
            // The check byte is read only after complete data, and the flag only after the check
            // byte; -1 marks each as not read.
            var gotChecksum = complete ? bits.LowFirst() : -1;
            var gotFlag = gotChecksum >= 0 ? bits.LowFirst() : -1;
            var detail = new List<string>();
            if (!complete)
                detail.Add($"The block ends after {bytes.Count:N0} of its {length:N0} bytes");
            else if (gotChecksum < 0)
                detail.Add("The block ends before its check byte");
            else if (gotChecksum != sum)
                detail.Add($"The check byte is ${gotChecksum:X2}; the bytes' exclusive or is ${sum:X2}");

            if (gotChecksum >= 0 && gotFlag < 0)
                detail.Add("The block ends before the byte that says whether LOAD stays with the loader");
            number++;
            // A nonzero flag ends the chain for this boot file; a zero or missing flag lets the
            // search continue.
            stopped = gotFlag > 0;
            var exit = gotFlag >= 0 ? gotFlag == 0 ? "LOAD stays with the loader"
                     : $"LOAD goes back to the ROM (${gotFlag:X2})" : "";

            // The argument after startAddr is true only when the data, check byte and flag all
            // arrived.
            var block = reading.Block(bits, from, dataWave, bits.At, bytes.ToArray(), detail, gotChecksum >= 0,
                gotChecksum >= 0 && gotChecksum != sum, (byte)Math.Max(gotChecksum, 0), startAddr,
                complete && gotChecksum >= 0 && gotFlag >= 0, Split, Margin,
                $"CIA 2's timer B from ${timer:X4}", int.MaxValue);
            result.Blocks.Add(block);
            result.Files.Add(Make(waves, block, boot, v, number, exec, exit));
            // The next search starts after this block's trailer, at least one wave on.
            from = Math.Max(block.TrailerEnd, from + 1);
        }
    }

    private static TapeFile Make(Waves waves, TapeBlock b, TapeFile boot, Values v, int number, int exec, string what)
    {
        var name = boot.PlainName.TrimEnd();
        var ordinal = $"{number}";
        var chosen = $"{name} {ordinal}";
        // The name is kept to 16 characters by cutting it to 15 minus the number's digits, so a
        // 16-character name with block 3 keeps 14 characters plus " 3"; the cut stays in range
        // because the name is then longer than that.
        if (chosen.Length > 16)
            chosen = $"{name[..Math.Max(0, 15 - ordinal.Length)].TrimEnd()} {ordinal}";
        var sections = new[] { LoaderReading.Range(b.Start, b.Bytes.Length),
            $"The loader in the tape header of the boot file at {Cyberload.Clock(waves, boot.FirstWave)}, at ${v.At:X4}: CIA 2's timer B from ${v.Timer:X4}, " +
                $"a lead-in of ${v.Lead:X2}, sync ${v.Sync1:X2} ${v.Sync2:X2}; the program goes on at ${exec:X4}; the end and the start, high byte first; " +
                $"the check byte is the bytes' exclusive or{(what.Length > 0 ? $"; {what}" : "")}" };
        var notes = LoaderReading.Notes(b, sections);
        // Content stays null for a block that is not good.
        return new TapeFile
        {
            Loader = Loader,
            Type = TapeFileType.NonRelocatable,
            Header = Array.Empty<TapeBlock>(),
            Data = new() { new[] { b } },
            NameBytes = LoaderReading.Name(chosen),
            Start = b.Start,
            End = b.Start + b.Bytes.Length,
            Content = b.Good ? b.Bytes : null,
            ContentGood = b.Good,
            Notes = notes,
            FirstWave = b.LeaderWave,
            EndWave = b.TrailerEnd,
        };
    }
}
