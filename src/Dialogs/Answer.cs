namespace MediaAnalyzer.Dialogs;

/// <summary>Which button the user closed a <see cref="ChoiceDialog"/> with.</summary>
public enum Answer
{
    /// <summary>The dialog's <c>ConfirmCaption</c>.</summary>
    Confirm,

    /// <summary>The secondary <c>AlternativeCaption</c> - only reachable where one was given.</summary>
    Alternative,

    Cancel,
}
