using System.Collections.Generic;
using MediaAnalyzer.Analysis;

namespace MediaAnalyzer.Dialogs;

// One row of the comparison list, in the shape the list box can show: the two sides next to each other.
public sealed class CompareListRow
{
    public CompareListRow(CompareRow row) => Row = row;

    public CompareRow Row { get; }

    // === Each side: its name, size, date, protection, whether it has problems, and its tip.
    // Where there is nothing on a side, that side's part of the row is empty.

    public string HereName => Name(Row.Here);
    public string HereSize => Size(Row.Here);
    public string HereDate => Row.Here?.Date?.ToString("yyyy-MM-dd HH:mm:ss") ?? "";
    public string HereProtection => Row.Here?.Protection ?? "";
    public bool HereProblem => Row.Here?.Problems.Count > 0;
    public string HereTip => Tip(Row.Here);

    public string ThereName => Name(Row.There);
    public string ThereSize => Size(Row.There);
    public string ThereDate => Row.There?.Date?.ToString("yyyy-MM-dd HH:mm:ss") ?? "";
    public string ThereProtection => Row.There?.Protection ?? "";
    public bool ThereProblem => Row.There?.Problems.Count > 0;
    public string ThereTip => Tip(Row.There);

    // === The mark between the two sides.

    public string MarkText => Row.Mark switch
    {
        CompareMark.Same => "=",
        CompareMark.Details => "≈",
        CompareMark.Different => "≠",
        CompareMark.OnlyHere => "◀",
        _ => "▶",
    };

    // === A file is its name, marked when it has problems; a folder is its name with a trailing separator.

    private static string Name(SideEntry e)
    {
        if (e is null) return "";
        if (e.IsDirectory) return e.Name + (e.InFolder ? "\\" : "/");
        return e.Problems.Count > 0 ? e.Shown + " ✗" : e.Shown;
    }

    private static string Size(SideEntry e) => e?.Kind switch
    {
        SideKind.File => e.Size.ToString("N0"),
        SideKind.Link => "link",
        _ => "",
    };

    private static string Tip(SideEntry e)
    {
        if (e is null) return null;
        var lines = new List<string>(e.Problems);
        if (e.LinkTarget is not null) lines.Add(e.LinkTarget);
        var comment = e.Comment;
        if (comment is { Length: > 0 }) lines.Add("Comment: " + comment);
        return lines.Count > 0 ? string.Join("\n", lines) : null;
    }
}
