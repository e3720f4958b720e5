/*
 * Recognizes a C16/Plus4 boot file that carries a particular loader, then decodes the single data
 * block that follows it on tape. IsBoot checks the boot file's two content bytes, its start
 * address and its 192-byte tape header against fixed code pieces, placed as they would sit in
 * memory. Find walks the files in wave order and passes the waves after each accepted boot file to
 * Read. Each read stops before the next span already claimed by other blocks. Read finds a sync
 * run and a countdown, then a four-byte address header, the data and an additive checksum, and
 * builds a TapeBlock with its faults.
 */
namespace MediaAnalyzer.Tapes;

public static class Karate
{
    public static readonly TapeLoader Loader = new TapeLoader("Karate", "C16, Plus4");

    /// <summary>
    /// The two content bytes, read low byte first, must form this word, for example $48 then $03.
    /// </summary>
    private const int Code = 0x0348;

    /// <summary>
    /// Offset where the header is copied in the 1024-byte image, so the header covers 818 to 1009
    /// and the piece at 860 begins 42 bytes into it.
    /// </summary>
    private const int Buffer = 0x0332;

    private const int HeaderLength = 0xC0;

    /// <summary>
    /// Split in ticks, divided by the clock in Find before it reaches WaveBits; the OtherWay fault
    /// text repeats 404 and has to follow any change.
    /// </summary>
    private const int Limit = 404;

    private const int Sync = 15;

    public static bool IsBoot(TapeFile f)
    {
        // Rejects files not loaded through the Ted ROM, files whose content is not exactly two
        // good bytes, and files whose two bytes do not form Code.
        if (f.Loader != RomProfile.Ted
            || f.Content is not { Length: 2 } code || !f.ContentGood
            || (code[0] | (code[1] << 8)) != Code)
            return false;
        if (f.Start != 0x0314 && f.Start != 0x0324)
            return false;
        var h = f.HeaderBytes;
        if (h is null || h.Length != HeaderLength)
            return false;

        // The header goes into a zeroed image so Pieces and Screen can use memory-style offsets.
        var buffer = new byte[BufferLength];
        h.CopyTo(buffer, Buffer);
        if (!Pieces.All(p => buffer.AsSpan(p.At, p.Bytes.Length).SequenceEqual(p.Bytes)))
            return false;

        // Either Screen variant is accepted at DisplayOff.
        return Screen.Any(code1 => buffer.AsSpan(DisplayOff, code1.Length).SequenceEqual(code1));
    }

    public static List<TapeBlock> Find(Waves waves, IReadOnlyList<TapeFile> files, double tedClock, IReadOnlyList<TapeBlock> taken, CancellationToken token = default)
    {
        var blocks = new List<TapeBlock>();
        // Each claimed block becomes a span from its leader to the later of its trailer end and
        // end wave, sorted by start.
        var spans = taken.Select(b => (Start: b.LeaderWave, End: Math.Max(b.TrailerEnd, b.EndWave)))
            .OrderBy(s => s.Start).ToList();
        foreach (var f in files.OrderBy(f => f.FirstWave))
        {
            token.ThrowIfCancellationRequested();
            if (!IsBoot(f))
                continue;
            // Reading begins after the boot file, or after the previous block found here if that
            // ends later, so a second boot file does not start inside it.
            var from = Math.Max(f.EndWave, blocks.Count > 0 ? blocks[^1].TrailerEnd : 0);
            // The read ends at the first claimed span starting at or after from, else at the wave
            // count; a span that began before from is not considered.
            var limit = spans.Where(s => s.Start >= from).Select(s => s.Start).DefaultIfEmpty(waves.Count).Min();
            var block = Read(waves, from, limit, Limit / tedClock, token);
            if (block is not null)
                blocks.Add(block);
        }
        return blocks;
    }

    private static TapeBlock? Read(Waves waves, int from, int limit, double loaderSplit, CancellationToken token)
    {
        var bits = WaveBits.Of(waves, from, limit, loaderSplit);
        if (bits is null)
            return null;

        int leaderWave;
        // Each pass looks for a leader ending in at least 16 sync bytes and then the bytes 14 down
        // to 0; a failed pass carries on from the current bit instead of rewinding.
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var shift = 0;
            leaderWave = bits.At;
            var count = 0;
            // Bits shift in most significant first until at least 8 are taken and the last eight
            // equal Sync, which fixes the byte boundary.
            while (count < 8 || shift != Sync)
            {
                var bit = bits.Bit();
                if (bit < 0)
                {
                    // An unreadable bit restarts the hunt after Skip and moves the leader start
                    // with it; at the end of the range there is no block.
                    if (bits.AtEnd)
                        return null;
                    bits.Skip();
                    leaderWave = bits.At;
                    shift = count = 0;
                }
                else
                {
                    shift = ((shift << 1) | bit) & 0xFF;
                    count++;
                }
            }

            // The aligned byte counts as the first sync; b ends as the first non-Sync byte, which
            // must be 14.
            var syncs = 1;
            int b;
            while ((b = bits.Byte()) == Sync)
                syncs++;
            var good = b >= 0;
            // b already holds the byte for 14, so only 13 down to 0 are read here; a failed read
            // returns -1 and breaks the match.
            for (var y = 14; good && y >= 0; y--)
            {
                if (y < 14)
                    b = bits.Byte();
                if (b != y)
                    good = false;
            }
            // For example, 15 sync bytes fail even with a perfect countdown.
            if (good && syncs >= 16)
                break;

            // Marks and OtherWay from a failed attempt are dropped so they do not count toward the
            // block finally found.
            bits.Marks.Clear();
            bits.OtherWay = 0;
            if (bits.AtEnd)
                return null;
        }

        var dataWave = bits.At;
        var odd = bits.Odd;
        var header = new int[4];
        for (var i = 0; i < 4; i++)
            header[i] = bits.Byte();
        if (header.Any(x => x < 0))
            return null;

        // Both words are low byte first; $1001 to $1801 gives 2048 bytes, and an end not past the
        // start gives none.
        var start = header[0] | (header[1] << 8);
        var end = header[2] | (header[3] << 8);
        var length = Math.Max(0, end - start);

        var bytes = new List<byte>(length);
        var faults = new List<string>();
        var faultWaves = new List<int>();
        var sum = 0;
        for (var i = 0; i < length; i++)
        {
            var b = bits.Byte();
            if (b < 0)
                break;
            bytes.Add((byte)b);
            sum = (sum + b) & 0xFF;
            // Each change of Odd records a fault wave, but only the first 20 get a message; the
            // faults below are still added after them.
            if (bits.Odd != odd)
            {
                odd = bits.Odd;
                faultWaves.Add(bits.Odd);
                if (faults.Count < 20)
                    faults.Add(bits.OddFault(i));
            }
        }

        var complete = bytes.Count == length;
        // The sum byte is read only after all data bytes; -1 means it was not read.
        var checksum = complete ? bits.Byte() : -1;
        var checksumRead = checksum >= 0;
        if (!complete)
            faults.Add($"The data breaks off after {bytes.Count:N0} of {length:N0} bytes");
        else if (!checksumRead)
            faults.Add("The sum after the data did not read");
        else if (checksum != sum)
            faults.Add($"The bytes add up to ${sum:X2}, the tape's sum is ${checksum:X2}");
        if (bits.OtherWay > 0)
            faults.Add($"{bits.OtherWay:N0} wave{(bits.OtherWay == 1 ? "" : "s")} the loader's own limit of 404 ticks reads the other way");

        var endWave = bits.At;
        var trailerEnd = bits.TrailerEnd(endWave);
        // An unread sum is stored as 0, and ChecksumBad is set both when it is missing and when it
        // differs.
        return new TapeBlock
        {
            Loader = Loader,
            Copy = 0,
            LeaderWave = leaderWave,
            DataWave = dataWave,
            EndWave = endWave,
            TrailerEnd = trailerEnd,
            ReadAs = bits.Marks.Slice(leaderWave, trailerEnd),
            LeaderWaves = dataWave - leaderWave,
            Bytes = bytes.ToArray(),
            BadBytes = new HashSet<int>(),
            Checksum = (byte)Math.Max(checksum, 0),
            ChecksumBad = !checksumRead || checksum != sum,
            ChecksumRead = checksumRead,
            CountdownWhole = true,
            EndMarker = false,
            RanToEnd = complete,
            Faults = faults,
            FaultWaves = faultWaves,
            Means = bits.Means(dataWave, endWave),
            Losses = Array.Empty<ByteLoss>(),
            Start = start,
            Limit = -1,
        };
    }

    private const int BufferLength = 1024;

    /// <summary>
    /// The piece at 961 ends here, and the nine Screen bytes fill 966 to 974 up to the piece at
    /// 975.
    /// </summary>
    private const int DisplayOff = 966;

    /// <summary>
    /// Offsets in the image with the bytes expected there; the last piece ends at 1010, the end of
    /// the copied header.
    /// </summary>
    private static readonly (int At, byte[] Bytes)[] Pieces =
    [
        (860, new byte[] { 0x09, 0x80, 0x20, 0xC3, 0x03, 0xC9, 0x0F, 0xD0, 0xF7, 0x20, 0xC1, 0x03, 0xC9, 0x0F, 0xF0, 0xF9, 0xA0, 0x0E, 0xD0, 0x03, 0x20, 0xC1, 0x03, 0x84, 0xA7, 0xC5, 0xA7, 0xD0, 0xE3, 0x88, 0x10, 0xF4 }),
        (902, new byte[] { 0x20, 0xC1, 0x03, 0xA8, 0x20, 0xC1, 0x03, 0x85, 0xB3, 0x20, 0xC1, 0x03, 0x85, 0x9D, 0x20, 0xC1, 0x03, 0x85, 0x9E, 0xC4, 0x9D, 0xA5, 0xB3, 0xE5, 0x9E, 0xB0, 0x11, 0x20, 0xC1, 0x03, 0x91, 0xB2, 0x18, 0x65, 0xF5, 0x85, 0xF5, 0xC8, 0xD0, 0xEB, 0xE6, 0xB3, 0xD0, 0xE7 }),
        (946, new byte[] { 0x20, 0xC1, 0x03, 0xC5, 0xF5, 0xF0, 0x02, 0xC6, 0x90 }),
        (961, new byte[] { 0xA9, 0x01, 0x48, 0xA5, 0xA8 }),
        (975, new byte[] { 0xA9, 0x10, 0xA2, 0x94, 0x18, 0x24, 0x01, 0xD0, 0xFC, 0x24, 0x01, 0xF0, 0xFC, 0x8E, 0x02, 0xFF, 0xA2, 0x01, 0x8E, 0x03, 0xFF, 0x2C, 0x09, 0xFF, 0xF0, 0x01, 0x38, 0x8D, 0x09, 0xFF, 0x68, 0x2A, 0x90, 0xD2, 0x60 }),
    ];

    private static readonly byte[][] Screen =
    [
        new byte[] { 0x69, 0x10, 0x85, 0xA8, 0xA9, 0x00, 0x8D, 0x06, 0xFF },
        new byte[] { 0xEA, 0xEA, 0x69, 0x10, 0x85, 0xA8, 0x8D, 0x19, 0xFF },
    ];
}
