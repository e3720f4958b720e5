namespace MediaAnalyzer.Disks;

/// <summary>Which Commodore drive a CBM DOS disk image belongs to.</summary>
public enum CommodoreDrive
{
    None,
    C1541,  // D64
    C1571,  // D71
    C1581,  // D81
}
