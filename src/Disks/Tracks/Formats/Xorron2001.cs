/*
 * Registers a full-length and a short handler that share one decoder. The decoder requires two
 * consecutive 32-bit double syncs, then a decoded header long carrying the track number in its low
 * byte, then a checksum long followed by the data longs. The checksum is the XOR of all data
 * longs, starting from a fixed seed. A wrong header resumes the search, but a checksum mismatch
 * ends it with null.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

internal static class Xorron2001
{
    public static IEnumerable<TrackHandler> Handlers() => [
        new()
        {
            Id = "xorron_2001",
            BytesPerSector = 5920,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Syncs = [0x4489],
        },
        new()
        {
            Id = "xorron_2001_short",
            BytesPerSector = 80,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Syncs = [0x4489],
        },
    ];

    private static byte[]? WriteRaw(FormatDisk d, int tracknr, TrackStream s)
    {
        TrackInfo track = d.Track(tracknr);
        byte[] data = new byte[8];
        byte[] word = new byte[4];
        byte[] mfm = new byte[track.Len];
        while (s.NextBit() != -1)
        {
            if (s.Word != 0x44894489)
            {
                continue;
            }

            if (s.NextBits(32) == -1)
            {
                return null;
            }

            if (s.Word != 0x44894489)
            {
                continue;
            }

            // Both 64 sync bits have now been read, so the first one lies 63 bits before
            // IndexOffsetBc.
            track.DataBitOff = s.IndexOffsetBc - (32 * 2 - 1);
            if (s.NextBytes(data) == -1)
            {
                return null;
            }

            Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, data, word);
            // The track number is ORed into the low byte; for track 5 the long must equal
            // 0x5A4F4D05.
            if ((int)Mfm.Be32(word, 0) != (0x5A4F4D00 | tracknr))
            {
                continue;
            }

            if (s.NextBytes(data) == -1)
            {
                return null;
            }

            Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, data, word);
            uint expect = Mfm.Be32(word, 0);
            // The XOR starts from this seed rather than zero, so a block of all-zero data does not
            // pass against a zero checksum.
            uint sum = 0x19981988;
            for (int i = 0; i < track.Len / 4; i++)
            {
                if (s.NextBytes(data) == -1)
                {
                    return null;
                }

                Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, data, mfm.AsSpan(4 * i));
                sum ^= Mfm.Be32(mfm, 4 * i);
            }

            if (expect != sum)
            {
                return null;
            }

            s.NextIndex();
            track.SetAllSectorsValid();
            // TotalBits is read from the stream after it has been moved to the next index.
            track.TotalBits = s.TrackLenBc;
            return mfm;
        }

        return null;
    }
}
