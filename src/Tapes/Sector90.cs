using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MediaAnalyzer.Tapes;

/// <summary>A fast loader whose code comes in a CBM boot file. The loader's values are taken
/// from the boot file's code, and the blocks it loads are read from the waves after that file.
/// Each block becomes a file named after the boot program.</summary>
public static class Sector90
{
    /// <summary>The loader of the files read here ("Sector90").</summary>
    public static readonly TapeLoader Loader = new("Sector90", "C64");

    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    private const int Margin = 24, Uncounted = 14;

    // Code patterns of the loader's routines, "??" standing for any byte
    private const string
        Bit = "AC 07 DC AD 06 DC A2 ?? 8E 0F DC A2 ?? 8E 0E DC A2 00 49 FF 18 69 01 C9 ?? 90 ?? C9 ?? B0 ?? C6 ?? 30 ?? C9 ?? A5 ?? 2A 49 01 85 ?? 4C ?? ?? A9 ?? 85 ?? C0 FF 4C ?? ??",
        Lead = "A5 ?? 86 ?? C9 ?? D0 ?? C6 ?? F0 03 4C ?? ?? 86 ?? 4C ?? ?? A5 ?? 86 ?? C9 ?? D0 03 4C ?? ?? C9 ?? F0 03 4C ?? ?? 4C ?? ??",
        Sync = "A9 ?? 8D 20 D0 E6 ?? A9 ?? 8D ?? ?? A9 ?? 85 ?? A9 00 85 ??",
        Header = "A4 ?? 99 ?? 00 18 65 ?? 85 ?? C6 ?? D0 ?? A5 ?? D0 ??",
        Store = "A0 00 91 ?? E6 ?? D0 02 E6 ?? C6 ?? A5 ?? C9 FF D0 02 C6 ?? 05 ??";

    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files,
        double c64Clock, IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var result = new Result([], []);
        var boots = files.Where(f => f.Loader == (TapeLoader)RomProfile.Cbm && f.ContentGood && f.Content != null)
            .OrderBy(f => f.FirstWave).ToList();
        var all = boots.Select(ValuesOf).OfType<Values>().ToList();
        if (all.Count == 0) return result;
        var reading = new LoaderReading(waves, c64Clock, taken, Loader);
        for (var i = 0; i < all.Count; i++)
        {
            var v = all[i];
            // The boot program is the last file before the loader's one that calls its entry address
            var entry = v.File.Start;
            var boot = boots.LastOrDefault(f => f.FirstWave < v.File.FirstWave && Calls(f, entry))
                ?? v.File;
            var limit = Math.Min(reading.Count, i + 1 < all.Count ? all[i + 1].File.FirstWave : waves.Count);
            Read(reading, waves, c64Clock, v, boot, v.File.EndWave, limit, result, token);
        }
        return result;

        // A JSR or JMP to the loader's entry address in the file's content
        static bool Calls(TapeFile f, int entry)
        {
            var bytes = f.Content!;
            for (var i = 0; i + 2 < bytes.Length; i++)
                if (bytes[i] is 0x20 or 0x4C && (bytes[i + 1] | bytes[i + 2] << 8) == entry) return true;
            return false;
        }
    }

    /// <summary>The loader's values read from the code in a boot file, or null where the file
    /// doesn't hold the loader's routines in the expected shape.</summary>
    private static Values? ValuesOf(TapeFile f)
    {
        var bytes = f.Content!;
        var bit = Cyberload.Find(bytes, 0, bytes.Length, Bit);
        if (bit < 0) return null;
        if ((bytes[bit + 7] & 0x51) != 0x51 || (bytes[bit + 12] & 0x31) != 0x11) return null;
        var small = bytes[bit + 32]; var high = bytes[bit + 38];
        if (bytes[bit + 43] != high || bytes[bit + 50] != small || bytes[bit + 48] != 8) return null;
        // The lead-in and the sync
        var primary = Cyberload.Find(bytes, 0, bytes.Length, Lead);
        if (primary < 0) return null;
        if (bytes[primary + 1] != high || bytes[primary + 3] != high
            || bytes[primary + 21] != high || bytes[primary + 23] != high
            || bytes[primary + 5] != bytes[primary + 32]) return null;
        var leadByte = bytes[primary + 9];
        var sync = Cyberload.Find(bytes, 0, bytes.Length, Sync);
        var header = Cyberload.Find(bytes, 0, bytes.Length, Header);
        var store = Cyberload.Find(bytes, 0, bytes.Length, Store);
        if (sync < 0 || header < 0 || store < 0 || bytes[sync + 15] != leadByte || bytes[header + 1] != leadByte || bytes[header + 11] != leadByte) return null;
        var syncByte = bytes[sync + 19];
        if (bytes[header + 7] != syncByte || bytes[header + 9] != syncByte || bytes[header + 15] != syncByte) return null;
        var limit = bytes[store + 3];
        var counter = bytes[store + 11];
        if (bytes[store + 5] != limit || bytes[store + 9] != limit + 1 || bytes[store + 13] != counter
            || bytes[store + 19] != counter + 1 || bytes[store + 21] != counter + 1) return null;
        // The exec vector's zero-page address (JMP ($xx00)), the lead-in count stored to its
        // counter, and the timer's run length
        int countBelow = -1, lengthAt = -1;
        for (var j = 0; j + 2 < bytes.Length && countBelow < 0; j++)
            if (bytes[j] == 0x6c && bytes[j + 2] == 0) countBelow = bytes[j + 1];
        for (var j = 0; j + 3 < bytes.Length && lengthAt < 0; j++)
            if (bytes[j] == 0xa9 && bytes[j + 2] == 0x85 && bytes[j + 3] == leadByte && bytes[j + 1] > 0) lengthAt = bytes[j + 1];
        var lowLoad = Cyberload.Find(bytes, 0, bytes.Length, "A9 ?? 8D 04 DC");
        var highLoad = Cyberload.Find(bytes, 0, bytes.Length, "A9 ?? 8D 05 DC");
        if (countBelow < 0 || lengthAt < 0 || lowLoad < 0 || highLoad < 0) return null;
        var length = bytes[sync + 13];
        var baseAt = bytes[header + 3];
        int position(int zp) => length - (zp - baseAt);
        int startAt = position(limit), countAt = position(counter), execAt = position(countBelow);
        if (new[] { startAt, countAt, execAt }.Any(x => x < 1 || x >= length)) return null;
        // Besides the three words, the header holds three bytes, the last two a word
        var unread = Enumerable.Range(0, length).Except(
            new[] { startAt - 1, startAt, countAt - 1, countAt, execAt - 1, execAt }).ToList();
        if (unread.Count != 3 || unread[2] != unread[1] + 1) return null;
        return new Values(f, (bytes[lowLoad + 1] | bytes[highLoad + 1] << 8) + 1, bytes[bit + Margin], bytes[bit + 28],
            bytes[bit + 36], bytes[primary + 5], lengthAt, bytes[primary + 25], length,
            startAt, countAt, execAt, unread[2], f.Start + bit);
    }

    // The count of a wave's time in the loader's timer runs
    private static int Count(double cycles, int run) => (int)Math.Max(0, Math.Floor((cycles - 14) / run)) + 1;

    /// <summary>Reads the blocks the loader loads from the waves between <paramref name="from"/> and
    /// <paramref name="to"/>, adding each block and the file made of it to the result.</summary>
    private static void Read(LoaderReading reading, Waves waves, double c64Clock,
        Values v, TapeFile boot, int from, int to, Result result, CancellationToken token)
    {
        var w = waves.Micro;
        int Count2(double cycles) => Count(cycles, v.Run) >= v.Turn ? 1 : 0;
        var blocks = 0;
        for (var a = from; a + v.LeadCount * 9 < to;)
        {
            if ((a & 0xffff) == 0) token.ThrowIfCancellationRequested();
            if (reading.Skip(ref a)) continue;
            if (LeadIn(w, a, v) is not { } times) { a++; continue; }
            var r = new LoaderReading.Bits(WaveBits.With(waves, a, reading.Limit(a), 0, times.small, times.high));
            int leads = 0, b; string cut;
            while ((b = Byte(r, waves, w, c64Clock, v, out cut)) == v.LeadByte) leads++;
            if (leads < v.LeadCount || b != v.SyncByte) { a = Math.Max(a + 1, r.At); continue; }
            var bodyAt = r.At;                       // the header's first wave
            r.Forget();
            var head = new int[v.HeaderLength];
            for (var i = 0; i < head.Length; i++)
                if ((head[i] = Byte(r, waves, w, c64Clock, v, out cut)) < 0) break;
            if (head.Any(x => x < 0)) { a = Math.Max(a + 1, r.At); continue; }
            // The header's words, high byte first
            int Word(int at) => head[at] << 8 | head[at + 1];
            var loadAt = Word(v.StartAt - 1);
            var count = Word(v.CountAt - 1);
            var exec = Word(v.ExecAt - 1);
            var reason = new List<string>();
            var good = head.Sum() % 256 == 0;        // the header's sum
            var size = good ? count == 0 ? 65536 : count : 0;
            if (!good) reason.Add($"The header's bytes add up to ${head.Sum() % 256:X2}, not 0: the loader stops");
            var body = new List<byte>(size);
            var why = "";
            for (var i = 0; i < size; i++)
            {
                if ((i & 0xfff) == 0) token.ThrowIfCancellationRequested();
                var x = Byte(r, waves, w, c64Clock, v, out why);
                if (x < 0) break;
                body.Add((byte)x);
            }
            var full = good && body.Count == size;
            if (good && !full) reason.Add($"The block ends after {body.Count:N0} of its {size:N0} bytes{why}");
            var word = Word(v.WordAt - 1);
            var block = body.Sum(x => x) & 0xffff;
            var badSum = full && word != block;
            if (badSum) reason.Add($"The header's word is ${word:X4}; the bytes add up to ${block:X4}");
            blocks++;
            var b2 = reading.Block(r, a, bodyAt, r.At, body.ToArray(), reason, full,
                badSum || !good, (byte)word, loadAt, full, Count2, Margin,
                $"timer B counting timer A's runs of {v.Run} cycles", int.MaxValue);
            result.Blocks.Add(b2);
            result.Files.Add(Make(waves, b2, boot, v, blocks, word, exec, good));
            a = Math.Max(b2.TrailerEnd, a + 1);
        }
    }

    // A byte's eight bits, most significant first, and a ninth wave: -1 where a bit's count is
    // outside the loader's range or the ninth wave is too long, with the reason in cut
    private static int Byte(LoaderReading.Bits r, Waves waves, double[] w, double clock, Values v, out string cut)
    {
        cut = "";
        var b = 0;
        for (var n = 0; n < 9; n++)
        {
            var at = r.At;
            var bit = r.Bit();
            if (bit < 0) return -1;
            var count = Count(w[at] * clock, v.Run);
            if (n < 8 && (count < v.Low || count >= v.High))
            {
                cut = $": the wave at pulse {waves.Pulse[at]:N0} is {(count < v.Low ? "too short" : "too long")} for the loader, which begins the byte afresh";
                return -1;
            }
            if (n == 8 && count > 256)
            {
                cut = $": the wave at pulse {waves.Pulse[at]:N0} that ends the byte is too long for the loader, which stops";
                return -1;
            }
            if (n < 8) b = b << 1 | (bit ^ 1);
        }
        return b;
    }

    /// <summary>The loader's values: the timer's run length, the bit counts' range and the count from
    /// which a bit is a 0, the lead-in byte and count, the sync byte, the header's length and the
    /// positions of its words, and the address of the loader's code.</summary>
    private sealed record Values(TapeFile File, int Run, int Low, int High, int Turn, int LeadByte, int LeadCount, int SyncByte, int HeaderLength,
        int StartAt, int CountAt, int ExecAt, int WordAt, int At);

    /// <summary>The file made of a block, named after the boot program with its number.</summary>
    private static TapeFile Make(Waves waves, TapeBlock b, TapeFile boot, Values v,
        int number, int word, int exec, bool headerGood)
    {
        // The boot file's name plus the file number, cut to 16 characters
        var stem = boot.PlainName.TrimEnd();
        var tag = $"{number}";
        var name = $"{stem} {tag}";
        if (name.Length > 16) name = $"{stem.Substring(0, Math.Max(0, 15 - tag.Length)).TrimEnd()} {tag}";
        var contents = LoaderReading.Notes(b, [
            LoaderReading.Range(b.Start, b.Bytes.Length),
            $"The loader in the file at {Cyberload.Clock(waves, v.File.FirstWave)}, its interrupt at ${v.At:X4}: " +
            $"timer B counting timer A's runs of {v.Run} cycles, " +
            $"from ${v.Low:X2} to ${v.High - 1:X2} of them a bit, ${v.Turn:X2} or more a 0; eight bits and a ninth wave a byte; " +
            $"{v.LeadCount} lead-in bytes of ${v.LeadByte:X2}, sync ${v.SyncByte:X2}; {v.HeaderLength} header bytes adding up to 0, " +
            $"words high byte first: ${word:X4}, the bytes' sum, which the loader does not check" +
            (headerGood ? $"; the program goes on at ${exec:X4}" : ""),
        ]);
        return new TapeFile
        {
            Loader = Loader,
            Type = TapeFileType.NonRelocatable,
            Header = Array.Empty<TapeBlock>(), Data = [[b]],
            NameBytes = LoaderReading.Name(name),
            Start = b.Start, End = b.Start + b.Bytes.Length,
            Content = b.Good ? b.Bytes : null, ContentGood = b.Good,
            Notes = contents,
            FirstWave = b.LeaderWave, EndWave = b.TrailerEnd,
        };
    }

    /// <summary>The mean times of the lead-in's bit waves and of its ninth waves at <paramref name="k"/>,
    /// taken from its first two bytes, or null where the lead-in byte isn't $ff, the ninth waves aren't
    /// 1.3 to 3 times the bit waves, or a lead-in wave is off its mean by more than a quarter.</summary>
    private static (double small, double high)? LeadIn(double[] w, int k, Values v)
    {
        var span = v.LeadCount * 9;
        if (k + span > w.Length || v.LeadByte != 0xff) return null;
        double small = 0, high = 0;
        for (var i = 0; i < 18; i++)
        {
            if (i % 9 == 8) high += w[k + i];
            else small += w[k + i];
        }
        small /= 16;
        high /= 2;
        if (high < small * 1.3 || high > small * 3) return null;
        for (var i = 0; i < span; i++)
        {
            var expected = i % 9 == 8 ? high : small;
            if (Math.Abs(w[k + i] - expected) > expected * 0.25) return null;
        }
        return (small, high);
    }
}
