using System;
using System.Collections.Generic;
using System.Linq;

namespace MediaAnalyzer.Disks.Tracks;

/// <summary>
/// Hardware-level track description returned by an IDiskFormat.
/// </summary>
/// <param name="Id">Text identifier for the track, for example "0.0".</param>
/// <param name="Name">Display name of the track.</param>
/// <param name="ValidSectors">The number of valid sectors.</param>
/// <param name="Sectors">Total sectors on the track.</param>
/// <param name="BytesPerSector">Bytes per sector.</param>
/// <param name="Data">Decoded payload of the track.</param>
/// <param name="DataBitOff">Position in Data at which the track payload begins.</param>
/// <param name="TotalBits">Total bit cells of the track as written, if known.</param>
/// <param name="SeenBits">Bit cells actually present in the source read-out.</param>
/// <param name="Warnings">Track-level warnings.</param>
public sealed record TrackFormat(
        string Id,
        string Name,
        int ValidSectors,
        int Sectors,
        int BytesPerSector,
        byte[] Data,
        uint DataBitOff,
        uint? TotalBits,
       uint SeenBits,
        IReadOnlyList<string> Warnings)
{
    /// <summary> True if every sector of the track is valid. </summary>
    public bool Complete => ValidSectors == Sectors;

    public bool LengthMismatch { get; init; }

    public bool OnAmigaDos { get; init; }

    public bool Unchecked { get; init; }

    /// <summary> Per-sector validity mask, indexed by sector number 0 .. Sectors-1. </summary>
    public IReadOnlyList<bool> SectorValid { get; init; } = Array.Empty<bool>();

    /// <summary>
    /// Payload byte ranges of the individual sectors within Data, as (offset,
    /// length) pairs in sector number order. Empty if the geometry is unknown
    /// or Data does not cover the full sector range (e.g. a truncated track).
    /// </summary>
    public IEnumerable<(int Offset, int Length)> SectorSpans =>
        BytesPerSector <= 0 || Sectors <= 0 ||
        (long)BytesPerSector * Sectors > Data.Length
            ? Array.Empty<(int, int)>()
            : Enumerable.Range(0, Sectors).Select(i => (i * BytesPerSector, BytesPerSector));
}
