namespace MediaAnalyzer.Disks;

/// <summary>
/// The shape of a disk: how many cylinders, heads and sectors it has. It turns a
/// position - which cylinder, head and sector - into a block index, and back again.
/// </summary>
public readonly record struct DiskGeometry(int Cylinders, int Heads, int SectorsPerTrack)
{
    // The size of a disk sector.
    public int SectorSize { get; init; } = 512;

    // How big each block is, when a disk's blocks aren't all one size.
    public IReadOnlyList<int>? BlockSizes { get; init; }

    public int SizeOf(int block) =>
        BlockSizes is { } sizes && block < sizes.Count ? sizes[block] : SectorSize;

    // A zoned disk's tracks, each with its own number of sectors - a geometry
    // whose tracks are all alike leaves these null.
    public IReadOnlyList<int>? TrackSectors { get; init; }

    // Where each track's first block is - a derived table, built by 'Zoned'.
    private IReadOnlyList<int>? TrackStarts { get; init; }

    public static DiskGeometry Zoned(int cylinders, int heads, IReadOnlyList<int> trackSectors,
        int sectorSize)
    {
        int[] starts = new int[trackSectors.Count + 1];
        for (int t = 0; t < trackSectors.Count; t++)
            starts[t + 1] = starts[t] + trackSectors[t];

        return new DiskGeometry(cylinders, heads, trackSectors.DefaultIfEmpty(0).Max())
        {
            SectorSize = sectorSize,
            TrackSectors = trackSectors,
            TrackStarts = starts,
        };
    }

    // The number of blocks the disk has - on a zoned disk that's its track
    // table's total, not a product of three numbers it doesn't have.
    public int Blocks => TrackStarts?[^1] ?? Cylinders * Heads * SectorsPerTrack;

    // How many sectors a track has.
    public int Sectors(int cylinder, int head)
    {
        if (TrackSectors is { } every == false) return SectorsPerTrack;

        return Holds(cylinder, head) ? every[cylinder * Heads + head] : 0;
    }

    // The index of the block at a position, cylinder-major then head-major.
    public int Block(int cylinder, int head, int sector) =>
        TrackStarts is { } starts
            ? starts[cylinder * Heads + head] + sector
            : (cylinder * Heads + head) * SectorsPerTrack + sector;

    // The position of the block at an index - the inverse of 'Block'.
    public (int cylinder, int head, int sector) Position(int block)
    {
        if (TrackStarts is not { } starts)
            return (block / (Heads * SectorsPerTrack), block / SectorsPerTrack % Heads,
                block % SectorsPerTrack);

        // The table's a running total, so the right track is the largest start
        // that's still at or before the block - found by a binary search.
        int lo = 0, hi = starts.Count - 2;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (starts[mid] <= block) lo = mid; else hi = mid - 1;
        }

        return (lo / Heads, lo % Heads, block - starts[lo]);
    }

    // The index of the track a block is in.
    public int TrackOf(int block)
    {
        var (cylinder, head, _) = Position(block);
        return cylinder * Heads + head;
    }

    public bool Holds(int cylinder, int head) =>
        cylinder >= 0 && cylinder < Cylinders && head >= 0 && head < Heads;

    // The disk's density in one word: by bytes per track when sectors are
    // bigger than 512, DD for a zoned disk, otherwise by sectors per track.
    public string Density => SectorSize switch
    {
        > 512 => (SectorsPerTrack * SectorSize) switch
        {
            >= 36 * 512 => "ED",
            >= 15 * 512 => "HD",
            _ => "DD",
        },
        _ when TrackSectors is not null => "DD",
        _ => SectorsPerTrack switch
        {
            >= 36 => "ED",
            >= 15 => "HD",
            _ => "DD",
        },
    };
}
