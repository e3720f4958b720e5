namespace MediaAnalyzer.Amiga.Formats;

/// <summary>
/// One page of an AmigaGuide hypertext document: its name, the names of its neighbours,
/// and its attributed paragraphs.
/// </summary>
public sealed class GuideNode
{
    public required string Name { get; init; } // node name from the @node line
    public string Title { get; set; } = "";
    public string? Toc { get; set; }            // @toc
    public string? Next { get; set; }
    public string? Prev { get; set; }
    public string? Index { get; set; }
    public string? Help { get; set; }
    public List<GuideParagraph> Paragraphs { get; } = new();
}
