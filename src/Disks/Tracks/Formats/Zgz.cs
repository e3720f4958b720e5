/*
 * Registers one handler whose decoder needs a doubled 16-bit sync and a decoded header long whose
 * upper half is a fixed value. The data longs follow, and their 16-bit halves are summed with
 * wrap-around. The track is accepted when that sum equals the header's lower half.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

internal static class Zgz
{
    public static IEnumerable<TrackHandler> Handlers() => [
        new()
        {
            Id = "zgz",
            BytesPerSector = 6144,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Syncs = [0x8944],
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
            if (s.Word != 0x89448944)
            {
                continue;
            }

            // The doubled sync is 32 bits wide, so its first bit lies 31 bits before
            // IndexOffsetBc.
            track.DataBitOff = s.IndexOffsetBc - (32 - 1);
            if (s.NextBytes(data) == -1)
            {
                return null;
            }

            Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, data, word);
            uint id = Mfm.Be32(word, 0);
            if ((ushort)(id >> 16) != 0x5052)
            {
                continue;
            }

            ushort expect = 0;
            for (int i = 0; i < track.Len / 4; i++)
            {
                if (s.NextBytes(data) == -1)
                {
                    return null;
                }

                Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, data, mfm.AsSpan(4 * i));
                uint si = Mfm.Be32(mfm, 4 * i);
                // Each long adds its high and low halves, so 0x00010002 adds 3; all sums wrap at
                // 16 bits.
                expect += (ushort)((ushort)(si >> 16) + (ushort)si);
            }

            if ((ushort)id != expect)
            {
                continue;
            }

            track.SetAllSectorsValid();
            return mfm;
        }

        return null;
    }
}
