namespace MediaAnalyzer.Disks.Cbm;

/// <summary>
/// The facts of each Commodore drive a disk image can come from: the 1541's own tables, the 1571 using them
/// once for each side, and the 1581 with forty sectors on each of its eighty tracks.
/// </summary>
public static class CbmDrives
{
    /// <summary>The tracks of a 1571 disk on one side.</summary>
    private const int SideTracks = 35;

    /// <summary>The track holding the header, the BAM and the directory: 18 on a 1541 or a 1571, 40 on a 1581.</summary>
    public static int DirectoryTrack(CommodoreDrive drive) => drive == CommodoreDrive.C1581 ? 40 : Cbm1541.DirectoryTrack;

    /// <summary>How many sectors a track holds; a 1571's second side repeats the first, so track 53 is like 18.</summary>
    public static int SectorsOn(CommodoreDrive drive, int track) => drive switch
    {
        CommodoreDrive.C1581 => 40,
        CommodoreDrive.C1571 => Cbm1541.SectorsOn(track > SideTracks ? track - SideTracks : track),
        _ => Cbm1541.SectorsOn(track),
    };

    /// <summary>The shape of a standard image of the drive's disk: 35 tracks, 70 on a 1571 (35 a side), 80 on a 1581.</summary>
    public static DiskGeometry Geometry(CommodoreDrive drive) => drive switch
    {
        CommodoreDrive.C1571 => DiskGeometry.Zoned(2 * SideTracks, 1,
            Enumerable.Range(1, 2 * SideTracks).Select(t => SectorsOn(drive, t)).ToList(), 256),
        CommodoreDrive.C1581 => new DiskGeometry(80, 1, 40) { SectorSize = 256 },
        _ => Cbm1541.Geometry(SideTracks),
    };

    /// <summary>The drive by name, "Commodore " and its number: callers that want the number alone cut the first ten characters.</summary>
    public static string Machine(CommodoreDrive drive) => drive switch
    {
        CommodoreDrive.C1571 => "Commodore 1571",
        CommodoreDrive.C1581 => "Commodore 1581",
        _ => "Commodore 1541",
    };

    /// <summary>A track as the drive numbers it, with the side and its own number for a 1571's second side.</summary>
    public static string TrackName(CommodoreDrive drive, int track) =>
        drive == CommodoreDrive.C1571 && track > SideTracks
            ? $"Track {track} (side 2, track {track - SideTracks})"
            : $"Track {track}";
}
