using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MediaAnalyzer.Tapes;

// A turbo loader with a leader of equal long waves. A 0 is one long wave and
// a 1 two short ones. Each block gives where its bytes go and where they end,
// low bytes first, then the bytes and a check byte, the sum of the bytes each
// plus one. The loader's values come from the boot files that hold it.
public static class Pavloda {
    public static readonly TapeLoader Loader = new("Pavloda", "C64");

    private const double LeadSpread = 0.2;          // Consecutive zero waves jitter well under this.
    private const int Offset = 33;
    private const int Margin = 24;
    private const string Bit = "A9 10 2C 0D DC F0 FB CE 20 D0 A9 ?? 8D 0E DD 4E 0D DD 4E 0D DD 90 FB AD 0D DC 29 10 D0 01 18 60";
    private const string Byte = "A2 01 20 ?? ?? 8A 2A AA CE 20 D0 90 F5 60";
    private const string Block = "A9 ?? 85 ?? 20 ?? ?? B0 F7 C6 ?? D0 F7 20 ?? ?? 90 FB 20 ?? ?? 85 ?? 20 ?? ?? 85 ?? 20 ?? ?? 85 ?? 20 ?? ?? 85 ?? 20 ?? ?? 91 ?? 38 65 ?? 85 ?? E6 ?? D0 02 E6 ?? A5 ?? C5 ?? A5 ?? E5 ?? 90 E6 20 ?? ?? C5 ??";

    // The boot files are the tape's good standard files, in the order the tape
    // has them; the blocks of each are read from its end up to the next one.
    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock, IReadOnlyList<TapeBlock> taken, CancellationToken token = default) {
        Result result = new([], []);
        List<TapeFile> own = files.Where(f => f.Loader == RomProfile.Cbm && f.ContentGood && f.Content is not null).OrderBy(f => f.FirstWave).ToList();
        List<Values> values = own.Select(ValuesOf).OfType<Values>().ToList();
        if (values.Count == 0) return result;
        LoaderReading reading = new(waves, c64Clock, taken, Loader);
        for (int i = 0; i < values.Count; i++) {
            Values v = values[i];
            int length = v.File.Content!.Length;
            TapeFile boot = own.LastOrDefault(f => f.FirstWave < v.File.FirstWave && Calls(f, v.File.Start, length, v.Run)) ?? v.File;
            int to = Math.Min(reading.Count, i + 1 < values.Count ? values[i + 1].File.FirstWave : waves.Count);
            Read(reading, waves, c64Clock, v, boot, v.File.EndWave, to, result, token);
        }
        return result;
    }

    // Whether the file holds a JSR or JMP ($20 or $4C, address low first) into
    // the loader file's bytes, at its load address or at its run address.
    private static bool Calls(TapeFile f, int start, int length, int run) {
        byte[] m = f.Content!;
        for (int i = 0; i + 2 < m.Length; i++)
            if ((m[i] is 0x20 or 0x4C) && (m[i + 1] | (m[i + 2] << 8)) is var a && ((a >= start && a < start + length) || (a >= run && a < run + length))) return true;
        return false;
    }

    // The decoding values of one file, from its own code, or null when the
    // loader's bit, byte and block routines are not found in it or do not fit
    // together; the timer comes from the writes to CIA 2's timer A.
    private static Values? ValuesOf(TapeFile f) {
        byte[] m = f.Content!; int Word(int a) => m[a] | (m[a + 1] << 8);
        int setup = Cyberload.Find(m, 0, m.Length, Bit), check = Cyberload.Find(m, 0, m.Length, Byte);
        int block = Cyberload.Find(m, 0, m.Length, Block);
        if (setup < 0 || check < 0 || block < 0 || (m[setup + 11] & 0x19) != 0x19) return null;
        int count = Word(check + 3) - setup, bits = setup + count, start = check + count;
        if (Word(block + 5) != bits || Word(block + 14) != bits) return null;
        foreach (int r in (int[])[18, 23, 28, Pavloda.Offset, 38, 64]) if (Word(block + r + 1) != start) return null;
        int first = m[block + 1], last = m[block + 3];
        if (first == 0 || m[block + 10] != last) return null;
        int check1 = m[block + 22], check2 = m[block + 45];
        if (m[block + 27] != check1 + 1 || m[block + 32] != check1 + 2 || m[block + 37] != check1 + 3
        || m[block + 42] != check1 || m[block + 47] != check2 || m[block + 68] != check2 || m[block + 49] != check1
        || m[block + 53] != check1 + 1 || m[block + 55] != check1 || m[block + 57] != check1 + 2
        || m[block + 59] != check1 + 1 || m[block + 61] != check1 + 3) return null;
        // The check byte's place is cleared shortly before the block routine.
        if (Cyberload.Find(m, Math.Max(0, block - 64), block, $"A0 00 84 {check2:X2}") < 0) return null;
        int interrupt = Cyberload.Find(m, 0, m.Length, "A9 ?? 8D 04 DD"), timer = Cyberload.Find(m, 0, m.Length, "A9 ?? 8D 05 DD");
        if (interrupt < 0 || timer < 0) return null;
        return new Values(f, count, m[interrupt + 1] | (m[timer + 1] << 8), first, bits);
    }

    // Reads the blocks from one wave up to the next boot file, adding each
    // block and its file to the result.
    private static void Read(LoaderReading reading, Waves waves, double c64Clock, Values v, TapeFile boot, int from, int to, Result result, CancellationToken token) {
        double[] w = waves.Micro;
        int number = 0;
        for (int k = from; k + v.Count < to; ) {
            if ((k & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            if (reading.Skip(ref k)) continue;
            if (Run(w, k, v.Count) is (double width, int end) && end + 48 < to)
            {
            // The mean of the short waves after the leader.
            double mean = 0; int n = 0;
            for (int i = end; i < end + 48; i++) if (w[i] < width / 1.3) { mean += w[i]; n++; }
            if (w[end] >= width / 1.3 || n == 0 || mean / n < width / 3) { k = end; continue; }
            var r = new Stream(new LoaderReading.Bits(WaveBits.With(waves, k, reading.Limit(k), 0.0, mean / n, width)), w);
            int got;
            while ((got = r.Bit(false)) == 0) ;
            if (got != 1 || r.R.At != end + 2) { k = end; continue; }
            int bits = r.R.At;
            r.R.Forget();
            // Where the bytes go and where they end, low bytes first.
            int[] a = new int[4];
            for (int i = 0; i < 4; i++) if ((a[i] = r.Byte(false)) < 0) break;
            if (a.Any(x => x < 0)) { k = end; continue; }
            int load = a[0] | (a[1] << 8), final = a[2] | (a[3] << 8), count = final > load ? final - load : 1;
            // A block that ends early keeps the bytes read so far.
            List<byte> data = new(count); int sum = 0;
            for (int i = 0; i < count; i++) {
                if ((i & 0xFFF) == 0) token.ThrowIfCancellationRequested();
                int b = r.Byte(false);
                if (b < 0) break;
                data.Add((byte)b); sum = (sum + b + 1) & 0xFF;
            }
            bool finished = data.Count == count; int check = finished ? r.Byte(true) : -1;
            List<string> problems = new();
            if (!finished) problems.Add($"The block ends after {data.Count:N0} of its {count:N0} bytes");
            else if (check < 0) problems.Add("The block ends before its check byte");
            else if (check != sum) problems.Add($"The check byte is ${check:X2}; the bytes' sum, each plus one, is ${sum:X2}");
            // Waves that the loader's own timer reads the other way, whichever side of
            // the margin they are taken.
            int deadline = v.Timer + 1 + Pavloda.Offset;
            int questioned = r.Timed.Count(p => { double d = w[p.Bit] * c64Clock; return (d - Margin < deadline) != (p.Value == 1) && (d + Margin < deadline) != (p.Value == 1); });
            if (questioned > 0) problems.Insert(0, $"{questioned:N0} wave{(questioned == 1 ? "" : "s")} the loader's own timer, CIA 2's timer A from ${v.Timer:X4}, reads the other way");
            TapeBlock block = reading.Block(r.R, k, bits, r.R.At, data.ToArray(), problems, check >= 0, check >= 0 && check != sum, (byte)Math.Max(check, 0), load, finished && check >= 0, null, Margin, "", int.MaxValue);
            result.Blocks.Add(block);
            result.Files.Add(Make(waves, block, boot, v, ++number, r.IntoSilence));
            k = Math.Max(block.TrailerEnd, k + 1);
            }
            else k++;
        }
    }

    // A leader of count waves of one width beginning at k, each within
    // LeadSpread of their mean, which must be below 6720: the width and the
    // first wave after the run, or null.
    private static (double Width, int End)? Run(double[] w, int k, int count) {
        double sum = 0; for (int i = 0; i < count; i++) sum += w[k + i];
        double width = sum / count;
        if (width >= 6720) return null;
        for (int i = 0; i < count; i++) if (Math.Abs(w[k + i] - width) > width * Pavloda.LeadSpread) return null;
        int end = k + count;
        while (end < w.Length && Math.Abs(w[end] - width) <= width * Pavloda.LeadSpread) end++;
        return (width, end);
    }

    // The file for one block: named after the boot file with the block's
    // number, the name shortened so the whole fits in 16 characters.
    private static TapeFile Make(Waves waves, TapeBlock b, TapeFile boot, Values v, int number, bool intoSilence) {
        string name = boot.PlainName.TrimEnd(), story = $"{number}";
        string full = $"{name} {story}";
        if (full.Length > 16) full = $"{name[..Math.Max(0, 15 - story.Length)].TrimEnd()} {story}";
        var notes = LoaderReading.Notes(b, [
            LoaderReading.Range(b.Start, b.Bytes.Length),
            $"Pavloda, in the file at {Cyberload.Clock(waves, v.File.FirstWave)}, run at ${v.Run:X4}, from the boot file at {Cyberload.Clock(waves, boot.FirstWave)}: "
            + $"CIA 2's timer A from ${v.Timer:X4}, a 0 one long wave, a 1 two short; {v.Count} 0s and a 1, where the bytes go and where they end, low bytes first; "
            + "the check byte is the bytes' sum, each plus one",
        ]);
        if (intoSilence) notes.Add("The block's last wave runs into the silence after it; the loader does not wait for its end");
        return new TapeFile {
            Loader = Pavloda.Loader, Type = TapeFileType.NonRelocatable, Header = [], Data = [[b]],
            NameBytes = LoaderReading.Name(full), Start = b.Start, End = b.Start + b.Bytes.Length,
            Content = b.Good ? b.Bytes : null, ContentGood = b.Good, Notes = notes,
            FirstWave = b.LeaderWave, EndWave = b.TrailerEnd,
        };
    }

    // Bits and bytes as the loader reads them: a 0 is one long wave, a 1 two
    // short ones, each byte's bits highest first.
    private sealed class Stream {
        private double[] w;
        public readonly LoaderReading.Bits R;
        public readonly List<(int Bit, int Value)> Timed; // Every wave the timer was compared with: the value is 0 or 1.
        public bool IntoSilence;                           // The next bit, last of a byte, found the silence after the block's data.
        public Stream(LoaderReading.Bits r, double[] w) { this.w = w; R = r; Timed = new(); }

        public int Bit(bool last = false) {
            int d = 6720, was = R.At, mark = R.Odd.Count, v = R.Bit();
            if (v < 0) {
                if (!last || (was < w.Length && w[was] < d)) return -1;
                IntoSilence = true; return 0;
            }
            Timed.Add((was, 1 - v));
            int got = 1 - v;
            if (got == 1 && R.Bit() < 0) { if (!last) return -1; IntoSilence = true; }
            if (last) R.Odd.RemoveRange(mark, R.Odd.Count - mark);
            return got;
        }

        public int Byte(bool last = false) { int v = 0; for (int i = 0; i < 8; i++) { int b = Bit(last && i == 7); if (b < 0) return -1; v = (v << 1) | b; } return v; }
    }

    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);
    private sealed record Values(TapeFile File, int Run, int Timer, int Count, int Bit);
}
