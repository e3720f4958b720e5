/*
 * Registers nine single-sector handlers that share one decoder and differ only in the signature
 * and bit length held in their Info record. WriteRaw finds a 16-bit sync and checks the decoded
 * long after it against the type's signature. It then reads a checksum long and decodes the data
 * as big-endian longs XOR-ed together, accepting the track when that XOR equals the checksum. The
 * "baal" type has no checksum long, so its data follows the signature directly and any data is
 * accepted.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

internal static class WjsDesign
{
    public static IEnumerable<TrackHandler> Handlers() => [
        new()
        {
            Id = "anarchy",
            BytesPerSector = 6200,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Extra = new Info(0x414E414D, 100500),
            Syncs = [0x4489],
        },
        new()
        {
            Id = "baal",
            BytesPerSector = 6200,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Extra = new Info(0x4241414C, 100500),
            Syncs = [0x4489],
        },
        new()
        {
            Id = "ork_a",
            BytesPerSector = 6232,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Extra = new Info(0x4F524B31, 105800),
            Syncs = [0x4489],
        },
        new()
        {
            Id = "ork_b",
            BytesPerSector = 6232,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Extra = new Info(0x4F524B32, 105800),
            Syncs = [0x4489],
        },
        new()
        {
            Id = "beastlord_a",
            BytesPerSector = 6232,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Extra = new Info(0x424D2D31, 103000),
            Syncs = [0x4489],
        },
        new()
        {
            Id = "beastlord_b",
            BytesPerSector = 6232,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Extra = new Info(0x424D2D32, 103000),
            Syncs = [0x4489],
        },
        new()
        {
            Id = "creatures_a",
            BytesPerSector = 6232,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Extra = new Info(0x43525431, 105800),
            Syncs = [0x4489],
        },
        new()
        {
            Id = "creatures_b",
            BytesPerSector = 6232,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Extra = new Info(0x43525432, 105800),
            Syncs = [0x4489],
        },
        new()
        {
            Id = "spell_bound",
            BytesPerSector = 6232,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Extra = new Info(0x46495245, 105800),
            Syncs = [0x4489],
        },
    ];

    private static byte[]? WriteRaw(FormatDisk d, int tracknr, TrackStream s)
    {
        TrackInfo track = d.Track(tracknr);
        Info info = track.Type.Info<Info>();
        // The checksum choice depends on the handler id alone, not on anything read from the
        // track.
        bool noChecksum = track.Type.Id == "baal";
        // One encoded long is 8 raw bytes, 4 of odd bits and 4 of even bits, decoding to the 4
        // bytes in word.
        byte[] data = new byte[8];
        byte[] word = new byte[4];
        byte[] mfm = new byte[track.Len];
        while (s.NextBit() != -1)
        {
            if ((ushort)s.Word != 0x4489)
            {
                continue;
            }

            // IndexOffsetBc is at the sync's last bit; going back 15 bits records its first bit.
            track.DataBitOff = s.IndexOffsetBc - (16 - 1);
            if (s.NextBytes(data) == -1)
            {
                return null;
            }

            Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, data, word);
            // A wrong signature is treated like a false sync, and scanning resumes one bit later.
            if (Mfm.Be32(word, 0) != info.Sig)
            {
                continue;
            }

            uint expect = 0, sum = 0;
            if (!noChecksum)
            {
                if (s.NextBytes(data) == -1)
                {
                    return null;
                }

                Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, data, word);
                expect = Mfm.Be32(word, 0);
            }

            // A 6232-byte track is read as 1558 longs of 8 raw bytes each.
            for (int i = 0; i < track.Len / 4; i++)
            {
                if (s.NextBytes(data) == -1)
                {
                    return null;
                }

                Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, data, mfm.AsSpan(4 * i));
                sum ^= Mfm.Be32(mfm, 4 * i);
            }

            // For "baal" the comparison is skipped, so the XOR computed above does not affect the
            // result.
            if (!noChecksum && sum != expect)
            {
                continue;
            }

            track.SetAllSectorsValid();
            track.TotalBits = info.BitLen;
            return mfm;
        }

        return null;
    }

    /// <summary>
    /// Sig is the decoded long required right after the sync; BitLen becomes the track's TotalBits
    /// on success.
    /// </summary>
    private sealed record Info(uint Sig, uint BitLen);
}
