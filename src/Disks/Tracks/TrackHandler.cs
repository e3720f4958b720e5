using System.Runtime.CompilerServices;

namespace MediaAnalyzer.Disks.Tracks;

/// <summary>
/// A handler's search template for one frame: the bits its sync and marks demodulate to.
/// </summary>
public readonly record struct TrackMark(
    // the bits the frame decodes to, compared under Mask
    UInt128 Value = default,
    // compares only the bits set here
    UInt128 Mask = default,
    // the frame's cell width in nanoseconds
    int CellNs = 2000) {

    /// <summary>
    /// A template matching the low <paramref name="bits"/> bits of <paramref name="value"/> exactly.
    /// </summary>
    public static TrackMark Exact(UInt128 value, int bits) =>
        new(value, (UInt128.One << bits) - 1);

    /// <summary>
    /// A frame whose sync is several words: <paramref name="sync"/> is the first sync-field word and
    /// <paramref name="words"/> are the following words, a null word a don't-care. Each other word
    /// is MFM-encoded and compared on its data bits only.
    /// </summary>
    public static TrackMark SyncThenEvenOdd(ushort sync, params ushort?[] words) {
        UInt128 value = sync, mask = (UInt128)ushort.MaxValue;
        foreach (ushort? m in words) {
            var bytes = new byte[4];
            Mfm.EncodeBytes(MfmLayout.Mfm, 2, [(byte)((m >> 8) ?? 0), (byte)(m ?? 0)], bytes);
            value = (value << 32) | (m is null ? 0 : Mfm.Be32(bytes) & 0x55555555u);
            mask = (mask << 32) | (uint)(m is null ? 0 : 0x55555555);
        }
        return new TrackMark(value, mask);
    }
}

/// <summary>
/// What a handler carries: its identity, density, sector geometry, track marks and the functions
/// that turn a track's bits into bytes and name it.
/// </summary>
public sealed class TrackHandler {
    public required string Id { get; init; }
    public TrackDensity Density { get; init; }
    public int BytesPerSector { get; init; }
    public int NrSectors { get; init; }
    /// <summary>Turns this track's bits into raw bytes: (disk, track, bits) => raw bytes.</summary>
    public required Func<FormatDisk, int, TrackStream, byte[]> WriteRaw { get; init; }
    public string Name => TrackTypes.Description(Id);
    /// <summary>Namer for tracks: (trackInfo, sectorsize, buffer) => description.</summary>
    public Func<TrackInfo, int, byte[], string>? GetName { get; init; }
    /// <summary>Nominal cell width in nanoseconds for the declared density.</summary>
    public int CellNs => Density switch {
        TrackDensity.High => 1000,
        TrackDensity.Single => 4000,
        TrackDensity.Extra => 500,
        _ => 2000,
    };
    /// <summary>The 16-bit marks that prefix this handler's frame - its sync.</summary>
    public ushort[] Syncs { get; init; } = [];
    /// <summary>The handler's frames: each a sync and the words that distinguish it.</summary>
    public TrackMark[] Marks { get; init; } = [];
    public bool CrcChecked { get; init; }
    public bool Generic { get; init; }
    public bool Sequential { get; init; }
    // extra per-track metadata, read back with .Info<T>()
    public T Info<T>() => (T)Extra!;
    public object? Extra { get; init; }
    public override string ToString() => Id;
}
