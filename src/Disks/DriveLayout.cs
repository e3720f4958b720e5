namespace MediaAnalyzer.Disks;

/// <summary>The partition scheme a hard file uses.</summary>
public enum DriveLayout
{
    HardFile,
    Rdb,
    PartBlocks,
    Bootblocks,
    Akai,
}
