namespace MediaAnalyzer.Disks.Cbm;

/// <summary>
/// A Commodore 1541 disk as a .d64: the sectors of it back to back, then one
/// error byte for each sector when there are any.
/// </summary>
public static class D64
{
    public const string FormatName = "D64";

    /// <summary>The track count and whether error bytes follow, or null when
    /// the size is none of the six the formats allow.</summary>
    public static (int Tracks, bool Errors)? Layout(long size)
    {
        foreach (int tracks in new[] { 35, 40, 42 })
        {
            int blocks = Cbm1541.Geometry(tracks).Blocks;
            if (size == blocks * 256L) return (tracks, false);
            if (size == blocks * 257L) return (tracks, true);
        }
        return null;
    }

    public static DiskImage Read(string path, byte[] file, Checksums fileSums)
    {
        var (tracks, errors) = Layout(file.Length) ?? throw new DiskFormatException(
            $"{file.Length:N0} bytes is not a D64 of 35, 40 or 42 tracks, with or without error bytes");
        var geometry = Cbm1541.Geometry(tracks);
        int blocks = geometry.Blocks;
        var notes = new List<string>();
        if (tracks != 35) notes.Add(
            $"{tracks} tracks, where a standard disk has 35");

        var (sectors, errorNote) = CbmSectorImage.Sectors(file, blocks, errors, notes);

        var extra = new List<KeyValuePair<string, string>>
        {
            new("Track layout", $"Commodore 1541, {tracks} tracks, {blocks:N0} sectors of 256 bytes"),
            new("Error bytes", errorNote),
        };
        // Block 18/0 is the header, with the ID at $A2.
        int headerBlock = geometry.Block(17, 0, 0) * 256;
        byte[] diskId = file[(headerBlock + 162)..(headerBlock + 164)];
        extra.Add(new("Disk ID", $"{Cbm1541.IdText(diskId)} in the BAM"));

        return new DiskImage(path, FormatName, geometry, sectors,
            file.Length, fileSums, false, 1, notes, facts: extra)
        {
            Commodore = CommodoreDrive.C1541, DiskId = diskId, DiskIdInBam = true,
        };
    }
}

/// <summary>The block-sector containers shared by D64, D71 and D81, which all
/// hold sectors back to back, then one error byte for each when there are any,
/// and none when there are not.</summary>
internal static class CbmSectorImage
{
    public static (SectorRead[] Sectors, string ErrorNote) Sectors(
        byte[] file, int blocks, bool errors, List<string> notes)
    {
        var sectors = new SectorRead[blocks];
        int bad = 0; int unlisted = 0;
        for (int block = 0; block < blocks; block++)
        {
            byte[] data = file[(block * 256)..(block * 256 + 256)];
            if (!errors)
            {
                sectors[block] = new SectorRead(block, SectorState.Unchecked, data);
                continue;
            }
            byte code = file[blocks * 256 + block];
            if (code is 0 or 1)
            {
                sectors[block] = new SectorRead(block, SectorState.Unchecked, data) { ErrorByte = code };
                continue;
            }
            bad++;
            int? listed = Cbm1541.DosErrorOf(code);
            if (listed is null) unlisted++;
            sectors[block] = new SectorRead(block, listed is { } l ? Cbm1541.StateOf(l) : SectorState.RecordedError,
                data) { DosError = listed, ErrorByte = code };
        }
        if (unlisted > 0) notes.Add(
            $"{unlisted} error bytes hold values D64.TXT does not list");
        return (sectors, errors ? bad == 0 ? $"{blocks:N0}, every one no error"
            : $"{blocks:N0}, {bad:N0} sectors with an error" : "none");
    }

    /// <summary>Whether the file is the image of <paramref name="blocks"/>
    /// sectors without error bytes, with them, or neither.</summary>
    public static bool? WithErrors(long size, int blocks)
    {
        if (size == blocks * 256L) return false;
        if (size == blocks * 257L) return true;
        return null;
    }
}

/// <summary>The double-sided Commodore 1571 disk as a .d71.</summary>
public static class D71
{
    public const string FormatName = "D71";

    public static DiskImage Read(string path, byte[] file, Checksums fileSums)
    {
        var geometry = CbmDrives.Geometry(CommodoreDrive.C1571);
        int blocks = geometry.Blocks;
        bool errors = CbmSectorImage.WithErrors(file.Length, blocks) ?? throw new DiskFormatException(
            $"{file.Length:N0} bytes is not a D71: one holds {blocks * 256L:N0} bytes, or {blocks * 257L:N0} with error bytes");
        var notes = new List<string>();
        var (sectors, errorNote) = CbmSectorImage.Sectors(file, blocks, errors, notes);

        var extra = new List<KeyValuePair<string, string>>
        {
            new("Track layout", $"Commodore 1571, 70 tracks, 35 a side, {blocks:N0} sectors of 256 bytes"),
            new("Error bytes", errorNote),
        };
        int headerBlock = geometry.Block(17, 0, 0) * 256;
        // $03 of the header: $80 when the BAM marks the second side as part of
        // the format, $00 when it is unformatted and the disk reads as a 1541.
        byte secondSide = file[headerBlock + 3];
        byte[] diskId = file[(headerBlock + 162)..(headerBlock + 164)];
        extra.Add(new("Sides", secondSide switch
        {
            0x80 => "2, as the BAM marks it",
            0x00 => "1, as the BAM marks it: formatted on side 0 alone, as in 1541 mode",
            _ => $"the BAM's mark, ${secondSide:X2} at $03 of 18/0, is neither $80 (two) nor $00 (one)",
        }));
        extra.Add(new("Disk ID", $"{Cbm1541.IdText(diskId)} in the BAM"));

        return new DiskImage(path, FormatName, geometry, sectors,
            file.Length, fileSums, false, 1, notes, facts: extra)
        {
            Commodore = CommodoreDrive.C1571, DiskId = diskId, DiskIdInBam = true,
        };
    }
}

/// <summary>The three-and-a-half-inch Commodore 1581 disk as a .d81.</summary>
public static class D81
{
    public const string FormatName = "D81";

    public static DiskImage Read(string path, byte[] file, Checksums fileSums)
    {
        var geometry = CbmDrives.Geometry(CommodoreDrive.C1581);
        int blocks = geometry.Blocks;
        bool errors = CbmSectorImage.WithErrors(file.Length, blocks) ?? throw new DiskFormatException(
            $"{file.Length:N0} bytes is not a D81: one holds {blocks * 256L:N0} bytes, or {blocks * 257L:N0} with error bytes");
        var notes = new List<string>();
        var (sectors, errorNote) = CbmSectorImage.Sectors(file, blocks, errors, notes);

        // The header is track 40 sector 0, with the ID at $16; the auto-boot
        // flag is at $07 of the sector after it, 40/1.
        int headerBlock = geometry.Block(39, 0, 0) * 256;
        byte[] diskId = file[(headerBlock + 22)..(headerBlock + 24)];
        byte autoboot = file[headerBlock + 256 + 7];

        var extra = new List<KeyValuePair<string, string>>
        {
            new("Track layout", $"Commodore 1581, 80 tracks, {blocks:N0} sectors of 256 bytes"),
            new("Error bytes", errorNote),
            new("Disk ID", $"{Cbm1541.IdText(diskId)} in the header"),
            new("Auto-boot", autoboot == 0 ? "off"
                : $"on (${autoboot:X2} at $07 of 40/1): at reset the drive loads and runs the USR file \"COPYRIGHT CBM 86\""),
        };

        return new DiskImage(path, FormatName, geometry, sectors,
            file.Length, fileSums, false, 1, notes, facts: extra)
        {
            Commodore = CommodoreDrive.C1581, DiskId = diskId, DiskIdInBam = true,
        };
    }
}
