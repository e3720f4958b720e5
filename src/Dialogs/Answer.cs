namespace MediaAnalyzer.Dialogs;

/// <summary>Which button the user closed a <see cref="MessageDialog"/> with.</summary>
public enum Answer
{
    /// <summary>The button named by <c>confirm</c>.</summary>
    Confirm,

    /// <summary>The button named by <c>alternative</c>, only reachable where one was given.</summary>
    Alternative,

    Cancel,
}
