using System.Windows;
using System.Windows.Controls;

namespace MediaAnalyzer.Dialogs;

/// <summary>What a piece of work is doing, and how far it is, from 0 to 100.</summary>
public sealed record ProgressReport(string Text, double Percent);

/// <summary>
/// Runs a piece of work while showing how far it is, with a Cancel button that trips the work's
/// token. The work starts when the dialog is shown, and the dialog closes itself when the work ends,
/// which it waits for even after Cancel so that nothing is still running when ShowDialog returns.
/// </summary>
public sealed class ProgressDialog : Window
{
    private readonly CancellationTokenSource cancel = new();
    private readonly TextBlock text = new() { TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 8) };
    private readonly ProgressBar bar = new() { Height = 16, Maximum = 100 };
    private readonly Button cancelButton = new() { Content = "Cancel", IsCancel = true, MinWidth = 80, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
    private bool done;

    /// <summary>Whether Cancel was pressed (or the window closed) before the work ended.</summary>
    public bool WasCancelled { get; private set; }

    /// <summary>What the work threw, unwrapped; an <see cref="OperationCanceledException"/> after a Cancel.</summary>
    public Exception? Error { get; private set; }

    private ProgressDialog(Window owner, string title, bool determinate, Func<IProgress<ProgressReport>, CancellationToken, Task> work)
    {
        Title = title;
        Width = 440;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        if (owner.IsLoaded)
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        bar.IsIndeterminate = !determinate;
        text.Text = title;
        cancelButton.Click += (_, _) => Cancel();
        Content = new StackPanel { Margin = new Thickness(16), Children = { text, bar, cancelButton } };

        // Made here, on the window's thread, so that reports from a worker thread arrive on it.
        var progress = new Progress<ProgressReport>(report =>
        {
            text.Text = report.Text;
            bar.Value = Math.Clamp(report.Percent, 0, 100);
        });
        ContentRendered += async (_, _) =>
        {
            try { await work(progress, cancel.Token); }
            catch (AggregateException e) when (e.InnerExceptions.Count == 1) { Error = e.InnerException; }
            catch (Exception e) { Error = e; }
            done = true;
            Close();
        };
        Closing += (_, e) =>
        {
            if (done) return;
            e.Cancel = true; // closing is a Cancel: the window goes when the work has stopped
            Cancel();
        };
    }

    /// <summary>A dialog for work that reports its progress as text and a percentage.</summary>
    public static ProgressDialog Determinate(Window owner, string title, Func<IProgress<ProgressReport>, CancellationToken, Task> work) =>
        new(owner, title, true, work);

    /// <summary>A dialog for work that cannot tell how far it is: the bar only shows that it runs.</summary>
    public static ProgressDialog Indeterminate(Window owner, string title, Func<CancellationToken, Task> work) =>
        new(owner, title, false, (_, token) => work(token));

    private void Cancel()
    {
        if (WasCancelled) return;
        WasCancelled = true;
        cancel.Cancel();
        text.Text = "Stopping…";
        cancelButton.IsEnabled = false;
    }
}
