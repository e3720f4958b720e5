namespace MediaAnalyzer.Disks.Tracks.Formats;

/// <summary>
/// The AmigaDOS track as the Amiga writes it: eleven 512-byte sectors, each behind two $4489 syncs,
/// its header, label and data split into odd and even bits and checked by XOR sums. Also the same
/// track on a revolution longer than the standard one, and the track that holds no format at all.
/// </summary>
internal static class AmigaDos
{
    private const int StdSec = 512;
    private const int Sectors = 11;

    /// <summary>The cells of a standard track at 2 µs a cell.</summary>
    private const uint StandardBits = 100150;

    /// <summary>The cells of one sector from the start of its preamble: two words of it, two syncs, 1,080 MFM bytes.</summary>
    private const int SectorBits = 8704;

    /// <summary>The fewest cells in a row that keep MFM's rules, for a track to hold a format of any kind.</summary>
    private const int FormattedRun = 1000;

    public static IEnumerable<TrackHandler> Handlers() => [
        new()
        {
            Id = "unformatted",
            WriteRaw = Unformatted,
            Generic = true,
        },
        new()
        {
            Id = "amigados",
            BytesPerSector = StdSec,
            NrSectors = Sectors,
            WriteRaw = WriteRaw,
            CrcChecked = true,
            Syncs = [0x4489],
        },
        new()
        {
            Id = "amigados_unknown_length",
            BytesPerSector = StdSec,
            NrSectors = Sectors,
            WriteRaw = UnknownLength,
            CrcChecked = true,
            Syncs = [0x4489],
        },
    ];

    /// <summary>The track's sectors in sector order; null when not one of them reads good.</summary>
    private static byte[]? WriteRaw(FormatDisk d, int tracknr, TrackStream s)
    {
        TrackInfo track = d.Track(tracknr);
        byte[] dat = new byte[track.Len];
        byte[] mfm = new byte[1080];
        byte[] header = new byte[4 + 16 + 2 * 4];
        byte[] data = new byte[StdSec];
        int found = 0;
        bool placed = false;
        while (found < track.NrSectors && s.NextBit() != -1)
        {
            if (s.Word != 0x44894489)
            {
                continue;
            }

            uint sync = s.IndexOffsetBc - 31;
            if (s.NextBytes(mfm) == -1)
            {
                break;
            }

            Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, mfm, header);
            Mfm.DecodeBytes(MfmLayout.EvenOdd, 16, mfm.AsSpan(8), header.AsSpan(4));
            Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, mfm.AsSpan(40), header.AsSpan(20));
            Mfm.DecodeBytes(MfmLayout.EvenOdd, 4, mfm.AsSpan(48), header.AsSpan(24));
            Mfm.DecodeBytes(MfmLayout.EvenOdd, StdSec, mfm.AsSpan(56), data);
            int sector = header[2], toGap = header[3];
            if (header[0] != 0xFF || header[1] != tracknr || sector >= track.NrSectors || toGap is 0 or > Sectors
                || track.IsValidSector(sector)
                || Mfm.AmigaDosChecksum(header.AsSpan(0, 20)) != Mfm.Be32(header, 20)
                || Mfm.AmigaDosChecksum(data) != Mfm.Be32(header, 24))
            {
                continue;
            }

            // The track starts at the preamble of the sector just after the gap.
            if (!placed)
            {
                track.DataBitOff = sync - 32 - (uint)((Sectors - toGap) * SectorBits);
                placed = true;
            }
            data.CopyTo(dat, sector * StdSec);
            track.SetSectorValid(sector);
            found++;
        }

        if (found == 0)
        {
            return null;
        }

        track.OnAmigaDos = true;
        return dat;
    }

    /// <summary>An AmigaDOS track named by its length, when its revolution is more than 2% longer than the standard one.</summary>
    private static byte[]? UnknownLength(FormatDisk d, int tracknr, TrackStream s)
    {
        TrackInfo track = d.Track(tracknr);
        track.Init(FormatDisk.Handler("amigados"));
        byte[]? dat = WriteRaw(d, tracknr, s);
        if (dat == null)
        {
            return null;
        }

        s.Reset();
        s.NextIndex();
        if (s.TrackLenBc > StandardBits + StandardBits / 50 && s.TrackLenBc < int.MaxValue)
        {
            track.TotalBits = s.TrackLenBc;
            track.TypeName = TrackTypes.Description($"amigados_long_{s.TrackLenBc}");
        }

        return dat;
    }

    /// <summary>
    /// A blank or noise track: over one revolution no run of cells keeps MFM's rules (no two ones
    /// together, no more than three zeros) for long. It holds no data.
    /// </summary>
    private static byte[]? Unformatted(FormatDisk d, int tracknr, TrackStream s)
    {
        TrackInfo track = d.Track(tracknr);
        uint revolution = s.NrIndex;
        int run = 0, zeros = 0;
        while (s.NextBit() != -1 && s.NrIndex == revolution)
        {
            if ((s.Word & 1) != 0)
            {
                run = (s.Word & 2) != 0 ? 1 : run + 1;
                zeros = 0;
            }
            else
            {
                run = ++zeros > 3 ? 0 : run + 1;
            }

            if (run >= FormattedRun)
            {
                return null;
            }
        }

        // Its length is whatever the revolution measured.
        track.TotalBits = 0;
        return [];
    }
}
