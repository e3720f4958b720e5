namespace MediaAnalyzer.Analysis;

/// <summary>
/// One entry of a comparison: the file, directory or link of that name on each side, where the side has
/// one, and how the two compare. A directory's rows are its <see cref="Children"/>.
/// </summary>
public sealed class CompareRow
{
    private readonly List<CompareRow> children = [];

    public required string Name { get; init; }

    public SideEntry? Here { get; init; }

    public SideEntry? There { get; init; }

    /// <summary>How the two sides compare; a directory's is the worst of what it holds.</summary>
    public CompareMark Mark { get; internal set; }

    /// <summary>What the two are and how they differ, in a sentence for the user.</summary>
    public string Explanation { get; internal set; } = "";

    /// <summary>The directory row this one is in, or null for the two sides' own top.</summary>
    public CompareRow? Parent { get; init; }

    public IReadOnlyList<CompareRow> Children => children;

    /// <summary>Whether either side is a directory, which the row can be opened into.</summary>
    public bool IsDirectory => Here?.IsDirectory == true || There?.IsDirectory == true;

    internal void Add(CompareRow row) => children.Add(row);

    /// <summary>Every row below this one, depth-first.</summary>
    public IEnumerable<CompareRow> Descendants() => children.SelectMany(c => c.Descendants().Prepend(c));
}

/// <summary>What a comparison found, counted over its rows.</summary>
/// <param name="Here">Entries here.</param>
/// <param name="There">Entries there.</param>
/// <param name="Same">Files and links the same on both sides.</param>
/// <param name="Details">Files and links that differ only in their date, protection or comment.</param>
/// <param name="Different">Files and links whose contents differ, or that are of different kinds.</param>
/// <param name="OnlyHere">Entries only here.</param>
/// <param name="OnlyThere">Entries only there.</param>
public sealed record CompareCounts(int Here, int There, int Same, int Details, int Different, int OnlyHere, int OnlyThere)
{
    /// <summary>The counts of the rows. A directory on both sides only sums up what it holds, so it counts
    /// as an entry on each side and is not counted as the same or different itself.</summary>
    public static CompareCounts Of(IEnumerable<CompareRow> rows)
    {
        int here = 0, there = 0;
        int[] marks = new int[Enum.GetValues<CompareMark>().Length];
        foreach (var row in rows)
        {
            if (row.Here is not null) here++;
            if (row.There is not null) there++;
            if (row.Here?.IsDirectory != true || row.There?.IsDirectory != true) marks[(int)row.Mark]++;
        }
        return new CompareCounts(here, there, marks[(int)CompareMark.Same], marks[(int)CompareMark.Details],
            marks[(int)CompareMark.Different], marks[(int)CompareMark.OnlyHere], marks[(int)CompareMark.OnlyThere]);
    }
}
