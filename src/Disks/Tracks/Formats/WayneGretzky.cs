/*
 * Registers one single-sector track handler and decodes its track from a bit stream. WriteRaw
 * scans bit by bit for a 16-bit sync followed by a fixed 16-bit raw mark. It then decodes the data
 * two bytes at a time in even/odd layout while summing them, and accepts the track only when a
 * trailing 16-bit checksum matches that sum.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

internal static class WayneGretzky
{
    public static IEnumerable<TrackHandler> Handlers() => [
        new()
        {
            Id = "wayne_gretzky",
            BytesPerSector = 6144,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Syncs = [0x4489],
        },
    ];

    private static byte[]? WriteRaw(FormatDisk d, int tracknr, TrackStream s)
    {
        TrackInfo track = d.Track(tracknr);
        byte[] data = new byte[4];
        byte[] sum = new byte[2];
        byte[] mfm = new byte[track.Len];
        // Each mismatch below resumes scanning one bit further on, so a false sync only costs
        // time; running out of bits ends with null.
        while (s.NextBit() != -1)
        {
            if ((ushort)s.Word != 0x4489)
            {
                continue;
            }

            // IndexOffsetBc points at the last bit of the sync just matched, so subtracting 15
            // records the sync's first bit.
            track.DataBitOff = s.IndexOffsetBc - (16 - 1);
            if (s.NextBits(16) == -1)
            {
                return null;
            }

            if ((ushort)s.Word != 0x5555)
            {
                continue;
            }

            // The sum is 16-bit and wraps on overflow.
            ushort expect = 0;
            // Each pass reads 4 raw bytes for 2 decoded ones, so a 6144-byte track takes 3072
            // passes.
            for (int i = 0; i < track.Len / 2; i++)
            {
                if (s.NextBytes(data) == -1)
                {
                    return null;
                }

                Mfm.DecodeBytes(MfmLayout.EvenOdd, 2, data, mfm.AsSpan(2 * i));
                expect += Mfm.Be16(mfm, 2 * i);
            }

            if (s.NextBytes(data) == -1)
            {
                return null;
            }

            Mfm.DecodeBytes(MfmLayout.EvenOdd, 2, data, sum);
            if (Mfm.Be16(sum, 0) != expect)
            {
                continue;
            }

            track.SetAllSectorsValid();
            track.TotalBits = 100500;
            return mfm;
        }

        return null;
    }
}
