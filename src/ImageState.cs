namespace MediaAnalyzer;

/// <summary>
/// The status badge shown on an image card, in priority order: <see cref="Reading"/> etc.
/// come from work in progress, while <see cref="Clean"/>, <see cref="Problems"/> and
/// <see cref="Virus"/> are verdicts from a read. <see cref="Unreadable"/> covers any failure
/// to turn the medium into bytes; <see cref="NothingFound"/> means the read completed but no
/// filesystem was recognised (raw data, unknown medium).
/// </summary>
public enum ImageState
{
    NotRead,
    Reading,
    Clean,
    Problems,
    Virus,
    Unreadable,
    NothingFound,
}
