namespace MediaAnalyzer.Disks;

// A sector as it was read: the block, whether it read, the data, and the other ways the
// sector was read when there is more than one - regions of a Kryoflux read more than once,
// copies of an Amiga sector.
public sealed class SectorRead(int block, SectorState state, byte[] data,
                               List<byte[]>? reads = null, List<string>? readLabels = null) {
    public int Block { get; } = block;
    public SectorState State { get; set; } = state;
    public byte[] Data { get; } = data;
    public List<byte[]> Reads { get; } = reads ?? [data];
    public List<string> ReadLabels { get; } = readLabels ?? [];
    // How many of the reads were good ones.
    public int GoodReads { get; init; }

    // The DOS error code recorded for the sector, where the image keeps one.
    public int? DosError { get; init; }

    // The error byte the image holds for the sector, where it holds one.
    public byte? ErrorByte { get; init; }

    // The sector's header id, where known.
    public byte[]? HeaderId { get; init; }
}
