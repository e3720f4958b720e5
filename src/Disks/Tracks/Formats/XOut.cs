/*
 * Registers one handler whose decoder matches a single 32-bit word of sync plus pattern. It then
 * reads a raw checksum long and the whole encoded block, and compares a sum of the raw longs' data
 * bits before decoding anything. The decoded block is returned only after that sum matches.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

internal static class XOut
{
    public static IEnumerable<TrackHandler> Handlers() => [
        new()
        {
            Id = "x_out",
            BytesPerSector = 5968,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Syncs = [0x8455],
        },
    ];

    private static byte[]? WriteRaw(FormatDisk d, int tracknr, TrackStream s)
    {
        TrackInfo track = d.Track(tracknr);
        byte[] mfm = new byte[2 * track.Len];
        while (s.NextBit() != -1)
        {
            if (s.Word != 0x84552AAA)
            {
                continue;
            }

            // The match was 32 bits wide, so the first bit lies 31 bits before IndexOffsetBc.
            track.DataBitOff = s.IndexOffsetBc - (32 - 1);
            if (s.NextBits(32) == -1)
            {
                return null;
            }

            // The mask keeps the data bits of the raw long and drops its clock bits.
            uint expect = s.Word & 0x55555555;
            if (s.NextBytes(mfm) == -1)
            {
                return null;
            }

            uint sum = 0;
            for (int i = 0; i < mfm.Length / 4; i++)
            {
                sum += Mfm.Be32(mfm, 4 * i) & 0x55555555;
            }

            // Masking again clears the carries that the addition spilled into clock-bit positions.
            sum &= 0x55555555;

            if (sum != expect)
            {
                continue;
            }

            // mfm holds 2 * Len raw bytes in even/odd halves, which decode to exactly Len bytes
            // here.
            byte[] data = new byte[track.Len];
            Mfm.DecodeBytes(MfmLayout.EvenOdd, track.Len, mfm, data);
            track.SetAllSectorsValid();
            return data;
        }

        return null;
    }
}
