namespace MediaAnalyzer.Disks;

/// <summary>
/// Health of one block/sector, drawn in the sector map. <see cref="RecordedError"/> is a
/// sector the image recorded as bad - a 1541 error code or a D71/D81 error-info byte -
/// distinct from our own <see cref="DataChecksum"/> verdict.
/// </summary>
public enum SectorState
{
    Good,
    Unchecked,
    Missing,
    HeaderChecksum,
    DataChecksum,
    Unstable,
    NotInImage,
    NoSync,
    DataMissing,
    IdMismatch,
    RecordedError,
}
