using System.Diagnostics.CodeAnalysis;
namespace MediaAnalyzer.Tapes;

/// <summary>Cyberload, CRL's tape loader on the C64: a first stage in the header of a CBM file, and a second stage that the first one loads.</summary>
public static class Crl
{
    #region API
    /// <summary>The blocks the loaders move and the files they come in.</summary>
    [SuppressMessage("Performance", "CA1815", Justification = "Equality never apply, so there are no equality operators to define")]
    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    /// <summary>Reads out every block a Cyberload loader brings in: each first stage sitting in the header of a CBM file, and every second-stage block that the first stage's loaded code requests.</summary>
    public static Result Find(Waves waves, System.Collections.Generic.IReadOnlyList<TapeFile> files, double c64Clock, System.Collections.Generic.IReadOnlyList<TapeBlock> taken, System.Threading.CancellationToken token = default)
    {
        Result result = new([], []);
        var boots = files.Where(f => f.Loader == RomProfile.Cbm).Select(BootIn).OfType<Boot>().OrderBy(b => b.File.EndWave).ToList();
        if (boots.Count == 0)
            return result;
        LoaderReading reading = new(waves, c64Clock, taken, Loader);
        foreach (var boot in boots)
        {
            int until = files.Where(x => x.FirstWave > boot.File.EndWave).Select(x => x.FirstWave).DefaultIfEmpty(waves.Count).Min();
            int k = boot.File.EndWave;
            if (result.Blocks.Count > 0)
                k = Math.Max(k, result.Blocks[^1].TrailerEnd);
            byte[] m = boot.Memory;
            int place = 0;
            // The first stage loads its block; the second stage found in it then loads its own requests.
            if (Next(reading, ref k, until, boot.First, boot.Load, c64Clock, token) is { } one)
            {
                Place(one, boot.First, boot.Load, null);
                var (stage, calls) = SecondIn(m, boot.Load);
                if (stage is not null)
                    foreach (var call in calls)
                    {
                        if (Next(reading, ref k, until, stage, call, c64Clock, token) is not { } two)
                            break;
                        Place(two, stage, call, stage);
                    }
            }
            void Place(TapeBlock b, Stage stage, Request call, [AllowNull] Stage by)
            {
                place++;
                for (int i = 0; i < b.Bytes.Length; i++)
                    m[(b.Start + i) & 0xFFFF] = b.Bytes[i];
                result.Blocks.Add(b);
                result.Files.Add(Make(waves, boot, stage, by is not null, call, b, place));
            }
        }
        return result;
    }
    #endregion

    /// <summary>The loader the blocks are reported with.</summary>
    public static readonly TapeLoader Loader = new("CRL", "C64");
    private const int Margin = 33;
    private const int After = 1;
    /// <summary>Where the tape header lands in memory.</summary>
    private const int Buffer = 0x33C;
    /// <summary>The first stage's setup of the page count before its call.</summary>
    private const string Setup = "A2 ?? 86 ?? A9 ?? 85 ?? 85 01 A9 ?? 85 ??";
    /// <summary>The window check: the two halves loaded into the timer, the wave count, and the halving.</summary>
    private const string Window = "A9 00 8D 06 DD 8D 04 DD A5 ?? 8D 05 DD A5 ?? 8D 07 DD A0 00 A2 ?? A9 19 8D 0E DD 8D 0F DD AD 0D DC 29 10 F0 F9 AD 0D DD 8C 0F DD 8C 0E DD 29 03 C9 01 D0 ?? CA D0 ?? 46 ?? 46 ?? 90 ??";
    /// <summary>The timer set up for reading the bits.</summary>
    private const string Bits = "A9 ?? 8D 05 DD A2 00 A0 19 8C 0E DD A9 08 85 02 AD 0D DC 29 10 F0 F9 8C 0E DD";
    /// <summary>The routine that shifts each bit in and stores the byte, page by page.</summary>
    private const string Store = "AD 0D DD 4A 7E ?? ?? C6 02 D0 ?? E8 D0 ?? EE ?? ?? C6 ?? D0 ??";
    /// <summary>A loader routine: the window halves, the wave count, the timer, the store operand, where the page count sits, and its entry.</summary>
    private sealed record Stage([property: SuppressMessage("Design", "CA1720")] int A, int B, int Count, int Timer, int Operand, int PagesAt, int At);
    /// <summary>A load request: where it goes, how many pages, and where the call is.</summary>
    private sealed record Request(int Start, int Pages, int At);
    /// <summary>The first stage reached in a CBM file's header, and the loader's own wording in it.</summary>
    private sealed record Boot(TapeFile File, string Name, Stage First, Request Load, int Run, byte[] Memory);
    static Boot? BootIn(TapeFile f)
    {
        if (!f.ContentGood || f.Content is not { } content || f.HeaderBytes is not { Length: >= 21 } h)
            return null;
        int n = f.End - f.Start;
        if (f.Start > 0x302 || f.End < 0x304 || n > content.Length)
            return null;
        byte[] m = new byte[0x10000];
        h.CopyTo(m, Buffer);
        content.AsSpan(0, n).CopyTo(m.AsSpan(f.Start));
        int at = m[0x302] | m[0x303] << 8;
        if (at < Buffer || at >= Buffer + h.Length)
            return null;
        int end = Buffer + h.Length;
        int setup = Cyberload.Find(m, at, end, Setup);
        if (setup < 0 || StageAt(m, at, end) is not { } first || m[setup + 3] != first.PagesAt)
            return null;
        // The load goes where the store operand points, with the page count from the setup; the jump after it gives the run address.
        Request load = new(m[first.Operand] | m[first.Operand + 1] << 8, m[setup + 1], setup);
        int j = Cyberload.Find(m, first.Operand, Math.Min(end, first.Operand + 24), "4C ?? ??");
        return j < 0 ? null : new(f, f.PlainName.TrimEnd(), first, load, m[j + 1] | m[j + 2] << 8, m);
    }
    /// <summary>The loader routine from an entry point: its window check, the values it sets up for the two halves before it, the bit timer and the store routine.</summary>
    static Stage? StageAt(byte[] m, int entry, int end)
    {
        int a = Cyberload.Find(m, entry, end, Window);
        if (a < 0)
            return null;
        int half = m[a + 9], wave = m[a + 14];
        if (m[a + 56] != half || m[a + 58] != wave)
            return null;
        // The halves' starting values are stored into the check's zero page cells before it.
        int pin1 = -1, pin2 = -1;
        for (int i = Cyberload.Find(m, entry, a, "A9 ?? 85 ??"); i >= 0; i = Cyberload.Find(m, i + 1, a, "A9 ?? 85 ??"))
        {
            if (m[i + 3] == half) pin1 = m[i + 1];
            if (m[i + 3] == wave) pin2 = m[i + 1];
        }
        int bits = Cyberload.Find(m, a, Math.Min(end, a + 96), Bits);
        int store = Cyberload.Find(m, a, Math.Min(end, a + 128), Store);
        if (pin1 <= 0 || pin2 <= 0 || bits < 0 || store < 0)
            return null;
        // The page increment must point at the store's own operand.
        int at = store + 5;
        return (m[store + 15] | m[store + 16] << 8) != at + 1 ? null : new(pin1, pin2, m[a + 21], m[bits + 1] << 8, at, m[store + 18], entry);
    }
    /// <summary>The second stage and its requests, found in what the first stage loaded.</summary>
    private static (Stage? Stage, System.Collections.Generic.List<Request> Calls) SecondIn(byte[] m, Request first)
    {
        const string Shape = "A9 ?? 8D ?? ?? A9 ?? 8D ?? ?? A9 ?? 85 ?? 20 ?? ??";
        int entry = first.Start, end = Math.Min(0x10000, first.Start + first.Pages * 256);
        Stage? stage = null;
        List<Request> loads = [];
        for (int c = Cyberload.Find(m, entry, end, Shape); c >= 0; c = Cyberload.Find(m, c + 1, end, Shape))
        {
            int t = m[c + 15] | m[c + 16] << 8;
            stage ??= StageAt(m, t, Math.Min(0x10000, t + 256));
            // A request counts only if it calls the stage and sets up its store operand and page count.
            if (stage is not null && t == stage.At && m[c + 3] + (m[c + 4] << 8) == stage.Operand && m[c + 8] + (m[c + 9] << 8) == stage.Operand + 1 && m[c + 13] == stage.PagesAt)
                loads.Add(new(m[c + 1] | m[c + 6] << 8, m[c + 11], c));
        }
        return (stage, loads);
    }
    /// <summary>The next block a loader brings in from there: a lead-in of windows, then the data.</summary>
    private static TapeBlock? Next(LoaderReading reading, ref int k, int until, Stage stage, Request call, double c64Clock, System.Threading.CancellationToken token)
    {
        double[] w = reading.Waves.Micro;
        while (k < Math.Min(until, reading.Count))
        {
            token.ThrowIfCancellationRequested();
            if (reading.Skip(ref k))
                continue;
            int limit = Math.Min(until, reading.Limit(k));
            if (Windows(w, k, limit, stage, c64Clock) is not { } found)
                return null;
            TapeBlock? block = Read(reading, stage, call, found.Leader, found.DataWave, limit, c64Clock, token);
            k = block is null ? Math.Max(k + 1, found.DataWave) : Math.Max(block.TrailerEnd, k + 1);
            if (block is not null)
                return block;
        }
        return null;
    }
    /// <summary>The walk through the windows: the wave the lead-in starts at, and the wave after its last window, or null if the waves run out first.</summary>
    private static (int Leader, int DataWave)? Windows(double[] w, int k, int limit, Stage stage, double c64Clock)
    {
        // The cycles spent before the timer is read: after a wave out of a window, inside one, and after a halving.
        const int OutOfWindow = 18 + 5, InWindow = 18 + 7, NewWindow = 18 + 37;
        const int TimerB = 4;
        int halfA = stage.A, halfB = stage.B, left = stage.Count, leader = -1, next = OutOfWindow;
        while (k < limit)
        {
            double microseconds = w[k] * c64Clock;
            bool fitsA = microseconds - next > halfA << 8, fitsB = microseconds - next - TimerB > halfB << 8;
            k++;
            if (!fitsA | fitsB) // Too short for the A timer, or past the B timer: out of the window.
            {
                // The count starts over.
                left = stage.Count;
                next = OutOfWindow;
                continue;
            }
            if (leader < 0 || left == stage.Count && halfA == stage.A)
                leader = left == stage.Count ? k - 1 : leader; // The first wave of a full count in the first window.
            next = InWindow;
            if (--left > 0)
                continue;
            bool lastBit = (halfA & 1) != 0;
            halfA >>= 1;
            halfB >>= 1;
            if (lastBit)
                return (leader, k);
            left = stage.Count;
            next = NewWindow;
        }
        return null;
    }
    /// <summary>A block from where its windows ran out: the bits of its waves ('0' below the timer, '1' above), as many bytes as the request asks for.</summary>
    private static TapeBlock? Read(LoaderReading reading, Stage stage, Request call, int leader, int dataWave, int limit, double c64Clock, System.Threading.CancellationToken token)
    {
        double[] w = reading.Waves.Micro;
        double small = (stage.Timer + 1) / c64Clock, zeros = 0, ones = 0;
        int none = 0, one = 0;
        // The average length of each kind of wave, from up to 200 of each.
        for (int i = dataWave; i < limit && (none < 200 || one < 200) && w[i] < 6720; i++)
            if (w[i] < small)
            {
                zeros += w[i]; // Faster than the timer: '0'.
                none++;
            }
            else
            {
                ones += w[i];
                one++;
            }
        if (none == 0 || one == 0)
            return null;
        LoaderReading.Bits reads = new(WaveBits.With(reading.Waves, dataWave, limit, 0, zeros / none, ones / one));
        for (int i = leader; i < dataWave; i++)
            reads.R.Marks.Mark(i, 3);
        int wanted = call.Pages * 256;
        List<byte> data = new(wanted);
        for (int i = 0; i < wanted; i++)
        {
            if ((i & 4095) == 0)
                token.ThrowIfCancellationRequested();
            int b = reads.LowFirst();
            if (b < 0)
                break; // Out of waves; a short data block, with the shortfall said of it afterwards.
            data.Add((byte)b);
        }
        if (data.Count == 0)
            return null;
        bool clean = data.Count == wanted;
        // A whole block whose last wave runs into the silence after it: that wave isn't counted as odd.
        if (clean && RunsOut(w, reads.At))
            reads.Odd.Remove(reads.At - 1);
        List<string> notes = [];
        if (!clean)
            notes.Add($"The block ends after {data.Count:N0} of its {wanted:N0} bytes");
        int limitTimer = stage.Timer;
        return reading.Block(reads, leader, dataWave, reads.At, [..data], notes, false, false, 0, call.Start, clean, w => w > limitTimer + 1 ? 1 : 0, Margin, $"started from ${limitTimer:X4}", reads.At);
    }
    /// <summary>Whether a wave of the block runs into the silence after it, out of waves, or off the end of the capture before it.</summary>
    private static bool RunsOut(double[] w, int k) => k > 0 && (k >= w.Length || w[k] >= 6720);

    /// <summary>The file a Cyberload block comes in as, named after the CBM file that holds its first stage.</summary>
    private static TapeFile Make(Waves waves, Boot boot, Stage stage, bool second, Request call, TapeBlock b, int place)
    {
        string meaning = second
            ? $"CRL's second stage at ${stage.At:X4}, in what the first stage of {boot.Name} loaded: the call at ${call.At:X4}, {call.Pages} page{(call.Pages == 1 ? "" : "s")} to ${call.Start:X4}"
            : $"CRL's first stage, run at ${stage.At:X4} in the header of {boot.Name} at {Cyberload.Clock(waves, boot.File.FirstWave)}: {call.Pages} page{(call.Pages == 1 ? "" : "s")} to ${call.Start:X4}, then a jump to ${boot.Run:X4}";
        var notes = LoaderReading.Notes(b, LoaderReading.Range(b.Start, b.Bytes.Length), $"{meaning}; a lead-in of windows from ${stage.A:X2}00/${stage.B:X2}00, {stage.Count} waves each, halved; timer ${stage.Timer:X4}; no check byte");
        if (b.CountdownWhole && RunsOut(waves.Micro, b.EndWave))
            notes.Add($"Its last wave, {waves.Micro[b.EndWave - 1]:N0} µs, runs into the silence after the block, so only the loader's timer judges it");
        return new TapeFile { Loader = Loader, Type = TapeFileType.NonRelocatable, Header = [], Data = [[b]], NameBytes = LoaderReading.Name($"{boot.Name} {place}"), Start = b.Start, End = b.Start + b.Bytes.Length, Content = b.Good ? b.Bytes : null, ContentGood = b.Good, Notes = notes, FirstWave = b.LeaderWave, EndWave = b.TrailerEnd };
    }
}
