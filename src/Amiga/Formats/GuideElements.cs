namespace MediaAnalyzer.Amiga.Formats;

/// <summary>What a <c>@{...}</c> link does when activated.</summary>
public enum GuideLinkKind
{
    /// <summary>A link to another node.</summary>
    Node,

    /// <summary>Unsupported or external target - decorate, do nothing.</summary>
    Inert,
}

/// <summary>Horizontal alignment of a guide line.</summary>
public enum GuideAlign
{
    Left,
    Center,
    Right,
}
