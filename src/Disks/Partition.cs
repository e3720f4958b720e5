using System.Buffers.Binary;
using MediaAnalyzer.Disks.Flux;

namespace MediaAnalyzer.Disks;

/// <summary>
/// A partition of an Amiga hard disk image: where it lies, its file
/// system's DOS type, and its drive geometry.
/// </summary>
public sealed record Partition(
    string Name,
    uint DosType,
    long FirstBlock,
    long Blocks,
    int Reserved,
    int BlockSize,
    int Surfaces,
    int BlocksPerTrack,
    int LowCylinder,
    int HighCylinder,
    bool Bootable,
    int BootPriority,
    int PartBlock)
{
    public string DosTypeText => HardDisk.DosTypeText(DosType);

    /// <summary>
    /// A note on how the partition was found, where it was not simply
    /// read from the disk's partition list.
    /// </summary>
    public string? FoundNote { get; init; }

    public AkaiPartition Akai { get; init; }
}
