/*
 * Registers one single-sector handler. Its decoder requires a 16-bit sync, then a fixed 16-bit and
 * a fixed 32-bit raw pattern, before decoding the data as even/odd longs. Those longs are summed
 * and checked against a trailing checksum long. A bad checksum rejects the track outright, except
 * on track 40, where the data is still returned with a warning but no sector is marked valid.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

internal static class WorldChampionshipBoxing
{
    public static IEnumerable<TrackHandler> Handlers() => [
        new()
        {
            Id = "world_championship_boxing",
            BytesPerSector = 5632,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Syncs = [0x8A51],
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
            if ((ushort)s.Word != 0x8A51)
            {
                continue;
            }

            // The offset is set to the sync's first bit before the following patterns are checked.
            track.DataBitOff = s.IndexOffsetBc - (16 - 1);
            if (s.NextBits(16) == -1)
            {
                return null;
            }

            if ((ushort)s.Word != 0x2AAA)
            {
                continue;
            }

            if (s.NextBits(32) == -1)
            {
                return null;
            }

            if (s.Word != 0xAAAAAAA5)
            {
                continue;
            }

            // The sum is a 32-bit addition that wraps on overflow.
            uint expect = 0;
            for (int i = 0; i < track.Len / 4; i++)
            {
                if (s.NextBytes(data) == -1)
                {
                    return null;
                }

                Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, data, mfm.AsSpan(4 * i));
                expect += Mfm.Be32(mfm, 4 * i);
            }

            if (s.NextBytes(data) == -1)
            {
                return null;
            }

            Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, data, word);
            bool ok = Mfm.Be32(word, 0) == expect;
            // On any other track a bad checksum gives up at once rather than searching for another
            // sync.
            if (!ok && tracknr != 40)
            {
                return null;
            }
            else if (!ok)
            {
                track.Warn("the checksum is wrong; the game spoils this track when a saved game it loads is not there");
            }

            // TotalBits is taken from the stream's TrackLenBc after this skip to the next index.
            s.NextIndex();
            if (ok)
            {
                track.SetAllSectorsValid();
            }

            track.TotalBits = s.TrackLenBc;
            return mfm;
        }

        return null;
    }
}
