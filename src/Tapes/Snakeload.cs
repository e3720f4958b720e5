using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace MediaAnalyzer.Tapes;

/// <summary>
/// Snakeload: a fast loader whose machine code comes in a standard boot file. The boot file's
/// code gives the timer, the bit mask, the sync byte, the word that follows the sync and the
/// address the program runs at. Each block after a lead-in then holds the sync, that word, an
/// ID, the start and end addresses, the data and a check byte that is the data's sum.
/// </summary>
public static class Snakeload
{
    public static readonly TapeLoader Loader = new(nameof(Snakeload), "C64");

    private const int MinLeadIn = 5;
    internal const int LeadWaves = 64;
    /// <summary>How far each wave of a lead-in may be from the lead-in's mean, as a share of it.</summary>
    private const double LeadSpread = .15;
    /// <summary>Extra waves to look at either side of a block.</summary>
    private const int Margin = 24;
    /// <summary>The boot file's interrupt routine that reads the timer.</summary>
    private const string Interrupt = "48 98 48 AD 05 DC A0 ?? 8C 0E DC 49 ?? 4A 4A 26 ?? A5 ??";

    public static Result Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        Result result = new([], []);
        List<Boot> boots = files.Where(f => f.Loader == RomProfile.Cbm && f.ContentGood && f.Content is { Length: > 0 })
            .Select(BootIn).OfType<Boot>().OrderBy(b => b.File.EndWave).ToList();
        if (boots.Count == 0) return result;
        LoaderReading reading = new(waves, c64Clock, taken, Loader);
        double[] micro = waves.Micro;
        int k = boots[0].File.EndWave;

        while (k + LeadWaves < reading.Count)
        {
            if ((k & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
            if (reading.Skip(ref k)) continue;

            // The last boot file at or before the block.
            Boot boot = boots.Last(b => b.File.EndWave <= k);
            if (LeadIn(micro, k) is not var (shortMicro, leadEnd)) { k++; continue; }
            (TapeBlock? block, int id, int reach) = Read(reading, boot, k, leadEnd, shortMicro, token);
            if (block is null) { k = Math.Max(k + 1, reach); continue; }

            result.Blocks.Add(block);
            result.Files.Add(Make(waves, block, boot, id));
            k = Math.Max(block.TrailerEnd, k + 1);
        }
        return result;
    }

    public sealed record Result(List<TapeBlock> Blocks, List<TapeFile> Files);

    /// <summary>One program's boot file, with what its data's timing needs.</summary>
    private sealed record Boot(int Timer, int Eor, int Sync, byte[] Word, int At, TapeFile File);

    /// <summary>
    /// The loader's parameters, read from a boot file's machine code, or null when the file
    /// doesn't hold this loader.
    /// </summary>
    private static Boot? BootIn(TapeFile f)
    {
        byte[] bytes = f.Content!;
        int at = f.Start;
        int sys = Cyberload.Find(bytes, 0, bytes.Length, Interrupt);
        if (sys < 0) return null;
        int jump = Cyberload.Find(bytes, 0, bytes.Length, "A9 ?? 8D FE FF A9 ?? 8D FF FF");
        if (jump < 0) return null;
        int runAt = bytes[jump + 1] | bytes[jump + 6] << 8;
        int program = runAt - (at + sys);

        int sync = Cyberload.Find(bytes, 0, bytes.Length, "A9 ?? 8D 04 DC A9 ?? 8D 05 DC");
        if (sync < 0) return null;
        int after = bytes[sync + 1] | bytes[sync + 6] << 8;

        int mask = Cyberload.Find(bytes, sys, sys + 64, "C9 ?? D0 ?? A9 ?? 8D");
        int cycles = Cyberload.Find(bytes, sys, sys + 96, "D9 ?? ?? F0");
        if (mask < 0 || cycles < 0
            || Cyberload.Find(bytes, sys, sys + 192, "18 65 ?? 85") < 0
            || Cyberload.Find(bytes, sys, sys + 192, "C5 ?? D0") < 0) return null;
        int eor = bytes[mask + 5] + 1;
        int timer = (bytes[cycles + 1] | bytes[cycles + 2] << 8) - program - at;
        if (timer < 0 || timer + eor > bytes.Length) return null;
        byte[] word = bytes.AsSpan(timer, eor).ToArray().Reverse().ToArray();
        return new(after, bytes[sys + 12], bytes[mask + 1], word, runAt, f);
    }

    /// <summary>
    /// For a lead-in of <see cref="LeadWaves"/> waves that each agree with their mean within
    /// <see cref="LeadSpread"/>: the mean and the first wave past the run that doesn't.
    /// </summary>
    internal static (double ShortMicro, int LeadEnd)? LeadIn(double[] w, int k)
    {
        double sum = 0;
        for (int i = 0; i < LeadWaves; i++) sum += w[k + i];
        double mean = sum / LeadWaves;
        if (mean >= 6720) return null;
        for (int i = 0; i < LeadWaves; i++) if (Math.Abs(w[k + i] - mean) > mean * LeadSpread) return null;
        int leadEnd = k + LeadWaves;
        while (leadEnd < w.Length && Math.Abs(w[leadEnd] - mean) <= mean * LeadSpread) leadEnd++;
        return (mean, leadEnd);
    }

    /// <summary>One block after a lead-in: the sync byte, the boot file's word, the ID, the
    /// start and end addresses, the data and the check byte, which is the data's sum.
    /// </summary>
    private static (TapeBlock? Block, int Id, int Reach) Read(LoaderReading reading, Boot boot, int leader, int leadEnd,
        double shortMicro, CancellationToken token)
    {
        double[] w = reading.Waves.Micro;
        double longMicro = 0;
        int count = 0;
        for (int i = leadEnd; i < leadEnd + 8 * (1 + boot.Word.Length) && i < w.Length; i++)
            if (w[i] > shortMicro * 1.3 && w[i] < 6720) { longMicro += w[i]; count++; }
        if (count == 0) return (null, -1, leadEnd);
        longMicro /= count;
        if (longMicro > shortMicro * 3) return (null, -1, leadEnd);

        int leaderEight = leadEnd - 7 - (leadEnd - 7 - leader) / 8 * 8;
        LoaderReading.Bits? bits = reading.Synced(leaderEight, (shortMicro, longMicro), 0, boot.Sync, 5, out _);
        if (bits is null) return (null, -1, leadEnd + 1);
        foreach (byte b in boot.Word) if (bits.Byte() != b) return (null, -1, Math.Max(bits.At, leadEnd + 1));
        int syncAt = bits.At;
        bits.Forget();
        int id = bits.Byte();
        int[] span = new int[4];
        for (int i = 0; i < 4 && id >= 0; i++)
        {
            int b = bits.Byte();
            span[i] = b;
            if (b < 0) id = -1;
        }
        if (id < 0) return (null, -1, Math.Max(bits.At, leadEnd + 1));

        int at = span[0] | span[1] << 8, length = (span[2] | span[3] << 8) - at & 0xFFFF;
        if (length == 0) length = 0x10000;
        List<byte> data = [];
        int sum = 0;
        for (int i = 0; i < length; i++)
        {
            if ((i & 0xFFF) == 0) token.ThrowIfCancellationRequested();
            int b = bits.Byte();
            if (b < 0) break;
            data.Add((byte)b);
            sum = sum + b & 0xFF;
        }
        bool whole = data.Count == length;
        int check = whole ? bits.Byte() : -1;

        List<string> notes = [];
        if (!whole) notes.Add($"The block ends after {data.Count:N0} of its {length:N0} bytes");
        else if (check < 0) notes.Add("The block ends before its check byte");
        else if (check != sum) notes.Add($"The check byte is ${check:X2}; the bytes' sum is ${sum:X2}");
        int timer = boot.Timer, eorByte = boot.Eor;
        int Bit(double cycles) => (int)((timer - (long)Math.Max(0, cycles) % (timer + 1) >> 8 ^ eorByte) >> 1 & 1);
        var block = reading.Block(bits, leaderEight, syncAt, bits.At, data.ToArray(), notes,
            check >= 0, check >= 0 && check != sum, (byte)Math.Max(check, 0), at,
            whole && check >= 0, Bit, Margin, $"started from ${timer:X4}", int.MaxValue);
        return (block, id, block.TrailerEnd);
    }

    private static TapeFile Make(Waves waves, TapeBlock b, Boot boot, int id)
    {
        string word = boot.Word.All(x => x is >= 32 and < 127) ? $"\"{Encoding.ASCII.GetString(boot.Word)}\""
            : string.Join(" ", boot.Word.Select(x => $"${x:X2}"));
        List<string> notes = LoaderReading.Notes(b, LoaderReading.Range(b.Start, b.Bytes.Length),
            $"Snakeload, run at ${boot.At:X4}, from the boot file at {Cyberload.Clock(waves, boot.File.FirstWave)}: "
            + $"timer ${boot.Timer:X4}, a run of 0s, sync ${boot.Sync:X2}, {word}; "
            + $"ID ${id:X2}; the check byte is the bytes' sum");
        return new()
        {
            Loader = Loader, Type = TapeFileType.NonRelocatable, Header = [],
            Data = [[b]], NameBytes = LoaderReading.Name($"${id:X2}"), Start = b.Start, End = b.Start + b.Bytes.Length,
            Content = b.Good ? b.Bytes : null, ContentGood = b.Good, Notes = notes, FirstWave = b.LeaderWave,
            EndWave = b.TrailerEnd
        };
    }
}
