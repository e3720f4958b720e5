namespace MediaAnalyzer.Infrastructure;

/// <summary>Which of the application's two colour modes it runs in.</summary>
public enum ColorScheme
{
    /// <summary>The factory scheme.</summary>
    Light,

    /// <summary>Dark mode - its own palette, same structure.</summary>
    Dark,
}
