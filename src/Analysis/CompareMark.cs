namespace MediaAnalyzer.Analysis;

/// <summary>Status of one node in a Compare tree.</summary>
public enum CompareMark
{
    Same,
    Details,
    Different,
    OnlyHere,
    OnlyThere,
}
