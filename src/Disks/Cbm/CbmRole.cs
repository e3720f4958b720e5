namespace MediaAnalyzer.Disks.Cbm;

/// <summary>What a C= disk block holds.</summary>
public enum CbmRole
{
    None,
    Bam,
    Directory,
    Data,
    SideSector,
    GeosInfo,
    VlirIndex,
    GeosBorder,
    Header,
    SuperSideSector,
    Partition,
    Reserved,
}
