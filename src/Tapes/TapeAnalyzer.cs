/*
 * Carries the outcome of cleaning a tape image: bytes, report lines and verification flag.
 */
namespace MediaAnalyzer.Tapes;

public sealed partial class TapeAnalysis
{
}

/// <summary>
/// Record equality compares File and Lines by reference, not by their contents.
/// </summary>
public sealed record TapeCleanResult(byte[] File, IReadOnlyList<string> Lines, bool Verified, int WholeAfter);
