/*
 * Recognises the C64 Anirog boot by running it on an emulated 6502, then reads the fast-loaded
 * blocks that follow it. IsBoot lays the header and program into memory, runs the code from the
 * header's address and checks where it first touches memory outside 256–1023 and what it has
 * built. Find takes each boot in tape order and calls Read again from each block's trailer end
 * until a read fails, never passing the next block already claimed. Read uses a WaveBits reader
 * split at 263 cycles, finds the sync and countdown, then reads a four-byte address header, the
 * data and two trailing bytes.
 */
using MediaAnalyzer.Emulation.M6502;

namespace MediaAnalyzer.Tapes;

/// <summary>
/// The Anirog fast loader on C64 tapes: a boot in the standard header and program that installs the loader,
/// followed by blocks whose bits are read against a fixed limit of 263 cycles.
/// </summary>
public static class AnirogC64
{
    public static readonly TapeLoader Loader = new("Anirog 64", "C64");

    /// <summary>The loader the boot must have put in place once it has run.</summary>
    static readonly byte[] Made = [0xA9, 0x08, 0x85, 0xA3, 0x20, 0x56, 0x03, 0x26, 0xBD, 0xC6, 0xA3, 0xD0, 0xF7, 0xA5, 0xBD, 0x60, 0xA9, 0x10, 0x2C, 0x0D, 0xDC, 0xF0, 0xFB, 0xAD, 0x0D, 0xDD, 0x8E, 0x07, 0xDD, 0x48,
                                   0xA9, 0x19, 0x8D, 0x0F, 0xDD, 0xEE, 0x20, 0xD0, 0x68, 0x4A, 0x4A, 0x60, 0xA0, 0x00, 0x84, 0xC0, 0xA9, 0x0B, 0x8D, 0x11, 0xD0, 0xCA, 0xD0, 0xFD, 0x88, 0xD0, 0xFA, 0x78, 0xA9, 0x07,
                                   0x8D, 0x06, 0xDD, 0xA2, 0x01, 0x20, 0x56, 0x03, 0x26, 0xBD, 0xA5, 0xBD, 0xC9, 0x02, 0xD0, 0xF5, 0xA0, 0x09, 0x20, 0x46, 0x03, 0xC9, 0x02, 0xF0, 0xF9, 0xC4, 0xBD, 0xD0, 0xE8,
                                   0x20, 0x46, 0x03, 0x88, 0xD0, 0xF6, 0xC9, 0x00, 0xF0, 0xC7, 0xA9, 0x66, 0x8D, 0x4D, 0x03, 0x20, 0x46, 0x03, 0x85, 0xC1, 0x20, 0x46, 0x03, 0x85, 0xC2, 0x20, 0x46, 0x03, 0x85,
                                   0x2D, 0x20, 0x46, 0x03, 0x85, 0x2E, 0x20, 0x46, 0x03, 0x91, 0xC1, 0xE6, 0xC1, 0xD0, 0x02, 0xE6, 0xC2, 0xA5, 0xC1, 0xC5, 0x2D, 0xA5, 0xC2, 0xE5, 0x2E, 0xD0, 0xEB, 0x20, 0x46,
                                   0x03, 0x48, 0x20, 0x46, 0x03, 0x48, 0x8C, 0xA0, 0x02, 0xA5, 0xB7, 0x8D, 0x20, 0xD0, 0x60];

    /// <summary>Whether the file is this loader's boot: it is run until it leaves the tape buffer area, which must
    /// happen at the border colour register, with the loader in place.</summary>
    public static bool IsBoot(TapeFile f)
    {
        // Only a CBM-profile file at 768, with a 112-byte program that read without error, can be
        // the boot.
        if (f.Loader != RomProfile.Cbm || f.Start != 768 || f.Content is not { Length: 112 } || !f.ContentGood)
            return false;
        var h = f.HeaderBytes;
        if (h is not { Length: 192 })
            return false;

        var c = f.Content;
        // The little-endian word at program offset 2 must be 828, the address the header is placed
        // at below.
        if ((c[2] | c[3] << 8) != 828)
            return false;

        var ram = new Ram();
        h.CopyTo(ram.M, 828);
        // The program is copied after the header, so its bytes at 768–879 overwrite the first 52
        // header bytes placed from 828.
        c.CopyTo(ram.M, 768);

        var cpu = new Cpu6502(ram) { PC = 828, S = 246 };
        // Stepping stops at the first access outside 256–1023, after 100,000 instructions, or when
        // the CPU jams; only the first of these can pass the test below.
        while (ram.Reached < 0 && cpu.Instructions < 100_000 && cpu.Jammed is null)
            cpu.Step();

        return ram.Reached == 53280 && ram.M.AsSpan(838, Made.Length).SequenceEqual(Made);
    }

    /// <summary>
    /// Reads the chain of blocks after each boot, each read starting at the previous block's
    /// trailer end.
    /// </summary>
    public static List<TapeBlock> Find(Waves waves, IReadOnlyList<TapeFile> files, double c64Clock, IReadOnlyList<TapeBlock> taken,
                                       CancellationToken token = default)
    {
        var blocks = new List<TapeBlock>();
        // Here only the leader starts of blocks found earlier bound a read.
        var claimed = taken.Select(b => b.LeaderWave).Order().ToList();
        foreach (var file in files.OrderBy(f => f.FirstWave))
        {
            token.ThrowIfCancellationRequested();
            if (!IsBoot(file)) continue;

            int from = Math.Max(file.EndWave, blocks.Count > 0 ? blocks[^1].TrailerEnd : 0);
            int limit = claimed.Where(s => s >= from).DefaultIfEmpty(waves.Count).Min();
            // The split handed to the reader is 263 cycles divided by the given clock.
            while (Read(waves, from, limit, 263.0 / c64Clock, token) is { } b)
            {
                blocks.Add(b);
                from = b.TrailerEnd;
            }
        }
        return blocks;
    }

    /// <summary>
    /// Reads a byte and reverses its bit order, so $01 becomes $80 and $06 becomes $60; -1 is
    /// passed on.
    /// </summary>
    static int Low(WaveBits r)
    {
        int v = r.Byte();
        if (v < 0) return -1;

        // reverse the bit order
        int x = 0;
        for (int n = 0; n < 8; n++) x |= ((v >> n) & 1) << (7 - n);
        return x;
    }

    static TapeBlock? Read(Waves waves, int from, int limit, double loaderSplit, CancellationToken token)
    {
        var r = WaveBits.Of(waves, from, limit, loaderSplit);
        if (r is null) return null;

        int leaderWave, dataWave;
        for (;;)
        {
            token.ThrowIfCancellationRequested();
            int ones = 0, bits = 0, start = r.At;

            // The first $02 on the bits, at least eight bits in.
            while (bits < 8 || ones != 2)
            {
                int bit = r.Bit();
                if (bit < 0)
                {
                    if (r.AtEnd) return null;
                    r.Skip();
                    start = r.At;
                    ones = 0;
                    bits = 0;
                }
                else
                {
                    ones = ((ones << 1) | bit) & 0xFF;
                    bits++;
                }
            }

            // At least sixteen $02, then the countdown from 9 to 1.
            int count = 1;
            int at;
            while ((at = r.Byte()) == 2) count++;

            bool whole = count >= 16;
            // Each value from 9 down to 1 must follow in order, after which one more byte is read
            // and must be above zero.
            for (int expected = 9; whole && expected >= 1; expected--)
            {
                whole = at == expected;
                at = r.Byte();
            }

            // That extra byte is consumed and is not part of the data.
            if (whole && at > 0) { leaderWave = start; dataWave = r.At; break; }
            // Clearing the marks and OtherWay on a failed try leaves them covering only the
            // accepted sync and data; a break inside a byte ends the search.
            r.Marks.Clear();
            r.OtherWay = 0;
            if (r.AtEnd || at < 0) return null;
        }

        // odd0 is the last odd wave before the header, so only later ones are reported.
        int odd0 = r.Odd;
        var header = new int[4];
        for (int n = 0; n < 4; n++) header[n] = Low(r);
        if (header.Any(x => x < 0)) return null;

        int start16 = header[0] | header[1] << 8;
        // The end word is exclusive and the length wraps into 1–65536: a start of $0801 and an end
        // of $0901 give 256, and equal words give 65536.
        int length = ((header[2] | header[3] << 8) - start16 - 1 & 0xFFFF) + 1;

        var bytes = new List<byte>(length);
        var faults = new List<string>();
        var oddAt = new List<int>();
        var oddBefore = odd0;
        for (int n = 0; n < length; n++)
        {
            // Cancellation is checked once every 256 bytes.
            if ((n & 0xFF) == 0) token.ThrowIfCancellationRequested();
            int v = Low(r);
            if (v < 0) break;
            bytes.Add((byte)v);
            // As with the C16 loader, only the last odd wave within each byte is listed.
            if (r.Odd != oddBefore)
            {
                oddBefore = r.Odd;
                oddAt.Add(r.Odd);
                if (faults.Count < 20) faults.Add(r.OddFault(n));
            }
        }

        bool ran = bytes.Count == length;
        if (ran)
        {
            // The two bytes after the data form a word, high byte first, and it is reported plus
            // one at the head of the faults; $08 then $0C gives $080D.
            int x = Low(r), y = Low(r);
            if (x >= 0 && y >= 0) faults.Insert(0, $"The loader goes on at ${(x << 8 | y) + 1 & 0xFFFF:X4}");
        }
        else faults.Add($"The data breaks off after {bytes.Count:N0} of {length:N0} bytes");

        if (r.OtherWay > 0)
            faults.Add($"{r.OtherWay:N0} wave{(r.OtherWay == 1 ? "" : "s")} the loader's own limit of 263 cycles reads the other way");

        // No checksum is read, so a block is marked bad when it broke off or any odd wave was met.
        return new TapeBlock
        {
            Loader = Loader, Copy = 0, LeaderWave = leaderWave, DataWave = dataWave, EndWave = r.At, TrailerEnd = r.TrailerEnd(r.At),
            ReadAs = r.Marks.Slice(leaderWave, r.TrailerEnd(r.At)), LeaderWaves = dataWave - leaderWave, Bytes = bytes.ToArray(),
            BadBytes = [], Checksum = 0, ChecksumBad = !ran || oddAt.Count > 0, ChecksumRead = false, CountdownWhole = true, EndMarker = false,
            RanToEnd = ran, Faults = faults, FaultWaves = oddAt, Means = r.Means(dataWave, r.At), Losses = [],
            Start = start16,
            Limit = -1,
        };
    }

    /// <summary>
    /// Flat 64 KB memory that keeps the first address read or written outside 256–1023 and ignores
    /// any later ones.
    /// </summary>
    sealed class Ram : IBus6502
    {
        public readonly byte[] M = new byte[65536];
        public int Reached = -1;

        public byte Read(ushort a) { if (a is < 256 or > 1023 && Reached < 0) Reached = a; return M[a]; }
        public void Write(ushort a, byte v) { if (a is < 256 or > 1023 && Reached < 0) Reached = a; M[a] = v; }
    }
}
