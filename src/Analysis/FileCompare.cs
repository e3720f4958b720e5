namespace MediaAnalyzer.Analysis;

/// <summary>
/// Compares two trees of files, a disk's or a folder's on each side, entry by entry: entries are paired
/// by name, without regard to case, and a pair is the same, differs only in its details (date, protection,
/// comment), or differs in its contents or its kind. What is on one side only is marked so.
/// </summary>
public static class FileCompare
{
    /// <summary>The comparison of the two tops, whose <see cref="CompareRow.Children"/> are the rows.</summary>
    /// <param name="progress">Told the location of each file as it is compared.</param>
    public static CompareRow Compare(SideEntry here, SideEntry there, IProgress<string>? progress, CancellationToken cancel)
        => Row(here.Name, here, there, null, progress, cancel);

    private static CompareRow Row(string name, SideEntry? here, SideEntry? there, CompareRow? parent,
        IProgress<string>? progress, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        var row = new CompareRow { Name = name, Here = here, There = there, Parent = parent };
        if (row.IsDirectory)
            Pair(row, here?.IsDirectory == true ? here.Children : [], there?.IsDirectory == true ? there.Children : [], progress, cancel);

        (row.Mark, row.Explanation) = (here, there) switch
        {
            (null, _) => (CompareMark.OnlyThere, "Only there"),
            (_, null) => (CompareMark.OnlyHere, "Only here"),
            _ when here.Kind != there.Kind => (CompareMark.Different, $"A {KindName(here.Kind)} here, a {KindName(there.Kind)} there"),
            _ when here.IsDirectory => Held(row),
            _ => Weigh(here, there, progress),
        };
        return row;
    }

    /// <summary>Pairs what two directories hold by name, each name's first here with its first there, and
    /// so on, for a disk may hold two entries of one name.</summary>
    private static void Pair(CompareRow row, IReadOnlyList<SideEntry> here, IReadOnlyList<SideEntry> there,
        IProgress<string>? progress, CancellationToken cancel)
    {
        var left = there.ToList();
        var pairs = new List<(SideEntry? Here, SideEntry? There)>();
        foreach (var h in here)
        {
            int at = left.FindIndex(t => t.Name.Equals(h.Name, StringComparison.OrdinalIgnoreCase));
            pairs.Add((h, at < 0 ? null : left[at]));
            if (at >= 0) left.RemoveAt(at);
        }
        pairs.AddRange(left.Select(t => ((SideEntry?)null, (SideEntry?)t)));
        foreach (var (h, t) in pairs.OrderBy(p => (p.Here ?? p.There)!.IsDirectory ? 0 : 1)
                     .ThenBy(p => (p.Here ?? p.There)!.Name, StringComparer.OrdinalIgnoreCase))
            row.Add(Row((h ?? t)!.Name, h, t, row, progress, cancel));
    }

    /// <summary>A directory on both sides is as the worst of what it holds.</summary>
    private static (CompareMark, string) Held(CompareRow row)
    {
        int differing = row.Children.Count(c => c.Mark != CompareMark.Same);
        if (differing == 0) return (CompareMark.Same, "Holds the same entries");
        var mark = row.Children.All(c => c.Mark is CompareMark.Same or CompareMark.Details) ? CompareMark.Details : CompareMark.Different;
        return (mark, $"{differing:N0} of the entries it holds differ");
    }

    /// <summary>Two files by their bytes, or two links by their targets, and then by their details.</summary>
    private static (CompareMark, string) Weigh(SideEntry here, SideEntry there, IProgress<string>? progress)
    {
        if (here.Kind == SideKind.Link)
        {
            if (here.LinkTarget != there.LinkTarget)
                return (CompareMark.Different, $"Links to {here.LinkTarget} here, to {there.LinkTarget} there");
        }
        else
        {
            progress?.Report(here.Location);
            if (here.Size != there.Size)
                return (CompareMark.Different, $"{here.Size:N0} bytes here, {there.Size:N0} there");
            byte[] a = here.Read(), b = there.Read();
            if (a.Length != b.Length)
                return (CompareMark.Different, $"{a.Length:N0} bytes read here, {b.Length:N0} there");
            int bytes = 0;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) bytes++;
            if (bytes > 0)
                return (CompareMark.Different, $"{bytes:N0} of the {a.Length:N0} bytes differ");
        }

        var details = here.DetailsDiffering(there).ToList();
        return details.Count == 0
            ? (CompareMark.Same, here.Kind == SideKind.Link ? "The same link" : "The same bytes")
            : (CompareMark.Details, "The same " + (here.Kind == SideKind.Link ? "link" : "bytes") + "; differs in " + string.Join(", ", details));
    }

    private static string KindName(SideKind kind) => kind switch
    {
        SideKind.Directory => "directory",
        SideKind.Link => "link",
        _ => "file",
    };
}
