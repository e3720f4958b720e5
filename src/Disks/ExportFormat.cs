namespace MediaAnalyzer.Disks;

/// <summary>A disk format a read can be exported to.</summary>
public enum ExportFormat
{
    Adf,
    Adz,
    ExtendedAdf,
    Ipf,
    Dms,
    Img,
    Ima,
    St,
    Scp,
    KryoFlux,
    D64,
    G64,
    Nib,
    Nbz,
}
