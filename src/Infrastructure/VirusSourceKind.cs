namespace MediaAnalyzer.Infrastructure;

/// <summary>Where virus definitions come from.</summary>
public enum VirusSourceKind
{
    Xvs,
    AdfWorkshop,
}
