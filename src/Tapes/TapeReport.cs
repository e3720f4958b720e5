using System.Net;
using System.Text;
using System.Text.Json;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Infrastructure;

namespace MediaAnalyzer.Tapes;

/// <summary>
/// The same report of a tape analysed, as plain text, HTML, JSON and CSV.
/// </summary>
public static class TapeReport {
    // ---- the parts of a tape, section by section --------------------------

    /// <summary>How a tape's pulses divide, in pulses.</summary>
    public readonly record struct PulseShare(
        long InFiles, long Silence, long NotRead, int NotReadStretches) {
        public long Total => InFiles + Silence + NotRead;
    }

    public static PulseShare Share(TapeAnalysis a) {
        long silence = 0, notRead = 0;
        int stretches = 0;
        foreach (var g in a.Gaps)
            if (g.Silent) {
                silence += g.EndPulse - g.FirstPulse;
            }
            else {
                notRead += g.EndPulse - g.FirstPulse;
                stretches++;
            }
        return new PulseShare(a.Tape.Pulses.Length - silence - notRead,
            silence, notRead, stretches);
    }

    private static string Percent(long part, long whole)
        => whole == 0 ? "0 %" : $"{100.0 * part / whole:F1} %";

    private static string Clock(TapeAnalysis a, int wave) {
        double at = a.SecondsAt(wave);
        // "minute:seconds" reads better than a timestamp for tapes, which
        // never run for an hour.
        return $"{(int)(at / 60)}:{at % 60:00.0}";
    }

    /// <summary>"12 of 15 files good".</summary>
    public static string FilesText(TapeAnalysis a)
        => $"{a.Files.Count(f => f.ContentGood):N0} of {a.Files.Count:N0} "
            + $"file{(a.Files.Count == 1 ? "" : "s")} good";

    /// <summary>The report as labelled groups of lines, for every format.</summary>
    private sealed record Section(string Title,
        List<(string Label, string Value)> Lines);

    private static List<Section> Build(TapeAnalysis a) {
        TapeImage img = a.Tape;
        TimeSpan length = TimeSpan.FromSeconds(img.Seconds);
        PulseShare share = Share(a);

        var sections = new List<Section>();
        sections.Add(new Section("Tape", [
            ("File", img.Path),
            ("Format", $"{img.Format}, {img.FileSize:N0} bytes"),
            ("Machine", $"{img.MachineName}, {img.VideoName}, "
                + $"{img.MachineClock:N0} Hz"),
            ("Length", $"{(int)length.TotalMinutes}:{length.Seconds:00}, "
                + $"{img.Pulses.Length:N0} pulses"),
            ("CRC32", $"{img.Hashes.Crc32:X8}"),
            ("MD5", $"{Convert.ToHexString(img.Hashes.Md5)}"),
            ("SHA-1", $"{Convert.ToHexString(img.Hashes.Sha1)}"),
            ("SHA-256", $"{Convert.ToHexString(img.Hashes.Sha256)}"),
            ("Analysed", $"{a.AnalysedAt:yyyy-MM-dd HH:mm:ss} by SOLVONIA Media "
                + $"Analyzer {AppVersion.Current}")]));
        sections.Add(new Section("Read", [
            ("In files", $"{share.InFiles:N0} pulses "
                + $"({Percent(share.InFiles, share.Total)})"),
            ("Silence", $"{share.Silence:N0} pulses "
                + $"({Percent(share.Silence, share.Total)})"),
            ("Not read", $"{share.NotRead:N0} pulses "
                + $"({Percent(share.NotRead, share.Total)}) in "
                + $"{share.NotReadStretches:N0} stretch"
                + $"{(share.NotReadStretches == 1 ? "" : "es")}"),
            ("Files", $"{a.Files.Count:N0}, {a.Files.Count(f => f.ContentGood):N0} "
                + $"good, {a.Files.Count(f => !f.ContentGood):N0} bad"),
            ("Loaders", a.Files.Count == 0
                ? "none"
                : string.Join(", ", a.Files.GroupBy(f => f.Loader)
                    .Select(g => $"{g.Key.Name} {g.Count():N0}")))]));

        var notes = img.Notes.Concat(a.Notes).ToList();
        if (a.WrongMachine is not null)
            notes.Add(a.WrongMachine);
        sections.Add(new Section("Notes", notes.Count > 0
            ? notes.Select(n => ("", n)).ToList()
            : [("", "None")]));
        var gaps = a.Gaps.Where(g => !g.Silent)
            .Select(g => ($"{Clock(a, g.FirstWave)}",
                $"{g.EndPulse - g.FirstPulse:N0} pulses, {g.Seconds:F1} s"))
            .ToList();
        sections.Add(new Section("Not read", gaps.Count > 0 ? gaps : [("", "None")]));
        return sections;
    }

    /// <summary>
    /// A directory name or a file's in-file title, from PETSCII screen codes
    /// to Unicode.
    /// </summary>
    private static string U(string s) => Petscii.ScreenToUnicode(s);

    /// <summary>
    /// A file as it shows in a report: when it was read, what loader it came
    /// off, what it is, what its addresses are, how big, and what was read
    /// off it.
    /// </summary>
    private sealed record FileLine(string Time, string Loader, string Type,
        string Name, string Address, int Size, string Recordings,
        bool Good, string Faults);

    private static IEnumerable<FileLine> Files(TapeAnalysis a)
        => a.Files.Select(f => new FileLine(
            Clock(a, f.FirstWave), f.Loader.Name, f.TypeName, f.Name,
            f.IsProgram ? $"${f.Start:X4}-${f.End:X4}" : "",
            f.Content?.Length ?? (f.IsProgram ? f.End - f.Start : 0),
            f.Recordings, f.ContentGood, string.Join("; ", f.Notes)));

    // ---- the formats ------------------------------------------------------

    public static string Text(TapeAnalysis a) {
        var sb = new StringBuilder();
        foreach (var section in Build(a)) {
            sb.AppendLine(section.Title.ToUpperInvariant());
            foreach (var (label, value) in section.Lines)
                sb.AppendLine(label.Length == 0
                    ? "  " + U(value)
                    : "  " + label + ": " + U(value));
            sb.AppendLine();
        }
        sb.AppendLine("FILES");
        foreach (var f in Files(a)) {
            sb.AppendLine($"  {f.Time}  {f.Loader}  {f.Type}  \"{U(f.Name)}\"{(
                f.Address.Length > 0 ? "  " + f.Address : "")}  {f.Size:N0} bytes  {f.Recordings}{(
                f.Good ? "" : "  BAD")}");
            if (f.Faults.Length > 0)
                sb.AppendLine("      " + f.Faults);
        }
        return sb.ToString();
    }

    public static string Html(TapeAnalysis a) {
        static string E(string s) => WebUtility.HtmlEncode(s);
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>")
            .Append(E(a.Tape.Name)).Append("</title>")
            .Append("<style>body{font-family:Segoe UI,sans-serif;margin:2em;color:#222}")
            .Append("h1{font-size:1.4em}h2{font-size:1.1em;margin-top:1.6em}")
            .Append("table{border-collapse:collapse}td,th{padding:3px 10px;"
                + "border-bottom:1px solid #ddd;text-align:left;vertical-align:top}")
            .Append("td:first-child{color:#666;white-space:nowrap}.mono{font-family:"
                + "Consolas,monospace}</style></head><body>")
            .Append("<h1>").Append(E(a.Tape.Name)).Append("</h1>");
        foreach (var s in Build(a)) {
            sb.Append("<h2>").Append(E(s.Title)).Append("</h2><table>");
            foreach (var (label, value) in s.Lines)
                sb.Append("<tr><td>").Append(E(label)).Append("</td><td>")
                    .Append(Analysis.Report.H(value)).Append("</td></tr>");
            sb.Append("</table>");
        }
        sb.Append("<h2>Files</h2><table><tr><th>Time</th><th>Loader</th><th>Type</th>"
            + "<th>Name</th><th>Address</th><th>Size</th><th>Recordings</th>"
            + "<th>Read</th><th>Faults</th></tr>");
        foreach (var f in Files(a))
            sb.Append("<tr><td>").Append(E(f.Time)).Append("</td><td>")
                .Append(E(f.Loader)).Append("</td><td>").Append(E(f.Type))
                .Append("</td><td class=\"mono\">")
                .Append(Analysis.Report.H(f.Name)).Append("</td><td class=\"mono\">")
                .Append(E(f.Address)).Append("</td><td>").Append(f.Size.ToString("N0"))
                .Append("</td><td>").Append(E(f.Recordings)).Append("</td><td>")
                .Append(f.Good ? "good" : "bad").Append("</td><td>")
                .Append(E(f.Faults)).Append("</td></tr>");
        sb.Append("</table></body></html>");
        return sb.ToString();
    }

    public static string Json(TapeAnalysis a) {
        var share = Share(a);
        var obj = new {
            Tape = Build(a).ToDictionary(s => s.Title,
                s => s.Lines.Select(l => new { l.Label, Value = U(l.Value) }).ToList()),
            Pulses = new {
                share.Total, share.InFiles, share.Silence, share.NotRead
            },
            Files = Files(a).Select(f => new {
                f.Time, f.Loader, f.Type, Name = U(f.Name), f.Address, f.Size,
                f.Recordings, f.Good, f.Faults
            }).ToList(),
            NotRead = a.Gaps.Where(g => !g.Silent).Select(g => new {
                At = Clock(a, g.FirstWave), g.FirstPulse, FirstProgramPulse = g.EndPulse,
                Seconds = Math.Round(g.Seconds, 1)
            }).ToList()
        };
        return JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true });
    }

    public static string Csv(TapeAnalysis a) {
        var sb = new StringBuilder(
            "Time,Loader,Type,Name,Address,Size,Recordings,Read,Faults\r\n");
        foreach (var f in Files(a))
            sb.Append(Analysis.Report.Q(f.Time)).Append(',')
                .Append(Analysis.Report.Q(f.Loader)).Append(',')
                .Append(Analysis.Report.Q(f.Type)).Append(',')
                .Append(Analysis.Report.Q(U(f.Name))).Append(',')
                .Append(Analysis.Report.Q(f.Address)).Append(',')
                .Append(f.Size).Append(',')
                .Append(Analysis.Report.Q(f.Recordings)).Append(',')
                .Append(f.Good ? "good" : "bad").Append(',')
                .Append(Analysis.Report.Q(f.Faults)).Append("\r\n");
        return sb.ToString();
    }
}
