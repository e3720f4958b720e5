namespace MediaAnalyzer.Tapes;

/// <summary>
/// An exported tape image, what was done in making it, and whether it reads back the
/// same as what it was exported from.
/// </summary>
public sealed record TapeExportResult(byte[] File, IReadOnlyList<string> Lines, bool Verified);
