namespace MediaAnalyzer.Tapes;

/// <summary>
/// What the loaders have in common whose code a boot file saved by the system tape routines carries, in its body
/// or in its tape header, and whose blocks after the boot are each a run of lead-in bytes, the sync bytes, a head
/// that says where the bytes go, the bytes and a check byte: the search for the boots, the reading of the blocks
/// after each, and the files made of them. Each loader keeps its own code patterns and says how its blocks differ
/// in a <see cref="Format"/>.
/// </summary>
internal static class LoaderBlocks
{
    private const int Buffer = 0x033C, BufferEnd = 0x03FC, Vector = 0x0302;
    private const int MinLeadIn = 8;
    private const int Margin = 31;

    /// <summary>Cycles past the timer's value from which a wave reads as a 1.</summary>
    private const int After = 12;

    /// <summary>
    /// How a loader's blocks travel: the bit its routine takes from a wave of so many cycles, and its timer as the
    /// faults name it; the lead-in byte and the sync bytes, high bit first (one sync byte) or low bit first; how many
    /// bytes the head has, and the start and the length it gives; and whether the check byte is the bytes' sum
    /// rather than their exclusive or.
    /// </summary>
    internal sealed record Format(Func<double, int> Bit, string Timer, int Lead, int[] Sync, bool LowFirst, int Head,
        Func<int[], (int Start, int Length)> Place, bool Sum);

    /// <summary>The timer's value, the lead-in and sync bytes, and where the bit routine and the sync are in the code.</summary>
    internal sealed record Code(int Timer, int Lead, int Sync, int Bits, int SyncAt);

    /// <summary>A block read after a boot, with what its loader found in the boot, its head, and its number after the boot, from 1.</summary>
    internal sealed record Found<T>(TapeFile Boot, T Values, TapeBlock Block, int[] Head, int Number);

    /// <summary>
    /// Reads the blocks after each boot file of <paramref name="rom"/> that <paramref name="valuesOf"/> finds the loader
    /// in, up to the next such boot, leaving out the blocks already taken.
    /// </summary>
    internal static List<Found<T>> Read<T>(Waves waves, IReadOnlyList<TapeFile> files, RomProfile rom, double clock,
        IReadOnlyList<TapeBlock> taken, TapeLoader loader, Func<TapeFile, T?> valuesOf, Func<T, Format> format,
        CancellationToken token) where T : class
    {
        var found = new List<Found<T>>();
        var boots = files.Where(f => f.Loader == rom)
            .Select(f => (File: f, Values: valuesOf(f))).Where(x => x.Values is not null)
            .OrderBy(x => x.File.FirstWave).ToList();
        if (boots.Count == 0)
            return found;

        var reading = new LoaderReading(waves, clock, taken, loader);
        for (var k = 0; k < boots.Count; k++)
        {
            var (boot, values) = (boots[k].File, boots[k].Values!);
            var to = Math.Min(reading.Count, k + 1 < boots.Count ? boots[k + 1].File.FirstWave : waves.Count);
            var number = 0;
            foreach (var (block, head) in Blocks(reading, boot.EndWave, to, format(values), token))
                found.Add(new Found<T>(boot, values, block, head, ++number));
        }
        return found;
    }

    /// <summary>The blocks from wave <paramref name="at"/> up to <paramref name="to"/>, each with its head.</summary>
    private static List<(TapeBlock Block, int[] Head)> Blocks(LoaderReading reading, int at, int to, Format f,
        CancellationToken token)
    {
        var blocks = new List<(TapeBlock, int[])>();
        while (at + 64 < to)
        {
            if ((at & 0xFFFF) == 0)
                token.ThrowIfCancellationRequested();
            if (reading.Skip(ref at))
                continue;
            if (Synced(reading, ref at, f, out var dataWave) is not { } bits)
                continue;
            int Byte() => f.LowFirst ? bits.LowFirst() : bits.Byte();

            var head = new int[f.Head];
            for (var i = 0; i < head.Length && (head[i] = Byte()) >= 0; i++) { }
            if (head.Any(x => x < 0)) { at = Math.Max(at + 1, bits.At); continue; }
            var (start, length) = f.Place(head);

            var body = new List<byte>(length);
            var check = 0;
            for (var i = 0; i < length; i++)
            {
                if ((i & 0xFFF) == 0)
                    token.ThrowIfCancellationRequested();
                var b = Byte();
                if (b < 0)
                    break;
                body.Add((byte)b);
                check = f.Sum ? check + b & 0xFF : check ^ b;
            }

            var whole = body.Count == length;
            var stored = whole ? Byte() : -1;
            var faults = new List<string>();
            if (!whole)
                faults.Add($"The block ends after {body.Count:N0} of its {length:N0} bytes");
            else if (stored < 0)
                faults.Add("The block ends before its check byte");
            else if (stored != check)
                faults.Add($"The check byte is ${stored:X2}; the bytes' {(f.Sum ? "sum" : "exclusive or")} is ${check:X2}");

            var block = reading.Block(bits, at, dataWave, bits.At, [.. body], faults, stored >= 0,
                stored >= 0 && stored != check, (byte)Math.Max(stored, 0), start, whole && stored >= 0,
                f.Bit, Margin, f.Timer);
            blocks.Add((block, head));
            at = Math.Max(block.TrailerEnd, at + 1);
        }
        return blocks;
    }

    /// <summary>
    /// The bits after the lead-in and the sync bytes at wave <paramref name="at"/>; null where there are none, with
    /// <paramref name="at"/> moved on to where the search goes on.
    /// </summary>
    private static LoaderReading.Bits? Synced(LoaderReading reading, ref int at, Format f, out int dataWave)
    {
        dataWave = -1;
        if (!f.LowFirst)
        {
            if (reading.LeadIn(at, f.Lead, MinLeadIn) is { } found
                && reading.Synced(at, found, f.Lead, f.Sync[0], MinLeadIn, out dataWave) is { } synced)
                return synced;
            at++;
            return null;
        }

        // The lead-in's waves stand in the order its bits travel, so its byte is looked for turned round.
        if (reading.LeadIn(at, Reverse(f.Lead), MinLeadIn) is not { } lead)
        {
            at++;
            return null;
        }
        var bits = new LoaderReading.Bits(WaveBits.With(reading.Waves, at, reading.Limit(at), 0, lead.zero, lead.one));
        int b, leads = 0;
        while ((b = bits.LowFirst()) == f.Lead)
            leads++;
        if (leads < MinLeadIn || b != f.Sync[0] || f.Sync.Skip(1).Any(s => bits.LowFirst() != s))
        {
            at = Math.Max(at + 1, bits.At);
            return null;
        }
        dataWave = bits.At;
        bits.Forget();
        return bits;
    }

    private static int Reverse(int b)
    {
        var r = 0;
        for (var i = 0; i < 8; i++)
            r |= (b >> i & 1) << (7 - i);
        return r;
    }

    /// <summary>
    /// The code a boot file of two bytes loaded at $0302, BASIC's main-loop vector, sends BASIC on to: the tape
    /// header, read into the buffer at $033C, from the address they name on, and that address; null for any other file.
    /// </summary>
    internal static (byte[] Code, int Entry)? InHeader(TapeFile f)
    {
        if (!f.ContentGood || f.Start != Vector || f.Content is not [var low, var high]
            || f.HeaderBytes is not { Length: 192 } header)
            return null;
        var entry = low | high << 8;
        return entry is < Buffer or >= BufferEnd ? null : (header[(entry - Buffer)..], entry);
    }

    /// <summary>
    /// The load of the timer's latch, the bit routine and the sync in the code, where all three are there, the bit
    /// routine restarts the timer one-shot from its latch (with the value <paramref name="control"/> bytes into it),
    /// and the same lead-in byte is compared both times; else null.
    /// </summary>
    internal static Code? CodeOf(byte[] m, string timer, string bits, string sync, int control)
    {
        var t = Cyberload.Find(m, 0, m.Length, timer);
        var b = Cyberload.Find(m, 0, m.Length, bits);
        var s = Cyberload.Find(m, 0, m.Length, sync);
        if (t < 0 || b < 0 || s < 0 || (m[b + control] & 0x19) != 0x19 || m[s + 4] != m[s + 11])
            return null;
        return new Code(m[t + 1] | m[t + 6] << 8, m[s + 4], m[s + 15], b, s);
    }

    /// <summary>The bit of a routine that restarts the timer at each wave: a wave the timer runs out in reads as a 1.</summary>
    internal static Func<double, int> RunsOut(int timer) => cycles => cycles >= timer + After ? 1 : 0;

    /// <summary>
    /// The bit of a routine that compares the high byte the timer has counted down to at the wave's end with a
    /// cut-off: at or below it, a long wave, a 1. A timer that ran out stops at its latch.
    /// </summary>
    internal static Func<double, int> HighByte(int timer, int cut) =>
        cycles => (cycles < timer ? timer - (int)cycles : timer) >> 8 <= cut ? 1 : 0;

    /// <summary>The word at <paramref name="at"/> in the head, low byte first.</summary>
    internal static int Word(int[] head, int at) => head[at] | head[at + 1] << 8;

    /// <summary>The start and the end at <paramref name="at"/> in the head, low bytes first, the end not included.</summary>
    internal static (int Start, int Length) StartAndEnd(int[] head, int at) =>
        (Word(head, at), Word(head, at + 2) - Word(head, at) & 0xFFFF);

    /// <summary>The boot file's name and the number, the name cut short to stay within sixteen characters.</summary>
    internal static byte[] Name(TapeFile boot, int number)
    {
        var head = boot.PlainName.TrimEnd();
        var tail = $"{number}";
        var text = head + " " + tail;
        if (text.Length > 16)
            text = head[..Math.Max(0, 15 - tail.Length)].TrimEnd() + " " + tail;
        return LoaderReading.Name(text);
    }

    /// <summary>A block as a file of its own, its notes the block's range, how it was read and its faults.</summary>
    internal static TapeFile File(TapeLoader loader, TapeBlock b, byte[] name, string how) =>
        File(loader, b, name, LoaderReading.Notes(b, LoaderReading.Range(b.Start, b.Bytes.Length), how));

    /// <summary>A block as a file of its own, with the notes given.</summary>
    internal static TapeFile File(TapeLoader loader, TapeBlock b, byte[] name, List<string> notes) => new()
    {
        Loader = loader,
        Type = TapeFileType.NonRelocatable,
        Header = [],
        Data = [[b]],
        NameBytes = name,
        Start = b.Start,
        End = b.Start + b.Bytes.Length,
        Content = b.Good ? b.Bytes : null,
        ContentGood = b.Good,
        Notes = notes,
        FirstWave = b.LeaderWave,
        EndWave = b.TrailerEnd,
    };
}
