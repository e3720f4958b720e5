namespace MediaAnalyzer.Tapes;

/// <summary>
/// The Trilogic loader and the programs that carry it.
/// </summary>
/// <remarks>
/// A boot file of two bytes at $029F names the buffer address. The loader's
/// code is looked for in the header bytes from that address on, and its timer
/// value, lead-in byte and countdown start are taken from that code. Each
/// block read with it becomes a file of its own.
/// </remarks>
public static class Trilogic
{
    public static readonly TapeLoader Loader = new("Trilogic", "C64");

    // Byte patterns of the loader's code, looked for in the boot header;
    // "??" matches any byte.
    private const string Timer = "A2 ?? 8E 04 DD A0 ?? 8C 05 DD";
    private const string BitRoutine = "48 AD 20 D0 49 ?? 8D 20 D0 A9 10 2C 0D DC F0 FB AD 0D DD 4A A9 ?? 8D 0E DD 68 2A 90 E3 60";
    private const string Sync = "09 80 20 ?? ?? C9 ?? D0 F7 20 ?? ?? C9 ?? F0 F9 A2 ?? D0 03 20 ?? ?? 86 FB C5 FB D0 E3 CA 10 F4";
    private const string Addresses = "E8 20 ?? ?? 95 AC E0 03 90 F6";
    private const string Store = "20 ?? ?? C6 01 91 AC E6 01 65 90 85 90 E6 AC D0 05 EE 20 D0 E6 AD A5 AC C5 AE D0 E4 A5 AD C5 AF D0 DE";
    private const string Check = "20 ?? ?? C5 90 F0";

    /// <summary>The lead-in the loader counts before its start bytes.</summary>
    private const int MinLeadIn = 8;

    /// <summary>The margin passed on to the block's reading.</summary>
    private const int Margin = 31;

    /// <summary>Cycles above the timer value from which a wave reads as a one.</summary>
    private const int After = 12;

    /// <summary>The tape buffer the boot header lies in.</summary>
    private const int Buffer = 0x33C, BufferEnd = 0x3FC;

    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var result = new Result([], []);

        // The boot files that carry a copy of the loader, in the order they
        // end; each block is read with the last one before it.
        var boots = files
            .Where(f => f.Loader == RomProfile.Cbm)
            .Select(BootIn)
            .OfType<Boot>()
            .OrderBy(b => b.File.EndWave).ToList();
        if (boots.Count == 0)
            return result;

        var reading = new LoaderReading(waves, c64Clock, taken, Loader);
        var nameRemains = new Dictionary<Boot, int>();
        int k = boots[0].File.EndWave;
        while (k + 64 < reading.Count)
        {
            if ((k & 0xFFFF) == 0)
                token.ThrowIfCancellationRequested();
            if (reading.Skip(ref k)) continue;
            var boot = boots.Last(b => b.File.EndWave <= k);
            if (reading.LeadIn(k, boot.Lead, MinLeadIn) is not { } lengths)
            {
                ++k;
                continue;
            }

            var (block, wave) = Read(reading, waves, boot, k, lengths, token);
            if (block is null)
            {
                k = Math.Max(k + 1, wave);
                continue;
            }
            var next = nameRemains.GetValueOrDefault(boot) + 1;
        nameRemains[boot] = next;
            result.Blocks.Add(block);
            result.Files.Add(Make(waves, boot, block, next));
            k = Math.Max(block.TrailerEnd, k + 1);
        }
        return result;
    }

    /// <summary>One copy of the loader, found in a boot file's header.</summary>
    /// <param name="Timer">The value the CIA timer is started from.</param>
    /// <param name="Lead">The lead-in byte the routine counts before its start bytes.</param>
    /// <param name="Countdown">The first byte of the countdown that runs down by one to $00.</param>
    /// <param name="At">The buffer address the boot file names.</param>
    private sealed record Boot(int Timer, int Lead, int Countdown, int At, TapeFile File);

    /// <summary>The boot program's file header, with the loader's own values taken from the code it carries.</summary>
    private static Boot? BootIn(TapeFile f)
    {
        byte[]? body, bytes;
        if (f.ContentGood
            && f.Content is [_, _] header && f.Start == 0x29F
            && f.HeaderBytes is { Length: 192 } bs)
        {
            body = header; bytes = bs;
        }
        else
            return null;

        var buffer = body[0] | body[1] << 8;
        if (buffer is < Buffer or >= BufferEnd)
            return null;

        var b = bytes[(buffer - Buffer)..];
        var timer = Cyberload.Find(b, 0, b.Length, Timer);
        var bits = Cyberload.Find(b, 0, b.Length, BitRoutine);
        var sync = Cyberload.Find(b, 0, b.Length, Sync);
        if (timer < 0 || bits < 0 || sync < 0
            || Cyberload.Find(b, 0, b.Length, Addresses) < 0
            || Cyberload.Find(b, 0, b.Length, Store) < 0
            || Cyberload.Find(b, 0, b.Length, Check) < 0)
            return null;

        return (b[bits + 21] & 0x19) == 0x19 && b[sync + 6] == b[sync + 13]
            ? new(b[timer + 1] | b[timer + 6] << 8, b[sync + 6], b[sync + 17], buffer, f)
            : null;
    }

    /// <summary>
    /// One block of the loader at <paramref name="k"/>, the lead-in's lengths already found.
    /// </summary>
    /// <remarks>
    /// The lead-in bytes are followed by a countdown to $00, then the start and end address,
    /// the bytes, and a check byte: the sum of the bytes, each with one added.
    /// </remarks>
    private static (TapeBlock? Block, int Wave) Read(LoaderReading reading, Waves waves, Boot boot, int k, (double A, double B) lengths, CancellationToken token)
    {
        var r = new LoaderReading.Bits(WaveBits.With(waves, k, reading.Limit(k), 0, lengths.A, lengths.B));
        int b, n = 0;
        while ((b = r.Byte()) == boot.Lead)
            n++;
        if (n < MinLeadIn)
            return (null, Math.Max(r.At, k + 1));
        for (var i = boot.Countdown; i >= 0; i--)
        {
            if (b != i)
                return (null, Math.Max(r.At, k + 1));
            if (i > 0)
                b = r.Byte();
        }
        var dataAt = r.At;
        r.Forget();
        var head = new int[4];
        for (var i = 0; i < 4; i++)
            if ((head[i] = r.Byte()) < 0)
                return (null, Math.Max(r.At, k + 1));
        var start = head[0] | head[1] << 8;
        var length = (head[2] | head[3] << 8) - start & 0xFFFF;
        if (length == 0)
            length = 65536;

        var body = new List<byte>(length);
        int sum = 0;
        for (var i = 0; i < length; i++)
        {
            if ((i & 0xFFF) == 0)
                token.ThrowIfCancellationRequested();
            if (r.Byte() is { } x and >= 0)
            {
                body.Add((byte)x);
                sum = (sum + x + 1) & 0xFF;
            }
            else
                break;
        }

        var complete = body.Count == length;
        var check = complete ? r.Byte() : -1;
        var doubt = new List<string>();
        if (!complete)
            doubt.Add($"The block ends after {body.Count:N0} of its {length:N0} bytes");
        else if (check < 0)
            doubt.Add("The block ends before its check byte");
        else if (check != sum)
            doubt.Add($"The check byte is ${check:X2}; the bytes' sum, each with one more, is ${sum:X2}");

        var timer = boot.Timer;
        var block = reading.Block(r, k, dataAt, r.At, body.ToArray(), doubt,
            check >= 0, check >= 0 && check != sum, (byte)Math.Max(check, 0),
            start, complete && check >= 0,
            // A wave at least After cycles longer than the timer value reads as a one.
            cycles => cycles >= timer + After ? 1 : 0,
            Margin, $"started from ${timer:X4}", int.MaxValue);
        return (block, block.TrailerEnd);
    }

    private static TapeFile Make(Waves waves, Boot boot, TapeBlock b, int number)
    {
        var notes = LoaderReading.Notes(b,
            LoaderReading.Range(b.Start, b.Bytes.Length),
            $"Trilogic, run at ${boot.At:X4} in the header of {boot.File.PlainName.TrimEnd()} " +
            $"at {Cyberload.Clock(waves, boot.File.FirstWave)}: timer ${boot.Timer:X4}, " +
            $"a lead-in of ${boot.Lead:X2}, a countdown from ${boot.Countdown:X2} to $00; " +
            "the check byte is the bytes' sum, each with one more");

        return new()
        {
            Loader = Loader,
            Type = TapeFileType.NonRelocatable,
            Header = [],
            Data = [[b]],
            NameBytes = LoaderReading.Name($"{boot.File.PlainName.TrimEnd()} {number}"),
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
