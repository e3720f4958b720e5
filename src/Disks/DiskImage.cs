namespace MediaAnalyzer.Disks;

/// <summary>
/// A whole disk read off an image: its blocks in order.
/// </summary>
public sealed class DiskImage
{
    public string Path { get; }
    public string Format { get; }
    public DiskGeometry Geometry { get; }
    public IReadOnlyList<SectorRead> Sectors { get; }

    // The file as it is - its length, and checksums of its bytes.
    public long FileSize { get; }
    public Checksums FileSums { get; }

    // Checksums of the sectors' bytes, in block order.
    public Checksums DataSums { get; }

    // True when the reads carry read results.
    public bool HasReadResults { get; }

    // How many read attempts each track got.
    public int ReadsPerTrack { get; }

    // Comments the format carries.
    public IReadOnlyList<string> Notes { get; }

    // Per-track read data, or empty when a format has no such thing.
    public IReadOnlyList<TrackRead> Tracks { get; }

    // A disk image's descriptive (key, value) pairs: file, geometry, format,
    // CRCs, reads - whatever the format wants the file list to say.
    public IReadOnlyList<KeyValuePair<string, string>> Facts { get; }

    public bool IsHardDisk { get; init; }

    public int Reserved { get; init; } = 2;
    public bool IsCommodore => Commodore != CommodoreDrive.None;

    // The partition's length in blocks, when known.
    public long? PartitionBlocks { get; init; }

    // What kind of Commodore drive the file came from; None for anything else.
    public CommodoreDrive Commodore { get; init; }

    // An Akai disk's partition; None on other disks.
    public AkaiPartition Akai { get; init; }

    // The disk's ID, null where there's none, and whether it sits in the BAM.
    public byte[]? DiskId { get; init; }
    public bool DiskIdInBam { get; init; }

    // Where side B's sectors start, when the image carries a second side.
    public int? FlipSideStart { get; init; }
    public bool IsSideB => DiskReaders.IsSideB(Path);

    public DiskImage(string path, string format, DiskGeometry geometry,
        IReadOnlyList<SectorRead> sectors, long fileSize, Checksums fileSums,
        bool hasReadResults, int readsPerTrack, IReadOnlyList<string> notes,
        IReadOnlyList<TrackRead>? tracks = null,
        IReadOnlyList<KeyValuePair<string, string>>? facts = null)
    {
        Tracks = tracks ?? [];
        Facts = facts ?? [];

        Path = path;
        Format = format;
        Geometry = geometry;
        Sectors = sectors;
        FileSize = fileSize;
        FileSums = fileSums;
        HasReadResults = hasReadResults;
        ReadsPerTrack = readsPerTrack;
        Notes = notes;

        using var data = new Checksums.Builder();
        foreach (var sector in sectors) data.Append(sector.Data);
        DataSums = data.Finish();
    }

    // What the disk is called - a KryoFlux stream's disk is named for the
    // folder above its 'kryoflux' folder, and a side B is marked as such.
    public string Name => IsSideB ? NameOf(DiskReaders.SideOf(Path)) + " · side B" : NameOf(Path);

    private string NameOf(string path)
    {
        string file = System.IO.Path.GetFileName(path);
        string? dir = System.IO.Path.GetDirectoryName(path);
        if (Tracks.Count > 0 && file.Equals("stream", StringComparison.OrdinalIgnoreCase) &&
            dir is not null && System.IO.Path.GetFileName(dir)
                .Equals("kryoflux", StringComparison.OrdinalIgnoreCase) &&
            System.IO.Path.GetDirectoryName(dir) is { } disk)
            return System.IO.Path.GetFileName(disk);

        return file;
    }

    public ReadOnlySpan<byte> Block(int block) => Sectors[block].Data;

    // The track read at a position, or null when there's none.
    public TrackRead? Track(int cylinder, int head)
    {
        int i = cylinder * 2 + head;
        return i < Tracks.Count ? Tracks[i] : null;
    }

    public Checksums? TrackSums(int cylinder, int head)
    {
        if (IsHardDisk || !Geometry.Holds(cylinder, head) ||
            Geometry.Sectors(cylinder, head) == 0)
            return null;

        using var checksums = new Checksums.Builder();
        for (int s = 0; s < Geometry.Sectors(cylinder, head); s++)
        {
            int block = Geometry.Block(cylinder, head, s);
            if (block >= Sectors.Count) return null;

            var data = Sectors[block].Data;
            int size = Geometry.SizeOf(block);
            checksums.Append(data.AsSpan(0, Math.Min(size, data.Length)));
            if (data.Length < size)
                checksums.Append(new byte[size - data.Length]);
        }

        return checksums.Finish();
    }

    // The flat bytes of the image: blocks in order, each its geometry's size.
    public byte[] ToAdf()
    {
        int size = Geometry.SectorSize;
        if (Geometry.BlockSizes is null)
        {
            var flat = new byte[Sectors.Count * size];
            for (int i = 0; i < Sectors.Count; i++)
                Sectors[i].Data.AsSpan(0, Math.Min(size, Sectors[i].Data.Length))
                    .CopyTo(flat.AsSpan(i * size));
            return flat;
        }

        var adf = new byte[Enumerable.Range(0, Sectors.Count).Sum(Geometry.SizeOf)];
        int at = 0;
        for (int i = 0; i < Sectors.Count; i++)
        {
            int blockSize = Geometry.SizeOf(i);
            Sectors[i].Data.AsSpan(0, Math.Min(blockSize, Sectors[i].Data.Length))
                .CopyTo(adf.AsSpan(at));
            at += blockSize;
        }
        return adf;
    }
}

/// <summary>A disk image that can't be read as one of the supported formats.</summary>
public sealed class DiskFormatException(string message) : Exception(message);
