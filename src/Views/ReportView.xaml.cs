using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Dialogs;
using MediaAnalyzer.Tapes;

namespace MediaAnalyzer.Views;

/// <summary>The findings of the open disk or tape as a report: read it here in clear text, or save it as HTML, JSON or CSV.
/// All renderings share one source: <see cref="Report"/> (and <see cref="TapeReport"/> for a tape).</summary>
public partial class ReportView : UserControl
{
  /// <summary>Raised with a line for the user after the report was saved.</summary>
  public event Action<string>? Status;

  /// <summary>Report filename (without the extension), the folder the open disk came from, and the three things to write.</summary>
  private (string Name, string? Folder, Func<string> Html, Func<string> Json, Func<string> Csv)? shown;

  public ReportView()
  {
    InitializeComponent();
    Show((DiskAnalysis?)null);
  }

  /// <summary>Rebuild every time: what was open may have changed.</summary>
  public void Show(DiskAnalysis? a)
  {
    shown = a == null ? null : ((a.Disk.IsSideB ? a.Disk.Name : Path.GetFileNameWithoutExtension(a.Disk.Path)) + " report",
                                Path.GetDirectoryName(a.Disk.Path),
                                () => Report.Html(a), () => Report.Json(a), () => Report.Csv(a));
    Preview.Text = a == null ? "No disk or tape open" : Report.Text(a);
  }

  public void Show(TapeAnalysis t)
  {
    shown = (Path.GetFileNameWithoutExtension(t.Tape.Path) + " report", Path.GetDirectoryName(t.Tape.Path),
             () => TapeReport.Html(t), () => TapeReport.Json(t), () => TapeReport.Csv(t));
    Preview.Text = TapeReport.Text(t);
  }

  private void Save(string kind, string extension, Func<string> make)
  {
    if (shown is not var (name, folder, _, _, _)) return;
    var d = new Microsoft.Win32.SaveFileDialog
    {
      Title = "Save the report as " + kind,
      Filter = $"{kind} (*{extension})|*{extension}",
      FileName = name + extension,
      InitialDirectory = folder
    };
    if (d.ShowDialog(Window.GetWindow(this)) != true) return;

    try
    {
      File.WriteAllText(d.FileName, make(), new UTF8Encoding(false));
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      MessageDialog.Show(Window.GetWindow(this), "Save the report as " + kind, "The report was not saved", ex.Message);
      return;
    }
    Status?.Invoke("Saved the report to " + d.FileName);
  }

  private void OnSaveHtml(object sender, RoutedEventArgs e)
  { if (shown is { Html: var f }) Save("HTML", ".html", f); }

  private void OnSaveJson(object sender, RoutedEventArgs e)
  { if (shown is { Json: var f }) Save("JSON", ".json", f); }

  private void OnSaveCsv(object sender, RoutedEventArgs e)
  { if (shown is { Csv: var f }) Save("CSV", ".csv", f); }
}
