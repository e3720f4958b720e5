namespace MediaAnalyzer.Tapes;

/// <summary>
/// A loader that times each of the tape's waves with CIA 1's timer A. The interrupt stops the
/// timer at every wave, reads its high byte and starts the timer again from the same count. A
/// high byte below the cut-off is a 1.
///
/// A block comes after a lead, seven 1s and a 0. It holds a two-byte ID, where the bytes go and
/// how many, low bytes first. It has no check byte.
///
/// The loader's settings come from the file that holds it. The blocks to read come from the boot
/// files that call it: each call passes a row of the table at the loader's end, and that row
/// names the block it asks for.
/// </summary>
public static class HeMan
{
    public static readonly TapeLoader Loader = new("HeMan", "C64");

    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    private sealed record Values(TapeFile File, int Timer, int Compare, int Table, int Entry, int Irq);

    private const int LeadWaves = 64;
    private const double LeadSpread = 0.2;
    private const int Margin = 24;
    private const int Uncounted = 25;

    // The interrupt routine: it stops the timer, keeps its high byte, sets the latch and starts
    // the timer again.
    private const string Interrupt = "AD 0D DC 29 10 F0 ?? A9 ?? 8D 0E DC AD 05 DC "
        + "85 ?? A9 ?? 8D 04 DC A9 ?? 8D 05 DC A9 ?? 8D 0E DC A6 ?? D0 ??";

    // What follows it: the compare that shifts in each bit, the wait for the lead's seven 1s and
    // a 0, the six head bytes, and the store that counts the length down.
    private const string Steps = "A5 ?? C9 ?? 26 ?? A5 ?? 49 FF C9 FE F0 03 4C ?? ?? A2 01 86 ?? "
        + "4C ?? ?? A5 ?? C9 ?? A9 00 26 ?? C6 ?? F0 03 4C ?? ?? A5 ?? 49 FF 85 ?? E0 07 B0 4B "
        + "A5 ?? E0 01 D0 0C CD ?? ?? F0 3A A9 00 85 ?? 4C ?? ?? E0 02 D0 0C CD ?? ?? F0 2A A9 00 "
        + "85 ?? 4C ?? ?? E0 03 D0 06 8D ?? ?? 4C ?? ?? E0 04 D0 06 8D ?? ?? 4C ?? ?? E0 05 D0 05 "
        + "85 ?? 4C ?? ?? E0 06 D0 02 85 ?? E8 86 ?? 4C ?? ?? A5 ?? C6 01 8D ?? ?? E6 01 AD ?? ?? "
        + "18 69 01 8D ?? ?? 90 06 EE ?? ?? EE 20 D0 A5 ?? 38 E9 01 85 ?? A5 ?? E9 00 85 ?? A5 ?? "
        + "05 ?? D0 04 A9 01 85 ??";

    // The call: the number passed in A picks a row of the table, and the row's two bytes go where
    // the reader compares the ID.
    private const string Entry = "0A AA BD ?? ?? 8D ?? ?? BD ?? ?? 8D ?? ??";

    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var result = new Result([], []);

        var bootFiles = files
            .Where(f => f.Loader == RomProfile.Cbm && f.ContentGood && f.Content is not null)
            .OrderBy(f => f.FirstWave).ToList();

        var values = bootFiles.Select(ValuesOf).OfType<Values>().ToList();
        if (values.Count == 0) return result;

        var reading = new LoaderReading(waves, c64Clock, taken, Loader);

        for (var n = 0; n < values.Count; n++)
        {
            var v = values[n];
            var from = n > 0 ? values[n - 1].File.EndWave : 0;

            // The blocks that each file between the loaders asks for, in the order of its code.
            // Files that ask for nothing are skipped rather than cutting the list short, so
            // these are the boot's calls in order, each taken from the file that makes it.
            var asked = bootFiles
                .Where(f => f.FirstWave >= from && f.FirstWave <= v.File.FirstWave)
                .Select(f => (f, calls: Calls(f, v))).Where(x => x.calls.Count > 0).ToList();
            if (asked.Count == 0) continue;
            var hookEnd = Math.Min(reading.Count, n + 1 < values.Count ? values[n + 1].File.FirstWave : waves.Count);
            Read(reading, waves, v, asked[^1].f, [.. asked.SelectMany(x => x.calls)],
                v.File.EndWave, hookEnd, result, token);
        }
        return result;
    }

    // The loader in a file: its interrupt, the reader after it, and the table its calls use.
    private static Values? ValuesOf(TapeFile f)
    {
        var m = f.Content!;
        for (var k = Cyberload.Find(m, 0, m.Length, Interrupt);
             k >= 0;
             k = Cyberload.Find(m, k + 1, m.Length, Interrupt))
        {
            if ((m[k + 8] & 0x01) != 0) continue;          // The timer stopped
            if ((m[k + 28] & 0x29) != 0x09) continue;      // and started one-shot, counting cycles

            var irq = k;
            var s = k + 36;
            if (Cyberload.Find(m, s, s, Steps) != s) continue;
            if (m[s + 1] != m[k + 16] || m[s + 25] != m[k + 16] || m[s + 27] != m[s + 3]) continue;   // The high byte and the cut-off
            if (new[] { 7, 31, 40, 44, 50, 125 }.Any(x => m[s + x] != m[s + 5])) continue;   // The byte shifted in
            if (new[] { 20, 63, 79, 120 }.Any(x => m[s + x] != m[k + 33])) continue;   // The bit counter
            if (new[] { 151, 156, 164 }.Any(x => m[s + x] != m[s + 108])) continue;    // The store address, low
            if (new[] { 158, 162, 166 }.Any(x => m[s + x] != m[s + 117])) continue;    // and high

            // The store the reader rewrites, and every place that rewrites it, must agree.
            var timer = f.Start + s + 128;
            int At(int p) => m[p] | m[p + 1] << 8;
            if (At(s + 88) != timer + 1 || At(s + 98) != timer + 2) continue;
            if (At(s + 134) != timer + 1 || At(s + 140) != timer + 1 || At(s + 145) != timer + 2) continue;

            // The call that copies a table row to where the reader compares the ID; the row's
            // base must lie in the file.
            for (var e = Cyberload.Find(m, 0, m.Length, Entry);
                 e >= 0;
                 e = Cyberload.Find(m, e + 1, m.Length, Entry))
            {
                var entry = At(e + 3);
                var table = entry - f.Start;

                if (At(e + 9) != entry + 1 || At(e + 6) != At(s + 56) || At(e + 12) != At(s + 72)) continue;
                if (table < 0 || table + 1 >= m.Length) continue;

                return new Values(f, m[k + 18] | m[k + 23] << 8, m[s + 3], table, f.Start + e, f.Start + irq);
            }
        }
        return null;
    }

    // The IDs a boot file asks for: each LDA #n followed by a JSR to the call, or to a JMP to
    // it, picks row n of the table, in the order they appear.
    private static List<(int, int)> Calls(TapeFile f, Values v)
    {
        var content = v.File.Content!;
        var runs = new HashSet<int> { v.Entry };
        for (var i = 0; i + 2 < content.Length; i++)
            if (content[i] == 0x4C && (content[i + 1] | (content[i + 2] << 8)) == v.Entry)
                runs.Add(v.File.Start + i);

        var boot = f.Content!;
        var asked = new List<(int, int)>();
        for (var i = 0; i + 4 < boot.Length; i++)
        {
            if (boot[i] != 0xA9 || boot[i + 2] != 0x20)         // LDA #lo / JSR
                continue;
            if (!runs.Contains(boot[i + 3] | (boot[i + 4] << 8))) continue;

            var row = v.Table + ((boot[i + 1] << 1) & 0xFF);    // $00, $02, ... every 2
            if (row + 1 >= content.Length) continue;
            asked.Add((content[row], content[row + 1]));
        }
        return asked;
    }

    // From the end of the loader's file to where the next loader's file starts.
    private static void Read(LoaderReading reading, Waves waves, Values v, TapeFile boot,
        List<(int Low, int High)> asked, int from, int to, Result result, CancellationToken token)
    {
        var w = waves.Micro;

        // A wave's cycles, less those before the interrupt stops the timer, counted down from
        // its start; a high byte below the cut-off is a 1.
        int Compare(double cycles)
        {
            var lag = Math.Max(0L, (long)cycles - Uncounted);
            return (lag <= v.Timer ? v.Timer - lag : v.Timer) >> 8 < v.Compare ? 1 : 0;
        }

        var step = 0;                  // The next call the boot makes of the reader
        for (var i = from; i + LeadWaves < to;)
        {
            if ((i & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            if (reading.Skip(ref i)) continue;
            var run = Run(w, i);
            if (run is not ({ } period, { } after) || after + 49 >= to) { i++; continue; }

            // The short waves after the lead set the size of a 0; the first of them must be one.
            var threshold = period / 1.3;
            double sum = 0;
            var n = 0;
            for (var j = after; j < after + 48; j++)
                if (w[j] < threshold) { sum += w[j]; n++; }
            if (w[after] >= threshold || n == 0 || sum / n < period / 3) { i = after; continue; }

            var bits = new LoaderReading.Bits(
                WaveBits.With(waves, i, reading.Limit(i), 0, sum / n, period));
            while (bits.At < after && bits.Bit() == 1) { }   // The lead's 1s, then a 0
            if (bits.At != after || bits.Bit() != 0) { i = after; continue; }

            var gap = bits.At;
            bits.Forget();

            // The head: the ID, where the bytes go and how many, low bytes first. Only a block
            // whose ID the boot asks for somewhere is read.
            var head = new int[6];
            for (var k = 0; k < 6 && (head[k] = bits.Byte()) >= 0; k++) { }
            if (head.Any(x => x < 0) || !asked.Contains((head[0], head[1]))) { i = after; continue; }

            var address = head[2] | (head[3] << 8);
            var length = head[4] | (head[5] << 8);
            var length0 = length is 0 ? 65536 : length;

            var bytes = new List<byte>(length0);
            for (var j = 0; j < length0; j++)
            {
                if ((j & 0xFFF) == 0) token.ThrowIfCancellationRequested();
                var b = bits.Byte();
                if (b < 0) break;
                bytes.Add((byte)b);
            }
            var nameBad = bytes.Count != length0;

            var trouble = new List<string>();
            if (nameBad) trouble.Add($"The block ends after {bytes.Count:N0} of its {length0:N0} bytes");

            var id = (head[0], head[1]);
            string why;
            if (step < asked.Count && asked[step] == id) { why = $"the boot's call {step + 1} of {asked.Count} asks for it"; step++; }
            else
            {
                why = step < asked.Count
                    ? $"the boot asks for {Id(asked[step])} here, so the loader passes it by"
                    : "the boot asks for no more blocks, so the loader does not read it";
                trouble.Add($"The boot does not ask for this block here: {why}");
            }

            var block = reading.Block(bits, i, gap, bits.At, [.. bytes], trouble,
                false, false, 0, address, !nameBad,
                Compare, Margin, $"CIA 1's timer A from ${v.Timer:X4}");

            if (trouble.Count > 0 && !nameBad) block = block with { ChecksumBad = true };   // A block passed by is no longer whole
            result.Blocks.Add(block);
            result.Files.Add(Make(waves, block, boot, v, id, why));

            i = Math.Max(block.TrailerEnd, i + 1);
        }
    }

    // The lead: 64 waves within a fifth of their mean, which is under 6720, and the run of the
    // waves after them that stay within a fifth of it.
    private static (double Period, int After)? Run(double[] w, int k)
    {
        double sum = 0;
        for (var j = 0; j < LeadWaves; j++) sum += w[k + j];
        var period = sum / 64;
        if (period >= 6720) return null;

        for (var j = 0; j < LeadWaves; j++)
            if (Math.Abs(w[k + j] - period) > period * LeadSpread) return null;

        var after = k + LeadWaves;
        while (after < w.Length && Math.Abs(w[after] - period) <= period * LeadSpread) after++;
        return (period, after);
    }

    private static string Id((int Low, int High) id) =>
        id.Low is >= 32 and < 127 && id.High is >= 32 and < 127
            ? $"\"{(char)id.Low}{(char)id.High}\""
            : $"${id.Low:X2} ${id.High:X2}";

    // The file is named after the boot file with the ID at its end, cut to 16 characters.
    private static TapeFile Make(Waves waves, TapeBlock b, TapeFile boot, Values v,
        (int Low, int High) id, string what)
    {
        var stem = boot.PlainName.TrimEnd();
        var ends = Id(id) is ['"', ..] ? $"{(char)id.Low}{(char)id.High}" : $"{id.Low:X2}{id.High:X2}";
        var tail = stem + " " + ends;
        const int width = 16;
        if (tail.Length > width) tail = stem[..Math.Max(0, width - ends.Length - 1)].TrimEnd() + " " + ends;

        var notes = LoaderReading.Notes(b,
            LoaderReading.Range(b.Start, b.Bytes.Length),
            $"The loader in the file at {Cyberload.Clock(waves, v.File.FirstWave)}, its interrupt "
            + $"at ${v.Irq:X4}, called at ${v.Entry:X4} from the boot file at {Cyberload.Clock(waves, boot.FirstWave)}: "
            + $"CIA 1's timer A from ${v.Timer:X4}, stopped at each wave, a high byte below ${v.Compare:X2} a 1; "
            + $"seven 1s and a 0, ID {Id(id)}, where the bytes go and how many, low bytes first; no check byte; {what}");

        return new TapeFile
        {
            Loader = Loader,
            Type = TapeFileType.NonRelocatable,
            Header = [],
            Data = [[b]],
            NameBytes = LoaderReading.Name(tail),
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
