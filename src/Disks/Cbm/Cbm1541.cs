namespace MediaAnalyzer.Disks.Cbm;

/// <summary>The 1541's disk: its tracks' sectors and speed rings, and the DOS's errors and ids.</summary>
public static class Cbm1541
{
    /// <summary>The last track a 1541 image may hold.</summary>
    public const int MaxTrack = 42;

    /// <summary>Half-tracks across the recorded part of the disk.</summary>
    public const int HalfTracks = 84;

    /// <summary>The track holding the BAM and the directory.</summary>
    public const int DirectoryTrack = 18;

    /// <summary>How many sectors a 1541 track of this number holds.</summary>
    public static int SectorsOn(int track) => track switch
    {
        <= 17 => 21,
        <= 24 => 19,
        <= 30 => DirectoryTrack,
        _ => 17
    };

    /// <summary>The four rings a disk's tracks share — the outside seventeen, the next seven, the next six and the rest.</summary>
    public static int ZoneOf(int track) => track switch
    {
        <= 17 => 3,
        <= 24 => 2,
        <= 30 => 1,
        _ => 0
    };

    /// <summary>A cell's length — 4 µs in the innermost ring, a quarter of a microsecond less for each ring further out.</summary>
    public static double CellSeconds(int zone) => (4.0 - 0.25 * zone) * 1e-6;

    /// <summary>A track's length in bytes — what a fifth of a second's revolution holds.</summary>
    public static int TrackBytes(int zone) => (int)(0.2 / CellSeconds(zone) + 1e-6) / 8;

    /// <summary>The shape of a 1541 image: <paramref name="tracks"/> whole tracks of 256-byte sectors.</summary>
    public static DiskGeometry Geometry(int tracks) => DiskGeometry.Zoned(
        tracks,
        1,
        Enumerable.Range(1, tracks).Select(SectorsOn).ToList(),
        256);

    /// <summary>A half-track in the terms of the drive's own report — whole tracks and the halves between them.</summary>
    public static string HalfTrackName(int halfTrack) =>
        halfTrack % 2 == 0 ? $"{halfTrack / 2 + 1}" : $"{halfTrack / 2 + 1}.5";

    /// <summary>The DOS's own name for one of its errors, as the drive's own error channel words it.</summary>
    public static string ErrorText(int dosError) => dosError switch
    {
        20 => "header block not found",
        21 => "no sync found",
        22 => "data block not found",
        23 => "data checksum wrong",
        24 => "write verify error on format",
        25 => "write verify error",
        26 => "write protect on",
        27 => "header checksum wrong",
        28 => "write error",
        29 => "disk ID mismatch",
        74 => "drive not ready",
        _ => $"error {dosError}"
    };

    /// <summary>The DOS error an image's error byte stands for, or none.</summary>
    public static int? DosErrorOf(byte errorByte) => errorByte switch
    {
        2 => 20, 3 => 21, 4 => 22, 5 => 23, 6 => 24,
        7 => 25, 8 => 26, 9 => 27, 10 => 28, 11 => 29,
        15 => 74,
        _ => null
    };

    /// <summary>The error code for a sector, <c>01</c> — OK — for one that read clean.</summary>
    public static byte ErrorByteOf(int? dosError) => dosError switch
    {
        20 => 2, 21 => 3, 22 => 4, 23 => 5, 24 => 6,
        25 => 7, 26 => 8, 27 => 9, 28 => 10, 29 => 11,
        74 => 15,
        _ => 1
    };

    /// <summary>A failed sector as a map's colour names it.</summary>
    public static SectorState StateOf(int dosError) => dosError switch
    {
        20 => SectorState.Missing,
        21 => SectorState.NoSync,
        22 => SectorState.DataMissing,
        23 => SectorState.DataChecksum,
        27 => SectorState.HeaderChecksum,
        29 => SectorState.IdMismatch,
        _ => SectorState.RecordedError
    };

    /// <summary>The geometry as the analyser reports it — tracks, a side, the sectors a track holds, and a sector's bytes.</summary>
    public static string GeometryText(DiskGeometry g, CommodoreDrive drive = CommodoreDrive.C1541)
    {
        var perTrack = Enumerable.Range(0, g.Cylinders).Select(t => g.Sectors(t, 0)).ToList();
        var side = drive == CommodoreDrive.C1571 ? $", {g.Cylinders / 2} a side" : "";
        var sectors = perTrack.Min() == perTrack.Max() ? $"{perTrack.Min()}" : $"{perTrack.Min()} to {perTrack.Max()}";
        return $"{g.Cylinders} tracks{side}, {sectors} sectors a track of {g.SectorSize} bytes";
    }

    /// <summary>
    /// The faults of a track's sectors as the analyser lists them — counted by what caused them: a DOS error
    /// by its number and words, else the image's error byte, else the sector's state; or none at all, which
    /// is said rather than a count of zero.
    /// </summary>
    public static string ErrorsText(IEnumerable<SectorRead> sectors)
    {
        var faulty = sectors.Where(s => s.State is not (SectorState.Good or SectorState.Unchecked or SectorState.Missing or SectorState.Unstable)
            || (s.State == SectorState.Missing && s.DosError is not null)).ToList();
        if (faulty.Count == 0) return "none";
        var kinds = faulty.GroupBy(s => s.DosError is { } code ? $"{code} {ErrorText(code)}"
                : s.ErrorByte is { } raw ? $"error byte {raw:X2}" : s.State.ToString(), StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => $"{g.Count()} × {g.Key}");
        return $"{faulty.Count} sector{(faulty.Count == 1 ? "" : "s")}: {string.Join(", ", kinds)}";
    }

    /// <summary>A disk's id as text, the way the drive keeps it in the BAM.</summary>
    public static string IdText(ReadOnlySpan<byte> id) => Petscii.ScreenToUnicode(ScreenIdText(id));

    /// <summary>A disk's id as its screen codes.</summary>
    public static string ScreenIdText(ReadOnlySpan<byte> id) => IdWithHex(CbmPrint.Id(id), id);

    /// <summary>An id with its bytes in hex beside it, or a dash for none.</summary>
    public static string IdWithHex(string shown, ReadOnlySpan<byte> id) =>
        id.Length == 0 ? "–" : $"\"{shown}\" ({IdHex(id)})";

    /// <inheritdoc cref="IdText"/>
    public static string PlainIdText(ReadOnlySpan<byte> id, bool lower = false) =>
        Petscii.ScreenToPlain(ScreenIdText(id), lower);

    private static string IdHex(ReadOnlySpan<byte> id) =>
        string.Join(" ", id.ToArray().Select(b => b.ToString("X2")));

    /// <summary>A disk's id and where it is kept, or the id its facts give where the image holds none.</summary>
    public static string ScreenDiskId(DiskImage d)
    {
        if (d.DiskId is { } id) return ScreenIdText(id) + (!d.DiskIdInBam ? "" : d.Commodore == CommodoreDrive.C1581 ? " in the header" : " in the BAM");
        return d.Facts.FirstOrDefault(f => f.Key == "Disk ID").Value ?? "–";
    }
}
