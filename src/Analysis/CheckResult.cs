namespace MediaAnalyzer.Analysis;

/// <summary>
/// Overall verdict of a structural filesystem check. <see cref="Warn"/> is reserved for minor
/// findings.
/// </summary>
public enum CheckResult
{
    Pass,
    Warn,
    Fail,
    Unknown,
}
