namespace MediaAnalyzer.Tapes;

// Rasterload, a turbo loader whose interrupt handler travels in the tape header of a boot file
// saved by the system tape routines. The handler and the sections it steps through are found in
// that header; the timer value, the lead-in byte and the sync byte come from them and from the
// boot file's body. Each block after the boot file is four header bytes (the start and the end,
// low byte first, the end included), the bytes themselves, and a check byte that is their
// exclusive or.
public static class Rasterload
{
    public static readonly TapeLoader Loader = new TapeLoader("Rasterload", "C64");

    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    private sealed record Values(int Timer, int Lead, int Sync, int At);

    // The interrupt handler in the boot file's tape header, and the sequence that ends it.
    private const int Buffer = 828;
    private const int MinLeadIn = 8;
    private const int Margin = 24;
    private const int Uncounted = 9;

    private const string Interrupt = "48 98 48 AD 0D DC AD 05 DD A0 ?? 8C 0E DD 0A 26 ?? AD 20 D0 49 ?? 8D 20 D0 A5 ?? 49 ?? 4C ?? ??";
    private const string End = "A9 FE 85 ?? 68 A8 68 40";

    // The sections the handler's vector steps through: the lead-in, the sync and the block's
    // kind, the addresses, the bytes, and the check byte.
    private const string Lead = "C9 ?? D0 ?? A9 ?? 8D ?? ?? D0 ??";
    private const string More = "B0 ?? C9 ?? F0 ?? C9 ?? F0 ?? A9 ?? 8D ?? ?? D0 ?? A9 ?? 8D ?? ?? D0 ??";
    private const string Addresses = "B0 ?? 85 ?? EE ?? ?? AD ?? ?? C9 ?? D0 ?? A9 ?? 8D ?? ?? A9 ?? 8D ?? ?? D0 ??";
    private const string Bytes = "B0 ?? A0 00 C6 01 91 ?? E6 01 45 ?? 85 ?? A5 ?? C5 ?? D0 06 A5 ?? C5 ?? F0 09 E6 ?? D0 02 E6 ?? 4C ?? ?? A9 ?? 8D ?? ?? 4C ?? ??";
    private const string Check = "B0 ?? 45 ?? 85 ?? A9 ?? 8D ?? ?? 85 ??";

    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        Result result = new([], []);

        List<(TapeFile File, Values Values)> boots = [.. files
            .Where(f => f.Loader == RomProfile.Cbm && f.ContentGood && f.Content != null && f.HeaderBytes?.Length == 192)
            .Select(f => (File: f, Values: ValuesOf(f)))
            .Where(x => x.Values != null)
            .OrderBy(x => x.File.FirstWave)];

        if (boots.Count == 0) return result;

        LoaderReading reading = new(waves, c64Clock, taken, Loader);

        for (int at = 0; at < boots.Count; at++)
        {   int to = Math.Min(reading.Count, at + 1 < boots.Count ? boots[at + 1].File.FirstWave : waves.Count);
            Read(reading, waves, boots[at].File, boots[at].Values, to, result, token);
        }

        return result;
    }

    private static Values? ValuesOf(TapeFile f)
    {
        byte[] o = f.HeaderBytes!;

        int ip = Cyberload.Find(o, 0, o.Length, Interrupt);

        if (ip < 0) return null;

        // The bits the handler sets in the timer's control, and the inversion before its jump.
        if ((o[ip + 10] & 0x19) != 0x19 || o[ip + 28] != 0xff) return null;

        // The zero page byte the bit is rolled into and read back from, and the jump's page,
        // which is the handler's own.
        int count = o[ip + 16];
        int @base = Buffer + ip;

        if (o[ip + 26] != count || o[ip + 31] != (Buffer + ip + 29 >> 8)) return null;

        int vector = @base + 30;
        int page = o[ip + 31] << 8;

        int Index(int step)
        {   int at = step - Buffer;
            return at < 0 || at >= o.Length ? -1 : at;
        }

        // Whether the pattern starts right at the position.
        int Fits(int at, string pattern)
            => at >= 0 && Cyberload.Find(o, at, at, pattern) == at ? at : -1;

        // A section's write of the handler's jump target, to the given step.
        bool Sets(int at, int step)
            => o[at] == 0xa9 && o[at + 2] == 0x8d && (o[at + 3] | o[at + 4] << 8) == vector
                && (page | o[at + 1]) == step;

        int Branch(int at) => Buffer + at + 2 + (sbyte)o[at + 1];

        // The end sequence writes the same zero page byte.
        int end = Cyberload.Find(o, ip + 32, o.Length, End);

        if (end < 0 || o[end + 3] != count) return null;

        int end1 = Buffer + end;
        int end4 = end1 + 4;

        // Lead-in: the section the handler jumps to first, its branches to the end sequence, and
        // the next section written.
        int lead = Fits(Index(page | o[ip + 30]), Lead);

        if (lead < 0 || Branch(lead + 2) != end4 || Branch(lead + 9) != end1
            || !Sets(lead + 4, page | o[lead + 5])) return null;

        // The sync: the lead-in byte compared again, the branches out, the lead-in written back,
        // and the address section written.
        int more = Fits(Index(page | o[lead + 5]), More);

        if (more < 0 || o[more + 3] != o[lead + 1] || Branch(more) != end4
            || Branch(more + 4) != end1 || !Sets(more + 10, Buffer + lead)
            || Branch(more + 15) != end4 || Branch(more + 22) != end1) return null;

        // The addresses, stored through a self-modified pointer, and the byte section written.
        int addresses = Fits(Index(page | o[more + 18]), Addresses);

        if (addresses < 0 || Branch(more + 8) != Buffer + more + 17
            || !Sets(more + 17, page | o[more + 18]) || Branch(addresses) != end4
            || !Sets(addresses + 19, page | o[addresses + 20])
            || Branch(addresses + Margin) != end1) return null;

        int pointer = o[addresses + 3];
        int neighbour = Buffer + addresses + 3;

        if ((o[addresses + 5] | o[addresses + 6] << 8) != neighbour
            || (o[addresses + 8] | o[addresses + 9] << 8) != neighbour
            || o[addresses + 11] != pointer + 4 || o[addresses + 15] != pointer
            || (o[addresses + 17] | o[addresses + 18] << 8) != neighbour) return null;

        // The bytes: stored through the pointer, added into the exclusive or, the pointer compared
        // against the end and advanced, and the check section written.
        int bytes = Fits(Index(page | o[addresses + 20]), Bytes);

        if (bytes < 0 || Branch(bytes) != end4 || !Sets(bytes + 35, page | o[bytes + 36]))
            return null;

        int line = o[bytes + 11];

        if (o[bytes + 7] != pointer || o[bytes + 13] != line || o[bytes + 15] != pointer
            || o[bytes + 17] != pointer + 2 || o[bytes + 21] != pointer + 1
            || o[bytes + 23] != pointer + 3 || o[bytes + 27] != pointer
            || o[bytes + 31] != pointer + 1
            || (o[bytes + 33] | o[bytes + 34] << 8) != end1
            || (o[bytes + 41] | o[bytes + 42] << 8) != end1) return null;

        // The check byte: added into the exclusive or, the lead-in written back, and the flag
        // it stores.
        int check = Fits(Index(page | o[bytes + 36]), Check);

        if (check < 0 || Branch(check) != end4 || o[check + 3] != line
            || o[check + 5] != line || !Sets(check + 6, Buffer + lead))
            return null;

        int flag = o[check + 12];

        // The boot file's body installs the handler as the interrupt vector and waits on the flag.
        byte[] content = f.Content!;

        if (Cyberload.Find(content, 0, content.Length, $"A9 {@base & 0xff:X2} 8D FE FF A9 {@base >> 8:X2} 8D FF FF") < 0
            || Cyberload.Find(content, 0, content.Length, $"A5 {flag:X2} F0 FC") < 0) return null;

        // The timer's value, and the exclusive or and the flag cleared before loading.
        int control = Immediate(content, "8D 04 DD");
        int timerHigh = Immediate(content, "8D 05 DD");
        int towards = Immediate(content, $"85 {line:X2}");
        int nearby = Immediate(content, $"85 {flag:X2}");

        if (control < 0 || timerHigh < 0 || towards != 0 || nearby != 0) return null;

        return new Values(control | timerHigh << 8, o[lead + 1], o[more + 7], @base);
    }

    // The value a store writes: the immediate load before it, past any stores of the same value
    // in between.
    private static int Immediate(byte[] m, string pattern)
    {   int at = Cyberload.Find(m, 0, m.Length, pattern);

        if (at < 0) return -1;

        while (at >= 2)
        {   if (m[at - 2] == 0xa9) return m[at - 1];

            if (at >= 3 && m[at - 3] == 0x8d) at -= 3;
            else if (m[at - 2] == 0x85) at -= 2;
            else return -1;
        }

        return -1;
    }

    private static void Read(LoaderReading reading, Waves waves, TapeFile boot, Values v, int to,
        Result result, CancellationToken token)
    {   int timer = v.Timer;
        int number = 0;

        // The bit a pulse reads as: the timer's bit 15 inverted, after the cycles the handler
        // does not count.
        int Output(double cycles)
        {   long cy = Math.Max(0L, (long)cycles - Uncounted);
            long lo = cy <= timer ? timer - cy : timer;
            return (int)((lo >> 15) & 1) ^ 1;
        }

        int at = boot.EndWave;

        while (at + 64 < to)
        {   if ((at & 0xffff) == 0) token.ThrowIfCancellationRequested();

            if (reading.Skip(ref at)) continue;

            if (reading.LeadIn(at, v.Lead, MinLeadIn) is not { } lead) { at++; continue; }

            LoaderReading.Bits? bits = reading.Synced(at, lead, v.Lead, v.Sync, MinLeadIn,
                out int lastLead);

            if (bits == null) { at++; continue; }

            // Four header bytes: the start and the end, low byte first, the end included.
            int[] header = new int[4];

            for (int i = 0; i < 4 && (header[i] = bits.Byte()) >= 0; i++) ;

            if (header.Any(x => x < 0)) { at = Math.Max(at + 1, bits.At); continue; }

            int start = header[0] | header[1] << 8;
            int length = ((header[2] | header[3] << 8) - start & 0xffff) + 1;

            List<byte> body = new(length);
            int check = 0;

            for (int i = 0; i < length; i++)
            {   if ((i & 0xfff) == 0) token.ThrowIfCancellationRequested();

                int b = bits.Byte();
                if (b < 0) break;

                body.Add((byte)b);
                check ^= b;
            }

            bool whole = body.Count == length;
            int stored = whole ? bits.Byte() : -1;

            List<string> warnings = [];

            if (!whole) warnings.Add($"The block ends after {body.Count:N0} of its {length:N0} bytes");
            else if (stored < 0) warnings.Add("The block ends before its check byte");
            else if (stored != check) warnings.Add($"The check byte is ${stored:X2}; the bytes' exclusive or is ${check:X2}");

            TapeBlock block = reading.Block(bits, at, lastLead, bits.At, body.ToArray(), warnings,
                stored >= 0, stored >= 0 && stored != check, (byte)Math.Max(stored, 0),
                start, whole && stored >= 0, Output, Margin,
                $"CIA 2's timer A from ${timer:X4}", int.MaxValue);

            result.Blocks.Add(block);
            result.Files.Add(Make(waves, block, boot, v, ++number));
            at = Math.Max(block.TrailerEnd, at + 1);
        }
    }

    private static TapeFile Make(Waves waves, TapeBlock b, TapeFile boot, Values v, int number)
    {
        // The boot file's name and the number, the name cut short to stay within sixteen
        // characters.
        string head = boot.PlainName.TrimEnd();
        string tail = $"{number}";
        string text = head + " " + tail;
        if (text.Length > 16) text = head[..Math.Max(0, 15 - tail.Length)].TrimEnd() + " " + tail;

        var notes = LoaderReading.Notes(b, LoaderReading.Range(b.Start, b.Bytes.Length),
            $"Rasterload, in the tape header of the boot file at {Cyberload.Clock(waves, boot.FirstWave)}, its interrupt at ${v.At:X4}: CIA 2's timer A from ${v.Timer:X4}, " +
                $"a lead-in of ${v.Lead:X2}, sync ${v.Sync:X2}; the start and the end, low byte first, the end included; the check byte is the bytes' exclusive or");

        return new TapeFile
        {   Loader = Loader,
            Type = TapeFileType.NonRelocatable,
            Header = [],
            Data = [[b]],
            NameBytes = LoaderReading.Name(text),
            Start = b.Start,
            End = b.Start + b.Bytes.Length,
            Content = b.Good ? b.Bytes : null,
            ContentGood = b.Good,
            Notes = notes,
            FirstWave = b.LeaderWave,
            EndWave = b.TrailerEnd };
    }
}
