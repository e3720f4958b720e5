/*
 * Decodes MFM tracks whose layout is fixed by the handler. Each track must hold NrSectors sectors
 * of BytesPerSector bytes each, numbered from SectorBase, with cylinder tracknr/2 and head
 * tracknr&1. Every valid sector is decoded straight into its fixed slot in the result, and other
 * sectors are rejected with a warning. One byte after the sector data records whether the index
 * address mark was seen. Slots that are never filled stay zero and are not marked valid, and a
 * track with no valid sector gives null.
 */
namespace MediaAnalyzer.Disks.Tracks.Formats;

/// <summary>
///     Reading of fixed-layout IBM-style MFM tracks, including Acorn ADFS.
///     A flag byte after the track data records whether an index address mark was found.
/// </summary>
internal static class IbmImg
{
    /// <summary>
    /// Info(1) means sector numbers start at 1, as on PC and Atari ST disks. The Acorn ADFS layouts
    /// use Info(0), with numbering from 0.
    /// </summary>
    public static IEnumerable<TrackHandler> Handlers()
    {
        yield return new TrackHandler
        {
            Id = "ibm_pc_dd",
            Density = TrackDensity.Double,
            BytesPerSector = 512,
            NrSectors = 9,
            WriteRaw = WriteRaw,
            Extra = new Info(1),
            Syncs = [0x4489],
            Marks = [IbmMarks.MfmIdam(2000)],
            CrcChecked = true
        };

        yield return new TrackHandler
        {
            Id = "ibm_pc_dd_10sec",
            Density = TrackDensity.Double,
            BytesPerSector = 512,
            NrSectors = 10,
            WriteRaw = WriteRaw,
            Extra = new Info(1),
            Syncs = [0x4489],
            Marks = [IbmMarks.MfmIdam(2000)],
            CrcChecked = true
        };

        // 5.25" high-density disks.
        yield return new TrackHandler
        {
            Id = "ibm_pc_hd_5_25",
            Density = TrackDensity.High,
            BytesPerSector = 512,
            NrSectors = 15,
            WriteRaw = WriteRaw,
            Extra = new Info(1),
            Syncs = [0x4489],
            Marks = [IbmMarks.MfmIdam(1000)],
            CrcChecked = true
        };

        yield return new TrackHandler
        {
            Id = "ibm_pc_hd",
            Density = TrackDensity.High,
            BytesPerSector = 512,
            NrSectors = 18,
            WriteRaw = WriteRaw,
            Extra = new Info(1),
            Syncs = [0x4489],
            Marks = [IbmMarks.MfmIdam(1000)],
            CrcChecked = true
        };

        yield return new TrackHandler
        {
            Id = "ibm_pc_ed",
            Density = TrackDensity.Extra,
            BytesPerSector = 512,
            NrSectors = 36,
            WriteRaw = WriteRaw,
            Extra = new Info(1),
            Syncs = [0x4489],
            Marks = [IbmMarks.MfmIdam(500)],
            CrcChecked = true
        };

        yield return new TrackHandler
        {
            Id = "siemens_isdx_hd",
            Density = TrackDensity.High,
            BytesPerSector = 256,
            NrSectors = 32,
            WriteRaw = WriteRaw,
            Extra = new Info(1),
            Syncs = [0x4489],
            Marks = [IbmMarks.MfmIdam(1000)],
            CrcChecked = true
        };

        // Microsoft Distribution Media Format.
        yield return new TrackHandler
        {
            Id = "microsoft_dmf_hd",
            Density = TrackDensity.High,
            BytesPerSector = 512,
            NrSectors = 21,
            WriteRaw = WriteRaw,
            Extra = new Info(1),
            Syncs = [0x4489],
            Marks = [IbmMarks.MfmIdam(1000)],
            CrcChecked = true
        };

        yield return new TrackHandler
        {
            Id = "trace_traceback_hd",
            Density = TrackDensity.High,
            BytesPerSector = 2048,
            NrSectors = 1,
            WriteRaw = WriteRaw,
            Extra = new Info(1),
            Syncs = [0x4489],
            Marks = [IbmMarks.MfmIdam(1000)],
            CrcChecked = true
        };

        yield return new TrackHandler
        {
            Id = "acorn_adfs_s_m_l",
            Density = TrackDensity.Double,
            BytesPerSector = 256,
            NrSectors = 16,
            WriteRaw = WriteRaw,
            Extra = new Info(0),
            Syncs = [0x4489],
            Marks = [IbmMarks.MfmIdam(2000)],
            CrcChecked = true
        };

        yield return new TrackHandler
        {
            Id = "acorn_adfs_d_e",
            Density = TrackDensity.Double,
            BytesPerSector = 1024,
            NrSectors = 5,
            WriteRaw = WriteRaw,
            Extra = new Info(0),
            Syncs = [0x4489],
            Marks = [IbmMarks.MfmIdam(2000)],
            CrcChecked = true
        };

        yield return new TrackHandler
        {
            Id = "acorn_adfs_f",
            Density = TrackDensity.High,
            BytesPerSector = 1024,
            NrSectors = 10,
            WriteRaw = WriteRaw,
            Extra = new Info(0),
            Syncs = [0x4489],
            Marks = [IbmMarks.MfmIdam(1000)],
            CrcChecked = true
        };

        // Atari ST 720 KB format.
        yield return new TrackHandler
        {
            Id = "atari_st_720kb",
            Density = TrackDensity.Double,
            BytesPerSector = 512,
            NrSectors = 9,
            WriteRaw = WriteRaw,
            Extra = new Info(1),
            Syncs = [0x4489],
            Marks = [IbmMarks.MfmIdam(2000)],
            CrcChecked = true
        };
    }

    private static byte[] WriteRaw(FormatDisk d, int tracknr, TrackStream s)
    {
        var ti = d.Track(tracknr);
        var info = ti.Type.Info<Info>();

        // One extra byte for the index address mark flag.
        var res = new byte[ti.Len + 1];
        var found = 0;

        var hasIam = false;

        // Look for the index address mark.
        while (!hasIam && s.NextBit() != -1)
        {
            // The mark counts only when the next 32 bits also match. If the stream ends in
            // between, hasIam stays false.
            if (s.Word == 0x5224_5224)
            {
                if (s.NextBits(32) == -1)
                    break;
                hasIam = s.Word == 0x5224_5552;
            }
        }

        // Sector scanning starts again from the beginning of the stream. hasIam is the only result
        // kept from the search.
        s.Reset();

        var buffer = new byte[32768];

        // Scanning stops early once every sector slot is filled.
        while (s.NextBit() != -1 && found != ti.NrSectors)
        {
            var n = IbmMarks.ScanIdam(s, out var idam);
            if (n < 0)
                continue;

            // After ScanIdam, Crc16Ccitt holds the ID field's CRC residual, so a damaged header is
            // skipped. The loop runs again only when a header with no data is followed by another
            // header.
            while (s.Crc16Ccitt == 0)
            {
                // The byte cast makes a number below the base wrap round to a large value. For
                // example, sector 0 with base 1 gives 255, which fails the sec >= NrSectors check.
                var sec = (byte)(idam.Sec - info.SectorBase);
                if (sec >= ti.NrSectors || idam.Cyl != tracknr / 2 || idam.Head != (tracknr & 1) || idam.No > 7)
                {
                    ti.Warn(
                        $"unexpected sector header: sector {idam.Sec:x2}, cylinder {idam.Cyl:x2}, head {idam.Head:x2}, size code {idam.No:x2}");
                    break;
                }

                var size = 128 << idam.No;
                if (size != ti.BytesPerSector)
                {
                    ti.Warn($"sector {idam.Sec:x2} is {size} bytes, the layout has {ti.BytesPerSector}");
                    break;
                }

                // A sector already read is not read again. This keeps the first good copy and
                // keeps found from counting the same sector twice.
                if (ti.IsValidSector(sec))
                    // A legitimate header to an already read sector.
                    break;

                if (IbmMarks.ScanMark(s, 1000, out var mark) < 0)
                    break;

                if (mark == 0xFE)
                {
                    // A sector header without data.
                    if (IbmMarks.ReadIdam(s, out idam) != 0)
                        break;
                    continue;
                }

                if (mark != 0xFB)
                    // Other mark, e.g., a deleted-data mark.
                    break;

                // A data field is accepted only if its CRC residual is 0. Unlike in Ibm, there is
                // no recovery mode here.
                if (s.NextBytes(buffer.AsSpan(0, 2 * size)) == -1 || s.NextBits(32) == -1 || s.Crc16Ccitt != 0)
                    break;

                // Sector sec goes at byte sec*size. For example, sector 3 of a 512-byte layout
                // with base 1 fills bytes 1024 to 1535.
                Mfm.DecodeBytes(MfmLayout.Mfm, size, buffer, res.AsSpan(sec * size));

                ti.SetSectorValid(sec);
                found++;
                break; // while (s.Crc16Ccitt == 0)
            }
        }

        if (found == 0)
            return null;

        // Store the flag after the track data.
        res[ti.Len++] = hasIam ? (byte)1 : (byte)0;

        ti.DataBitOff = 160 * 8;
        return res;
    }

    /// <summary>
    /// SectorBase is the sector number stored in the header of the first slot.
    /// </summary>
    private sealed record Info(int SectorBase);
}
