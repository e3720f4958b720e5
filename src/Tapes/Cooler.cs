using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MediaAnalyzer.Tapes;

// Cooler tapes: a boot file whose own bytes name the pages of the blocks that
// follow it, each of which is read straight off the waves with the loader's
// own limit.

public static class Cooler
{
    public static readonly TapeLoader Loader = new("Cooler", "C16, Plus4");
    const int BootStart = 0x1001;
    const int Code = BootStart + 0x2F;

    // Start and end pages of the blocks after the boot, as the boot carries them.
    public sealed record Boot((int Start, int End)[] Runs);

    public static Boot? BootOf(TapeFile f)
    {
        if (f.Loader != RomProfile.Ted || f.Start != BootStart
            || f.Content is not { } c || !f.ContentGood || c.Length < Code + Loader1030.Length - BootStart)
            return null;
        var r = Pages.Select(a => c[a - BootStart]).ToArray();

        // The boot must carry the loader unchanged, bar the bytes that hold the
        // pages.
        for (var i = 0; i < Loader1030.Length; i++)
            if (!Pages.Contains(Code + i) && c[47 + i] != Loader1030[i]) return null;
        if (r[0] >= r[1] || r[1] > r[2] || r[2] >= r[3]) return null;
        return new Boot([(r[0], r[1]), (r[2], r[3])]);
    }

    // Where in the boot the pages of the blocks are kept.
    static readonly int[] Pages = [4191, 4199, 4203, 4205];

    // How many ones a leader must run before a zero starts the data.
    const int Ones = 200;

    // The loader's limit of 234 ticks.
    const int Limit = 234;

    public static List<TapeBlock> Find(Waves waves, IReadOnlyList<TapeFile> files, double tedClock,
        IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var res = new List<TapeBlock>();

        // Where the blocks already taken begin; reading stops at the next of them.
        var f0 = taken.Select(b => b.LeaderWave).Order().ToList();

        // By the file at which the boot starts.
        foreach (var f in files.OrderBy(f => f.FirstWave))
        {
            token.ThrowIfCancellationRequested();
            if (BootOf(f) is not { } boot) continue;

            // After the file and any block we already have; before the next block
            // already taken, or the end of the waves.
            var from = Math.Max(f.EndWave, res.Count > 0 ? res[^1].TrailerEnd : 0);
            var limit = f0.Where(s => s >= from).DefaultIfEmpty(waves.Count).Min();
            res.AddRange(Read(waves, from, limit, Limit / tedClock, boot, token));
        }
        return res;
    }

    static List<TapeBlock> Read(Waves waves, int from, int limit, double loaderSplit, Boot boot,
        CancellationToken token)
    {
        var res = new List<TapeBlock>();

        var w = WaveBits.Of(waves, from, limit, loaderSplit);
        if (w is null) return res;

        var found = w.At;

        // A run of ones as long as the leader, then a zero where the data starts;
        // a run that breaks off earlier is started again, marks and all.
        var ones = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var b = w.Bit();
            if (b < 0)
            {
                if (w.AtEnd) return res;
                w.Skip();
                found = w.At;
                ones = 0;
            }
            else if (ones < Ones)
            {
                if (b == 1) ones++;
                else { ones = 0; found = w.At; w.Marks.Clear(); }
            }
            else if (b == 0) break;
        }

        foreach (var (s, e) in boot.Runs)
        {
            var last = boot.Runs[^1] == (s, e);

            // The block itself, 256 bytes a page; a tape that breaks off short is
            // taken as short.
            var d = w.At;
            var odd = w.Odd;
            var want = (e - s) * 256;
            var bytes = new List<byte>(want);
            var faults = new List<string>();
            var faultWaves = new List<int>();
            for (var i = 0; i < want; i++)
            {
                if ((i & 255) == 0) token.ThrowIfCancellationRequested();
                var n = w.Byte();
                if (n < 0) break;
                bytes.Add((byte)n);
                if (w.Odd != odd)
                {
                    odd = w.Odd;
                    faultWaves.Add(w.Odd);
                    if (faults.Count < 20) faults.Add(w.OddFault(i));
                }
            }

            var whole = bytes.Count == want;
            if (!whole) faults.Add($"The data breaks off after {bytes.Count:N0} of {want:N0} bytes");
            if (w.OtherWay > 0)
                faults.Add($"{w.OtherWay:N0} wave{(w.OtherWay == 1 ? "" : "s")} the loader's own limit of {Limit} ticks reads the other way");

            var after = w.At;

            // Only the last block is read on to its trailer.
            var trailerEnd = last ? w.TrailerEnd(after) : after;

            res.Add(new TapeBlock
            {
                Loader = Loader,
                Copy = 0,
                LeaderWave = res.Count == 0 ? found : d,
                DataWave = d,
                EndWave = after,
                TrailerEnd = trailerEnd,
                ReadAs = w.Marks.Slice(res.Count == 0 ? found : d, trailerEnd),
                LeaderWaves = res.Count == 0 ? d - found : 0,
                Bytes = bytes.ToArray(),

                // No checksum is read; the block counts as bad when it breaks off
                // or its waves go odd.
                BadBytes = [],
                Checksum = 0,
                ChecksumBad = !whole || faultWaves.Count > 0,
                ChecksumRead = false,
                CountdownWhole = true,
                EndMarker = false,
                RanToEnd = whole,
                Faults = faults,
                FaultWaves = faultWaves,
                Means = w.Means(d, after),
                Losses = [],
                Start = s << 8,
                Limit = -1
            });
            w.OtherWay = 0;
            if (!whole) break;
        }
        return res;
    }

    // The loader the boot carries from Code on; the bytes at Pages may differ.
    static readonly byte[] Loader1030 =
    [
        0x78, 0xAD, 0x06, 0xFF, 0x29, 0xEF, 0x8D, 0x06, 0xFF, 0xA5, 0x01, 0x29, 0xF7, 0x85, 0x01, 0xA2,
        0xC8, 0xA9, 0x00, 0x85, 0xFD, 0x20, 0x94, 0x10, 0xA5, 0xFD, 0xF0, 0xF3, 0xCA, 0xD0, 0xF2, 0xA9,
        0x00, 0x85, 0xFD, 0x20, 0x94, 0x10, 0xA5, 0xFD, 0xD0, 0xF5, 0xA9, 0x00, 0x85, 0xFB, 0xA2, 0x11,
        0x86, 0xFC, 0x20, 0x7B, 0x10, 0xE8, 0xE0, 0x22, 0xD0, 0x02, 0xA2, 0x33, 0xE0, 0x3F, 0xD0, 0xF0,
        0xAD, 0x06, 0xFF, 0x09, 0x10, 0x8D, 0x06, 0xFF, 0x4C, 0x00, 0x11, 0xA0, 0x00, 0x20, 0x8B, 0x10,
        0xEE, 0x19, 0xFF, 0xA5, 0xFD, 0x91, 0xFB, 0xC8, 0xD0, 0xF3, 0x60, 0x20, 0x8E, 0x10, 0x20, 0x91,
        0x10, 0x20, 0x94, 0x10, 0xA9, 0x10, 0x24, 0x01, 0xF0, 0xFC, 0x24, 0x01, 0xD0, 0xFC, 0xAD, 0x03,
        0xFF, 0x0A, 0x26, 0xFD, 0xA9, 0xEA, 0x8D, 0x02, 0xFF, 0xA9, 0x00, 0x8D, 0x03, 0xFF, 0x60
    ];
}
