/*
 * Recognises a track that reads both as an 11-sector AmigaDOS track and, through its last sector,
 * as a double-density sector. WriteRaw scans for a double sync and passes the stream to Sectors.
 * Sectors validates all 11 Amiga sectors into amiga and takes a third DD sector out of the last
 * one into dd. The track is accepted only when the Amiga data starts with "DOS\0", holds 880 at
 * offset 8, has a matching boot checksum and has all-zero sectors 2 to 9. The first two Amiga
 * sectors then become the first two DD sectors, and the 1536-byte dd buffer is returned with Len
 * set to match.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

internal static class XtrollDualformat
{
    /// <summary>
    /// 512-byte sectors are used for both the Amiga and the DD layout.
    /// </summary>
    private const int StdSec = 512;

    public static IEnumerable<TrackHandler> Handlers() => [
        new()
        {
            Id = "xtroll_dualformat",
            WriteRaw = WriteRaw,
            Syncs = [0x4489],
        },
    ];

    private static bool AllOf(ReadOnlySpan<byte> p, byte c) => !p.ContainsAnyExcept(c);

    private static byte[]? WriteRaw(FormatDisk d, int tracknr, TrackStream s)
    {
        TrackInfo track = d.Track(tracknr);
        byte[] amiga = new byte[11 * StdSec];
        byte[] dd = new byte[StdSec * 3];
        while (true)
        {
            // Scanning goes on while bits remain and the last 32 bits are not the double sync.
            if (s.NextBit() != -1 && s.Word != 0x44894489)
            {
                continue;
            }

            // This is the double sync's first bit; the offset stored on success lies a further 32
            // bits earlier.
            uint dataBitOff = s.IndexOffsetBc - (4 * 8 - 1);
            if (Sectors(s, tracknr, amiga, dd) &&
                amiga.AsSpan(0, 4).SequenceEqual("DOS\0"u8) &&
                Mfm.Be32(amiga, 8) == 880 &&
                Amiga.FileSystem.AmigaVolume.BootChecksum(amiga) == Mfm.Be32(amiga, 4) &&
                AllOf(amiga.AsSpan(StdSec * 2, StdSec * 8), 0))
            {
                amiga.AsSpan(0, StdSec * 2).CopyTo(dd);
                track.SetAllSectorsValid();
                track.DataBitOff = dataBitOff - 32;
                track.Len = dd.Length;
                track.OnAmigaDos = true;
                return dd;
            }

            // After a failed attempt the stream skips to the next index, so each retry starts on a
            // new revolution.
            s.NextIndex();
            if (s.NextBit() == -1)
            {
                break;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads the 11 sectors in order, each expected to begin at the double sync held in s.Word.
    /// Every sector is 1084 raw bytes: 8 raw bytes of info, 32 of label, 8 each for the header and
    /// data checksums, 1024 of data and 4 of gap.
    /// </summary>
    private static bool Sectors(TrackStream s, int tracknr, byte[] amiga, byte[] dd)
    {
        byte[] mfm = new byte[(542 + 20) * 2];
        byte[] header = new byte[4 + 16 + 2 * 4];
        byte[] data = new byte[StdSec + 22];
        byte[] gap = new byte[2];
        for (int i = 0; i < 11; i++)
        {
            if (s.Word != 0x44894489)
            {
                return false;
            }

            // The last sector reads 40 raw bytes more, 1124 in all, so the DD data and its CRC
            // fit.
            int len = (542 + (i == 10 ? 20 : 0)) * 2;
            if (s.NextBytes(mfm.AsSpan(..len)) == -1)
            {
                return false;
            }

            Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, mfm.AsSpan(0), header.AsSpan(0));
            Mfm.DecodeBytes(MfmLayout.EvenOdd, 16, mfm.AsSpan(8), header.AsSpan(4));
            Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, mfm.AsSpan(40), header.AsSpan(20));
            Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, mfm.AsSpan(48), header.AsSpan(24));
            Mfm.DecodeBytes(MfmLayout.EvenOdd, StdSec, mfm.AsSpan(56), data);
            Mfm.DecodeBytes(MfmLayout.EvenOdd, 2, mfm.AsSpan(1080), gap);
            // The header must hold 255, the track number, sector number i and 11 - i, and both
            // AmigaDOS checksums must match.
            if (Mfm.AmigaDosChecksum(header.AsSpan(0, 20)) !=
                Mfm.Be32(header, 20) ||
                Mfm.AmigaDosChecksum(data.AsSpan(0, StdSec)) !=
                Mfm.Be32(header, 24) ||
                header[2] != i ||
                header[0] != 255 ||
                header[1] != tracknr ||
                header[3] != 11 - i)
            {
                return false;
            }

            if ((gap[0] | gap[1]) != 0)
            {
                return false;
            }

            // The 16-byte label must be zero except in the last sector, where those bits carry the
            // DD ID field.
            if (i != 10 &&
                !AllOf(header.AsSpan(4, 4 * 4), 0))
            {
                return false;
            }

            data.AsSpan(0, StdSec).CopyTo(amiga.AsSpan(i * StdSec));
            if (i == 10)
            {
                byte[] sectorHdr = new byte[16];
                // The same raw bits, decoded as plain MFM, must form a zero byte, three A1 marks,
                // FE, cylinder tracknr >> 1, head tracknr & 1, sector 1, size code 2 and a CRC,
                // followed by five zero bytes. The CCITT CRC over bytes 1 to 10 leaves zero when
                // the stored CRC is right.
                Mfm.DecodeBytes(MfmLayout.Mfm, 16, mfm.AsSpan(8), sectorHdr);
                if (sectorHdr[0] != 0 ||
                    !AllOf(sectorHdr.AsSpan(1, 3), 0xA1) ||
                    sectorHdr[4] != 0xFE ||
                    sectorHdr[5] != (tracknr >> 1) ||
                    sectorHdr[6] != (tracknr & 1) ||
                    sectorHdr[7] != 1 ||
                    sectorHdr[8] != 2 ||
                    Crc.Ccitt(sectorHdr.AsSpan(1, 10), 0xFFFF) != 0 ||
                    !AllOf(sectorHdr.AsSpan(11, 5), 0))
                {
                    return false;
                }

                byte[] secChk = new byte[16 + 4 + StdSec + 2];
                // 534 bytes decoded from raw offset 56 take 1068 raw bytes and end exactly at
                // 1124. They must hold 16 zeros, three A1 marks, the FB mark, 512 data bytes and a
                // CRC.
                Mfm.DecodeBytes(MfmLayout.Mfm, secChk.Length, mfm.AsSpan(56), secChk);
                if (!AllOf(secChk.AsSpan(0, 4 * 4), 0) ||
                    !AllOf(secChk.AsSpan(16, 3), 0xA1) ||
                    secChk[19] != 0xFB ||
                    Crc.Ccitt(secChk.AsSpan(16, 4 + StdSec + 2), 0xFFFF) != 0)
                {
                    return false;
                }

                secChk.AsSpan(20, StdSec).CopyTo(dd.AsSpan(StdSec * 2));
            }

            // This loads the next 32 bits, which must be the next sector's sync for the check at
            // the top of the loop.
            if (s.NextBits(32) == -1)
            {
                return false;
            }
        }

        return true;
    }
}
