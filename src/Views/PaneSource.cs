namespace MediaAnalyzer.Views;

/// <summary>Which half of the set-up page a pane belongs to.</summary>
public enum PaneSource
{
    Disk,
    Windows,
}
