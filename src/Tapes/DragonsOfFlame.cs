namespace MediaAnalyzer.Tapes;

/// <summary>
/// The Dragons of Flame loader, which a boot file saved by the system tape routines carries in its body.
/// </summary>
/// <remarks>
/// The boot's bit routine waits for each of the tape's waves on CIA 1 and restarts CIA 2's timer A from its
/// latch: a wave the timer runs out in reads as a 1, and the bits come high bit first. The timer's value, the
/// lead-in byte and the sync byte are taken from the boot's code. Each block after the boot is a run of lead-in
/// bytes, the sync byte, the start and the end (low byte first, the end not included), the bytes, and a check
/// byte that is their exclusive or. Each block becomes a file of its own, named after the boot.
/// </remarks>
public static class DragonsOfFlame
{
    public static readonly TapeLoader Loader = new("Dragons of Flame", "C64");

    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    /// <summary>The timer's value, the lead-in and sync bytes, and where the bit routine is.</summary>
    private sealed record Values(int Timer, int Lead, int Sync, int At);

    private const int MinLeadIn = 8;
    private const int Margin = 31;

    /// <summary>Cycles past the timer's value from which a wave reads as a 1.</summary>
    private const int After = 12;

    // The load of timer A's latch; the bit routine, which waits for the edge, takes the underflow into the
    // carry, restarts the timer and rolls the bit in; the lead-in read until it stops, then the sync byte.
    private const string Timer = "A9 ?? 8D 04 DD A9 ?? 8D 05 DD";
    private const string Bits = "A9 10 2C 0D DC F0 FB AD 0D DD 4A A9 ?? 8D 0E DD 26 ?? 60";
    private const string Sync = "20 ?? ?? C9 ?? D0 F9 20 ?? ?? C9 ?? F0 F9 C9 ?? D0 EE";

    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var result = new Result([], []);
        var boots = files.Where(f => f.Loader == RomProfile.Cbm && f.ContentGood && f.Content is { Length: > 0 })
            .Select(f => (File: f, Values: ValuesOf(f))).Where(x => x.Values is not null)
            .OrderBy(x => x.File.FirstWave).ToList();
        if (boots.Count == 0)
            return result;

        var reading = new LoaderReading(waves, c64Clock, taken, Loader);
        for (var k = 0; k < boots.Count; k++)
        {
            var to = Math.Min(reading.Count, k + 1 < boots.Count ? boots[k + 1].File.FirstWave : waves.Count);
            Read(reading, waves, boots[k].File, boots[k].Values!, to, result, token);
        }
        return result;
    }

    private static Values? ValuesOf(TapeFile f)
    {
        var m = f.Content!;
        var timer = Cyberload.Find(m, 0, m.Length, Timer);
        var bits = Cyberload.Find(m, 0, m.Length, Bits);
        var sync = Cyberload.Find(m, 0, m.Length, Sync);

        // The timer restarted one-shot from its latch, and the same lead-in byte compared both times.
        if (timer < 0 || bits < 0 || sync < 0 || (m[bits + 12] & 0x19) != 0x19 || m[sync + 4] != m[sync + 11])
            return null;
        return new Values(m[timer + 1] | m[timer + 6] << 8, m[sync + 4], m[sync + 15], f.Start + bits);
    }

    private static void Read(LoaderReading reading, Waves waves, TapeFile boot, Values v, int to,
        Result result, CancellationToken token)
    {
        var timer = v.Timer;
        int Bit(double cycles) => cycles >= timer + After ? 1 : 0;

        var number = 0;
        var at = boot.EndWave;
        while (at + 64 < to)
        {
            if ((at & 0xFFFF) == 0)
                token.ThrowIfCancellationRequested();
            if (reading.Skip(ref at))
                continue;
            if (reading.LeadIn(at, v.Lead, MinLeadIn) is not { } lead
                || reading.Synced(at, lead, v.Lead, v.Sync, MinLeadIn, out var dataWave) is not { } bits)
            {
                at++;
                continue;
            }

            // The start and the end, low byte first, the end not included.
            var head = new int[4];
            for (var i = 0; i < 4 && (head[i] = bits.Byte()) >= 0; i++) { }
            if (head.Any(x => x < 0)) { at = Math.Max(at + 1, bits.At); continue; }
            var start = head[0] | head[1] << 8;
            var length = (head[2] | head[3] << 8) - start & 0xFFFF;

            var body = new List<byte>(length);
            var check = 0;
            for (var i = 0; i < length; i++)
            {
                if ((i & 0xFFF) == 0)
                    token.ThrowIfCancellationRequested();
                var b = bits.Byte();
                if (b < 0)
                    break;
                body.Add((byte)b);
                check ^= b;
            }

            var whole = body.Count == length;
            var stored = whole ? bits.Byte() : -1;
            var faults = new List<string>();
            if (!whole)
                faults.Add($"The block ends after {body.Count:N0} of its {length:N0} bytes");
            else if (stored < 0)
                faults.Add("The block ends before its check byte");
            else if (stored != check)
                faults.Add($"The check byte is ${stored:X2}; the bytes' exclusive or is ${check:X2}");

            var block = reading.Block(bits, at, dataWave, bits.At, [.. body], faults, stored >= 0,
                stored >= 0 && stored != check, (byte)Math.Max(stored, 0), start, whole && stored >= 0,
                Bit, Margin, $"CIA 2's timer A from ${timer:X4}");
            result.Blocks.Add(block);
            result.Files.Add(Make(waves, block, boot, v, ++number));
            at = Math.Max(block.TrailerEnd, at + 1);
        }
    }

    private static TapeFile Make(Waves waves, TapeBlock b, TapeFile boot, Values v, int number)
    {
        // The boot file's name and the number, the name cut short to stay within sixteen characters.
        var head = boot.PlainName.TrimEnd();
        var tail = $"{number}";
        var text = head + " " + tail;
        if (text.Length > 16)
            text = head[..Math.Max(0, 15 - tail.Length)].TrimEnd() + " " + tail;

        var notes = LoaderReading.Notes(b, LoaderReading.Range(b.Start, b.Bytes.Length),
            $"Dragons of Flame, from the boot file at {Cyberload.Clock(waves, boot.FirstWave)}, its bit routine at ${v.At:X4}: " +
            $"CIA 2's timer A from ${v.Timer:X4}, a lead-in of ${v.Lead:X2}, sync ${v.Sync:X2}; the start and the end, " +
            "low byte first; the check byte is the bytes' exclusive or");

        return new TapeFile
        {
            Loader = Loader,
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
            EndWave = b.TrailerEnd,
        };
    }
}
