using Microsoft.Win32;

using System.Windows;

using MediaAnalyzer.Analysis;
using MediaAnalyzer.Dialogs;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Infrastructure;
using MediaAnalyzer.Tapes;
using MediaAnalyzer.Views;
using MediaAnalyzer.Volumes;

using Serilog;

using WpfButton = System.Windows.Controls.Button;
using WpfClipboard = System.Windows.Clipboard;
using WpfMenuItem = System.Windows.Controls.MenuItem;

namespace MediaAnalyzer;

/// <summary>The hamburger menu's commands, tape export, and the window's placement.</summary>
public partial class MainWindow
{
    private void OnHamburger(object sender, RoutedEventArgs e)
    {
        HamburgerButton.ContextMenu.PlacementTarget = HamburgerButton;
        HamburgerButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        HamburgerButton.ContextMenu.IsOpen = true;
    }

    private void OnMenuSettings(object sender, RoutedEventArgs e)
    {
        SettingsWindow dialog = new() { Owner = this };
        if (dialog.ShowDialog() != true && !dialog.SourcesChanged) return;
        // Sources changed (or a pack appeared or went): every loaded image is judged again.
        analyses.Clear();
        if (dialog.RomsAdded) tapes.Clear();
        foreach (ImageItem i in images.Where(i => !tapes.ContainsKey(i.Path))) { i.State = ImageState.NotRead; i.Dot = DotFor(i.State); }
        // The shown image keeps what it showed, but its verdict line and the tabs follow the new sources.
        if (ImageList.SelectedItem is ImageItem shownItem) { ImageList.SelectedItem = null; ImageList.SelectedItem = shownItem; }
    }

    /// <summary>Writes a tape in another form: a DMP as a TAP, the parts read whole as a T64. The
    /// result is read back and said to be the same or not.</summary>
    private void ExportTape(TapeAnalysis t)
    {
        IReadOnlyList<TapeExport.Format> formats = TapeExport.Available(t);
        if (formats.Count == 0)
        {
            MessageDialog.Show(this, "Export", "This tape cannot be exported",
                "A DMP is written as a TAP, and the programs read whole as a T64. "
                + "This tape is a TAP with no program read whole.");
            return;
        }
        SaveFileDialog dialog = new()
        {
            Title = "Export the tape",
            Filter = string.Join("|", formats.Select(TapeExport.Filter)),
            FilterIndex = 1,
            InitialDirectory = Path.GetDirectoryName(t.Tape.Path),
            FileName = Path.GetFileNameWithoutExtension(t.Tape.Name),
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        TapeExport.Format format = formats[Math.Clamp(dialog.FilterIndex - 1, 0, formats.Count - 1)];
        string target = dialog.FileName;
        string extension = TapeExport.Extension(format);
        if (!target.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) target += extension;
        // The original is never written.
        if (string.Equals(Path.GetFullPath(target), Path.GetFullPath(t.Tape.Path), StringComparison.OrdinalIgnoreCase))
        {
            MessageDialog.Show(this, "Export", "That is the original",
                "The original is never written. Choose another name.");
            return;
        }
        if (target != dialog.FileName && File.Exists(target))
        {
            MessageDialog.Show(this, "Export", "That name is already taken",
                target + "\n\nChoose another name.");
            return;
        }
        TapeExportResult? result = null;
        ProgressDialog progress = ProgressDialog.Determinate(this,
            "Exporting as " + TapeExport.Name(format), (report, token) =>
        {
            return Task.Run(() =>
            {
                report.Report(new ProgressReport("Writing and reading back", 0));
                result = TapeExport.Export(t, format, target);
                report.Report(new ProgressReport("Done", 100));
            }, token);
        });
        progress.ShowDialog();
        if (progress.WasCancelled) return;
        if (progress.Error is { } exception) { MessageDialog.Show(this, "Export", "The tape was not exported", exception.Message); return; }
        TapeExportResult done = result!;
        try { File.WriteAllBytes(target, done.File); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { MessageDialog.Show(this, "Export", "The file could not be written", ex.Message); return; }
        StatusText.Text = "Wrote " + target;
        MessageDialog.Show(this, "Export",
            done.Verified ? "Exported and read back the same" : "Exported, but NOT the same when read back",
            target + "\n\n" + string.Join("\n", done.Lines));
    }

    private void OnMenuLogs(object sender, RoutedEventArgs e)
    {
        AppPaths.EnsureCreated();
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{AppPaths.LogDirectory}\"") { UseShellExecute = true });
    }

    /// <summary>Deletes the log files that are not today's; today's is never touched. Asks first, and
    /// says how much that frees.</summary>
    private void OnMenuCleanLogs(object sender, RoutedEventArgs e)
    {
        List<System.IO.FileInfo> old = AppLogs.OldFiles();
        if (old.Count == 0)
        {
            MessageDialog.Show(this, "Clean up logs", "Nothing to clean up", "Only today's log is there, and it is kept.");
            return;
        }
        long size = old.Sum(f => f.Length);
        if (MessageDialog.Ask(this, "Clean up logs",
            $"Delete {old.Count} log file{(old.Count == 1 ? "" : "s")}?", AppLogs.Describe(size) + ". Today's log is kept.",
            "Delete", null, "Cancel", true) != 0) return;
        (int deleted, int failed) = AppLogs.DeleteOld();
        StatusText.Text = failed == 0 ? $"Deleted {deleted} log files" : $"Deleted {deleted} log files; {failed} could not be deleted";
    }

    /// <summary>Asks now whether a newer build is out.</summary>
    private async void OnMenuCheckUpdates(object sender, RoutedEventArgs e) => await AppUpdates.CheckNowAsync(this);

    /// <summary>The version in use and where its settings and logs live.</summary>
    private void OnMenuAbout(object sender, RoutedEventArgs e) => MessageDialog.Show(this, "About",
        "SOLVONIA Media Analyzer " + AppVersion.Current,
        "mediahome.example\n\nSettings: " + AppPaths.SettingsFile + "\nLogs: " + AppPaths.LogDirectory);

    private void OnMenuExit(object sender, RoutedEventArgs e) => Close();

    /// <summary>The window comes back where it was last closed, once the application has started.</summary>
    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        if (App.Started) WindowPlacement.Restore(this);
    }

    /// <summary>Where this one is now, so the next one opens there. Only when it got as far as
    /// running.</summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        reading?.Cancel();
        if (App.Started) WindowPlacement.Save(this);
    }
}
