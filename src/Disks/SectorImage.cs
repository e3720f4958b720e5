using System.IO;
using System.IO.Compression;
using MediaAnalyzer.Disks.Flux;
using MediaAnalyzer.Fat;

namespace MediaAnalyzer.Disks;

/// <summary>
/// Reads a floppy disk image that is nothing but its sectors, in order: an .ima or .st,
/// and a .img that is one.
/// </summary>
public static class SectorImage
{
    private const int SectorSize = 512;

    /// <summary>
    /// The standard floppy geometries: cylinders, heads and sectors a track.
    /// </summary>
    private static readonly (int cyls, int heads, int spt)[] Standard =
    {
        (40, 1, 8), (40, 1, 9), (40, 2, 8), (40, 2, 9),
        (80, 1, 9), (80, 1, 10), (80, 2, 9), (80, 2, 10), (80, 2, 11),
        (80, 2, 15), (80, 2, 18), (80, 2, 21), (80, 2, 36),
    };

    /// <summary>Whether the name is one of these; the content's say is checked on the read.</summary>
    public static bool IsSectorImageName(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".img" or ".ima" or ".st";
    }

    /// <summary>
    /// Whether an .img file is a floppy: a floppy's size, and a PC or Atari boot sector first. Any
    /// other .img is read as a hard disk.
    /// </summary>
    public static bool IsFloppyImg(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            var first = new byte[SectorSize];
            if (file.Length < SectorSize || file.ReadAtLeast(first, SectorSize, false) < SectorSize)
            {
                return false;
            }
            var bpb = FatBootSector.Read(first);
            return bpb is not null && Geometry(file.Length, bpb) is not null;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// The geometry that fits the file's length: the boot sector's own, where it fits,
    /// else the first standard one of that size. Null when none fits.
    /// </summary>
    private static DiskGeometry? Geometry(long length, FatBootSector? bpb)
    {
        if (length % SectorSize != 0)
        {
            return null;
        }
        long blocks = length / SectorSize;

        if (bpb is { SectorsPerTrack: >= 8 and <= 36, Heads: 1 or 2 } && blocks % (bpb.SectorsPerTrack * bpb.Heads) == 0)
        {
            long c = blocks / (bpb.SectorsPerTrack * bpb.Heads);
            if (c is >= 35 and <= 86)
            {
                return new DiskGeometry((int)c, bpb.Heads, bpb.SectorsPerTrack);
            }
        }
        foreach (var (cyls, heads, spt) in Standard)
        {
            if (blocks == (long)cyls * heads * spt)
            {
                return new DiskGeometry(cyls, heads, spt);
            }
        }
        return null;
    }

    /// <summary>One of the sector images, whose sectors are the bytes of it in order.</summary>
    public static DiskImage Read(string path, string name, byte[] data, long fileSize, Checksums fileSums)
    {
        bool st = Path.GetExtension(name).Equals(".st", StringComparison.OrdinalIgnoreCase);
        FatBootSector? bpb = data.Length >= SectorSize ? FatBootSector.Read(data.AsSpan(0, SectorSize)) : null;
        var geometry = Geometry(data.Length, bpb)
            ?? throw new DiskFormatException($"{data.Length:N0} bytes is not a {(st ? "Atari ST" : "PC")} floppy's size");
        var notes = new List<string>();
        if (bpb is not null && bpb.TotalSectors != geometry.Blocks)
        {
            notes.Add($"the boot sector gives {bpb.TotalSectors:N0} sectors; the image holds {geometry.Blocks:N0}");
        }

        var sectors = new SectorRead[geometry.Blocks];
        for (int i = 0; i < sectors.Length; i++)
        {
            sectors[i] = new SectorRead(i, SectorState.Unchecked, data.AsSpan(i * SectorSize, SectorSize).ToArray(), null, null);
        }
        return new DiskImage(path, st ? "Atari ST image" : "PC disk image", geometry, sectors, fileSize, fileSums, false, 1, notes);
    }
}

/// <summary>
/// Writes a disk as a sector image — a .adf, .ima, .st, or a .img with no hard disk in it:
/// the sectors of the disk, in order — or a .adz, that image gzipped.
/// </summary>
public static class SectorImageWriter
{
    public static ExportResult Export(string sourcePath, ExportFormat format, IProgress<(string title, double percent)>? progress = null, CancellationToken cancel = default)
    {
        // Reading the disk takes most of the bar; putting out the image is next, and short.
        var disk = DiskReaders.Open(sourcePath, new Progress<(string title, double percent)>(p =>
            progress?.Report((p.title, p.percent * .7))), cancel);
        if (disk.IsHardDisk)
        {
            throw new DiskFormatException("a hard disk image is not exported as a floppy image");
        }
        bool amiga = IpfWriter.IsAmiga(disk);
        if (format is ExportFormat.Adf or ExportFormat.Adz && !amiga)
        {
            throw new DiskFormatException("an ADF holds Amiga disks; this disk's sectors are PC or Atari ST ones");
        }
        if (format is ExportFormat.Img or ExportFormat.Ima or ExportFormat.St && amiga)
        {
            throw new DiskFormatException("this image holds PC and Atari ST disks; this disk's sectors are Amiga ones");
        }
        if (format is ExportFormat.Img or ExportFormat.Ima or ExportFormat.St && !DiskExport.HoldsAsSectorImage(disk.Geometry))
        {
            throw new DiskFormatException("this image holds 512-byte sectors, alike on every track; this disk's sectors are not");
        }
        if (format is not (ExportFormat.Img or ExportFormat.Ima or ExportFormat.St or ExportFormat.Adf or ExportFormat.Adz))
        {
            throw new ArgumentException($"{format} is not a sector image", nameof(format));
        }

        progress?.Report(($"Writing the {DiskExport.Name(format)}", 75));
        byte[] image = disk.ToAdf();
        byte[] file = format == ExportFormat.Adz ? Gzip(image) : image;

        // Reading it back, before it is trusted; a .img that is no hard disk but opens as
        // one would not be this disk on being read back.
        progress?.Report(("Reading it back", 85));
        var notes = new List<string>();
        string backName = "export" + DiskExport.Extension(format);
        var back = DiskExport.ReadBack(() => DiskReaders.OpenBytes(backName, file, progress: null, cancel: cancel), notes);
        bool faithful = back is not null && DiskExport.CompareBytes(disk, back, disk.Sectors.Count, notes);
        if (back is not null && back.Geometry != disk.Geometry)
        {
            notes.Add($"Read back as {Shape(back.Geometry)}, where the disk is {Shape(disk.Geometry)}");
            faithful = false;
        }

        DiskExport.DescribeSectorImage(disk, DiskExport.Name(format), disk.Sectors.Count, notes);
        if (format is ExportFormat.Img && FatBootSector.Read(image.AsSpan(0, 512)) is null)
        {
            notes.Add("Its first sector is no PC boot sector, so an .img of it opens as a hard disk image; an .ima or .st opens as a floppy");
        }

        return new ExportResult([new ExportFile("", file)], faithful, notes);
    }

    private static string Shape(DiskGeometry g) =>
        $"{g.Cylinders} cylinders, {g.Heads} sides, {g.SectorsPerTrack} sectors a track";

    private static byte[] Gzip(byte[] data)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
        {
            gz.Write(data);
        }
        return ms.ToArray();
    }
}

/// <summary>
/// One revolution of one track: what it holds, and how long it took.
/// </summary>
public sealed record RevolutionRead(
    double Seconds,
    double SecondsByIndexClock,
    int FluxCount,
    int BitCells,
    double? WriteStart,
    IReadOnlyList<int> Sectors)
{
    /// <summary>The speed of the drive, for this revolution.</summary>
    public double Rpm => Seconds > 0 ? 60 / Seconds : 0;
}

/// <summary>
/// One track of a floppy, read from its flux transitions: the revolutions read, the
/// sectors found on them, and what was noted about the track.
/// </summary>
public sealed class TrackRead
{
    /// <summary>The number of the cylinder whose revolutions these are.</summary>
    public required int Cylinder { get; init; }

    /// <summary>The side whose.</summary>
    public required int Head { get; init; }

    /// <summary>Where they were read from — the stream's name, and the track in it.</summary>
    public required string Source { get; init; }

    /// <summary>The SHA-256 hash of the track.</summary>
    public required byte[] Sha256 { get; init; }

    /// <summary>The revolutions.</summary>
    public required IReadOnlyList<RevolutionRead> Revolutions { get; init; }

    /// <summary>The sectors found on the track.</summary>
    public required IReadOnlyList<SectorHit> Hits { get; init; }

    /// <summary>The length of a bit cell, in microseconds.</summary>
    public required double CellMicroseconds { get; init; }

    /// <summary>The track's cell density, where it has been set.</summary>
    public int? CellDensity { get; set; }

    /// <summary>Whether any of the hits is a sector.</summary>
    public bool HasSectors => Hits.Any(IsSector);

    /// <summary>Whether a hit is a sector (an untagged one, an IBM one or a GCR one) and its header read.</summary>
    public static bool IsSector(SectorHit h) =>
        h.HeaderOk && (h.Format == 255 || h.Ibm || h.Gcr);

    /// <summary>The zone the track lies in, where known.</summary>
    public int? Zone { get; init; }

    /// <summary>The number of the track itself: two a cylinder, one for each side.</summary>
    public int TrackNumber => Cylinder * 2 + Head;

    /// <summary>Track numbers other than this one that the track's own sectors name.</summary>
    public IReadOnlyList<int> ForeignTrackNumbers { get; init; } = [];

    /// <summary>The formats recognized on the track.</summary>
    public IReadOnlyList<Tracks.TrackFormat> Formats { get; init; } = [];

    /// <summary>Where the track breaks its format's rules, a sentence each.</summary>
    public IReadOnlyList<string> Problems { get; init; } = [];

    /// <summary>Notes on the track, a sentence each.</summary>
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <summary>What the drive reported about its work on this track, where it reported anything.</summary>
    public uint? HardwareStatus { get; init; }

    /// <summary>How many position errors were found in the revolutions read.</summary>
    public int PositionErrors { get; init; }

    /// <summary>The number of sync patterns found.</summary>
    public int Syncs { get; init; }
}
