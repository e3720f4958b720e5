/*
 * Registers a normal and a long-track handler that share one decoder. After a 16-bit sync, the
 * decoder expects one or two raw longs that decode to 0xA1A1, two for the normal type. It then
 * reads Len data bytes plus a 4-byte checksum in odd/even layout and requires the 32-bit sum of
 * the data longs to equal that checksum. The recorded bit length depends only on the type.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

internal static class Xenon2
{
    public static IEnumerable<TrackHandler> Handlers() => [
        new()
        {
            Id = "xenon2",
            BytesPerSector = 6144,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Syncs = [0x4489],
        },
        new()
        {
            Id = "xenon2_longtrack",
            BytesPerSector = 6912,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Syncs = [0x4489],
        },
    ];

    private static byte[]? WriteRaw(FormatDisk d, int tracknr, TrackStream s)
    {
        TrackInfo track = d.Track(tracknr);
        bool normal = track.Type.Id == "xenon2";
        // Each of the Len + 4 decoded bytes, data plus checksum long, is encoded as two raw bytes.
        byte[] mfm = new byte[2 * (track.Len + 4)];
        byte[] block = new byte[track.Len + 4];
        while (s.NextBit() != -1)
        {
            if ((ushort)s.Word != 0x4489)
            {
                continue;
            }

            track.DataBitOff = s.IndexOffsetBc - (16 - 1);
            // A failing long breaks out while still in s.Word, so the check below rejects this
            // sync.
            for (int i = 0; i < (normal ? 2 : 1); i++)
            {
                if (s.NextBits(32) == -1)
                {
                    return null;
                }

                if (Mfm.DecodeWord(s.Word) != 0xA1A1)
                {
                    break;
                }
            }

            if (Mfm.DecodeWord(s.Word) != 0xA1A1)
            {
                continue;
            }

            if (s.NextBytes(mfm) == -1)
            {
                return null;
            }

            Mfm.DecodeBytes(MfmLayout.OddEven, block.Length, mfm, block);
            uint sum = 0;
            int j = 0;
            // j ends at Len / 4, so the comparison below reads the checksum long right after the
            // data; for 6144 bytes it sits at offset 6144.
            for (; j < track.Len / 4; j++)
            {
                sum += Mfm.Be32(block, 4 * j);
            }

            if (sum != Mfm.Be32(block, 4 * j))
            {
                continue;
            }

            s.NextIndex();
            track.TotalBits = normal ? 100500u : 111600;
            track.SetAllSectorsValid();
            // The trailing checksum long is cut off, and only the data is returned.
            return block[..track.Len];
        }

        return null;
    }
}
