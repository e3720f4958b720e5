using System.Text;

namespace MediaAnalyzer.Tapes;

/// <summary>One tape's line in a cleaning report.</summary>
/// <param name="Written">The file written, or what that file would be called.</param>
/// <param name="Lines">What was done, one line each.</param>
public sealed record TapeCleanRow(string Tape, string Result, int Files, int WholeBefore,
  int WholeAfter, string Written, IReadOnlyList<string> Lines);

/// <summary>
/// A report of a cleaning run, over every tape given: one line each - the file, what
/// became of it, and how much of it reads either way - with each tape's own account of
/// what it did under that.
/// </summary>
public static class TapeCleanReport
{
  /// <summary>The cleaning report as an HTML page.</summary>
  public static string Html(IReadOnlyList<TapeCleanRow> rows, string folder)
  {
    string E(string s) => System.Net.WebUtility.HtmlEncode(s);
    var b = new StringBuilder();
    b.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>Cleaning report</title>")
      .Append("<style>body{font-family:Segoe UI,sans-serif;margin:2em;color:#222}h1{font-size:1.4em}h2{font-size:1.1em;margin-top:1.6em}")
      .Append("table{border-collapse:collapse}td,th{padding:3px 10px;border-bottom:1px solid #ddd;text-align:left;vertical-align:top}")
      .Append("ul{margin:0;padding-left:1.2em}.mono{font-family:Consolas,monospace}</style></head><body>")
      .Append("<h1>Cleaning report</h1><p>")
      .Append(E($"{rows.Count:N0} tapes, written to {folder}, {DateTime.Now:yyyy-MM-dd HH:mm}"))
      .Append("</p>")
      .Append("<table><tr><th>Tape</th><th>Result</th><th>Files</th><th>Whole before</th><th>Whole after</th><th>Written</th></tr>");
    foreach (var row in rows)
      b.Append("<tr><td>").Append(E(row.Tape)).Append("</td><td>").Append(E(row.Result))
        .Append("</td><td>").Append(row.Files.ToString("N0"))
        .Append("</td><td>").Append(row.WholeBefore.ToString("N0"))
        .Append("</td><td>").Append(row.WholeAfter < 0 ? "" : row.WholeAfter.ToString("N0"))
        .Append("</td><td>").Append(E(row.Written)).Append("</td></tr>");
    b.Append("</table>");
    foreach (var row in rows.Where(r => r.Lines.Count > 0)) {
      b.Append("<h2>").Append(E(row.Tape)).Append("</h2><ul>");
      foreach (var l in row.Lines) b.Append("<li>").Append(E(l.Trim())).Append("</li>");
      b.Append("</ul>");
    }
    return b.Append("</body></html>").ToString();
  }

  /// <summary>The cleaning report as CSV, one row per tape.</summary>
  public static string Csv(IReadOnlyList<TapeCleanRow> rows)
  {
    var b = new StringBuilder("Tape,Result,Files,Whole before,Whole after,Written,What was done\r\n");
    foreach (var row in rows)
      b.Append(Analysis.Report.Q(row.Tape)).Append(',').Append(Analysis.Report.Q(row.Result))
        .Append(',').Append(row.Files).Append(',').Append(row.WholeBefore).Append(',')
        .Append(row.WholeAfter < 0 ? "" : row.WholeAfter.ToString())
        .Append(',').Append(Analysis.Report.Q(row.Written)).Append(',')
        .Append(Analysis.Report.Q(string.Join("; ", row.Lines.Select(l => l.Trim()))))
        .Append("\r\n");
    return b.ToString();
  }

}
