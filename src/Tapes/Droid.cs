using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace MediaAnalyzer.Tapes;

/// A Commodore 16 or Plus/4 tape loader under the name Droid. Its boot block writes the body
/// itself rather than handing back to the ROM's loader, so the body is read with a wave limit
/// of its own.
public static class Droid
{
    public static readonly TapeLoader Loader = new("Droid", "C16, Plus4");

    /// The loader's entry, the tape buffer, the header's length, the wave limit of 376 ticks,
    /// the pilot byte and the sync byte that marks the data.
    private const int Code = 0x348, Buffer = 0x332, HeaderLength = 192, Limit = 376, Lead = 16, Sync = 90;

    /// Whether a file is this loader's boot block: a TED boot file whose two content bytes
    /// give the loader's entry and whose header holds the loader's code.
    public static bool IsBoot(TapeFile f)
    {
        if (f.Loader != (TapeLoader)RomProfile.Ted || f.Start != Buffer - 14
            || f.Content is not [_, _] eight || !f.ContentGood
            || (eight[0] | eight[1] << 8) != Code) return false;
        if (f.HeaderBytes is not { Length: HeaderLength } h) return false;
        var memory = new byte[0x400];
        h.CopyTo(memory, Buffer);
        return Pieces.All(p => memory.AsSpan(p.Offset, p.Bytes.Length).SequenceEqual(p.Bytes));
    }

    /// The blocks written behind each boot block, read up to the next block already taken.
    public static List<TapeBlock> Find(Waves waves, IReadOnlyList<TapeFile> files,
        double tedClock, IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var special = new List<TapeBlock>();
        var bodies = taken.Select(b => b.LeaderWave).Order().ToList();

        foreach (var f in files.OrderBy(f => f.FirstWave))
        {
            token.ThrowIfCancellationRequested();
            if (!IsBoot(f)) continue;

            int from = Math.Max(f.EndWave, special.Count > 0 ? special[^1].TrailerEnd : 0);
            int limit = bodies.Where(s => s >= from).DefaultIfEmpty(waves.Count).Min();
            for (TapeBlock? block; (block = Read(waves, from, limit, Limit / tedClock, token)) is not null; )
            {
                special.Add(block);
                from = block.TrailerEnd;
            }
        }
        return special;
    }

    private static TapeBlock? Read(Waves waves, int from, int limit, double loaderSplit,
        CancellationToken token)
    {
        var bits = WaveBits.Of(waves, from, limit, loaderSplit);
        if (bits == null) return null;

        int leaderStart;
        for (; ; )
        {
            token.ThrowIfCancellationRequested();

            // Lock on to the pilot: at least eight bits read, the last eight making 16.
            int pattern = 0;
            leaderStart = bits.At;
            int ones = 0;
            while (ones < 8 || pattern != Lead)
            {
                int bit = bits.Bit();
                if (bit < 0) { if (bits.AtEnd) return null; bits.Skip(); leaderStart = bits.At; pattern = ones = 0; continue; }
                pattern = ((pattern << 1) | bit) & 255;
                ones++;
            }
            // The pilot bytes, then the sync byte that marks the data.
            int n = 1, leader;
            while ((leader = bits.Byte()) == Lead) n++;
            if (leader == Sync && n >= Lead) break;

            // Not a body: forget what was read and search on.
            bits.Marks.Clear(); bits.OtherWay = 0;
            if (bits.AtEnd) return null;
        }

        int leaderWave = leaderStart, dataWave = bits.At, odd = bits.Odd;
        var four = new int[4];
        for (int i = 0; i < 4; i++) four[i] = bits.Byte();
        if (four.Any(b => b < 0)) return null;
        int start = four[0] | (four[1] << 8), end = four[2] | (four[3] << 8), length = Math.Max(0, end - start);

        var data = new List<byte>(length);
        var faults = new List<string>();
        var oddWaves = new List<int>();
        int sum = 0;
        for (int i = 0; i < length; i++)
        {
            int b = bits.Byte();
            if (b < 0) break;                                   // the wave has come to an end
            data.Add((byte)b);
            sum ^= b;
            if (bits.Odd != odd)
            {
                odd = bits.Odd;
                oddWaves.Add(bits.Odd);
                if (faults.Count < 20) faults.Add(bits.OddFault(i));
            }
        }

        bool ranToEnd = data.Count == length;
        int checkFromTape = ranToEnd ? bits.Byte() : -1;
        bool checkRead = checkFromTape >= 0;
        if (!ranToEnd) faults.Add($"The data breaks off after {data.Count:N0} of {length:N0} bytes");
        else if (!checkRead) faults.Add("The check byte after the data did not read");
        else if (checkFromTape != sum) faults.Add($"The bytes XOR to ${sum:X2}, the tape's check byte is ${checkFromTape:X2}");

        if (bits.OtherWay > 0)
            faults.Add($"{bits.OtherWay:N0} wave{(bits.OtherWay == 1 ? "" : "s")} the loader's own limit of 376 ticks reads the other way");

        int trailerEnd = bits.At, end2 = bits.TrailerEnd(trailerEnd);
        return new TapeBlock { Loader = Loader, Copy = 0,
            LeaderWave = leaderWave, DataWave = dataWave,
            EndWave = trailerEnd, TrailerEnd = end2,
            ReadAs = bits.Marks.Slice(leaderWave, end2),
            LeaderWaves = dataWave - leaderWave, Bytes = [.. data], BadBytes = [],
            Checksum = (byte)Math.Max(checkFromTape, 0), ChecksumBad = !checkRead || checkFromTape != sum, ChecksumRead = checkRead,
            CountdownWhole = true, EndMarker = false, RanToEnd = ranToEnd,
            Faults = faults, FaultWaves = oddWaves, Means = bits.Means(dataWave, trailerEnd),
            Losses = [], Start = start, Limit = -1 };
    }

    /// The boot block's code at the addresses it loads to, by which it is recognised.
    private static readonly (int Offset, byte[] Bytes)[] Pieces =
    [
        (0x353, [ 0x20, 0xB8, 0x03, 0xA8, 0xA9, 0x00, 0x85, 0xB2, 0x20, 0xB8, 0x03, 0x85, 0xB3, 0x20, 0xB8, 0x03,
                  0x85, 0x2D, 0x20, 0xB8, 0x03, 0x85, 0x2E, 0x20, 0xB8, 0x03, 0x91, 0xB2, 0x45, 0x9E, 0x85, 0x9E,
                  0xC8, 0xD0, 0x05, 0xE6, 0xB3, 0xEE, 0x19, 0xFF, 0xC4, 0x2D, 0xA5, 0xB3, 0xE5, 0x2E, 0x90, 0xE7,
                  0x20, 0xB8, 0x03, 0x85, 0x9D ]),
        (0x393, [ 0xA9, 0x00, 0x85, 0x01, 0xCA, 0xD0, 0xFD, 0x88, 0xD0, 0xFA, 0x84, 0x9E, 0xA2, 0x00, 0x20, 0xC6,
                  0x03, 0x26, 0xAC, 0xA5, 0xAC, 0xC9, 0x10, 0xD0, 0xF5, 0x20, 0xB8, 0x03, 0xC9, 0x10, 0xF0, 0xF9,
                  0xC9, 0x5A, 0xD0, 0xEA, 0x60, 0xA9, 0x01, 0x85, 0xAC, 0x20, 0xC6, 0x03, 0x26, 0xAC, 0x90, 0xF9,
                  0xA5, 0xAC, 0x60 ]),
        (0x3C6, [ 0xA9, 0x10, 0x24, 0x01, 0xD0, 0xFC, 0x24, 0x01, 0xF0, 0xFC, 0x2D, 0x09, 0xFF, 0x48, 0xA9, 0x01,
                  0xA2, 0x78, 0x8E, 0x02, 0xFF, 0x8D, 0x03, 0xFF, 0xA9, 0x10, 0x8D, 0x09, 0xFF ])
    ];
}
