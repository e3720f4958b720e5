namespace MediaAnalyzer.Analysis;

/// <summary>A single quality-check row in the report.</summary>
public sealed record Check(string Name, CheckResult Result, string Detail, int? Block = null);
