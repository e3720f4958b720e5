namespace MediaAnalyzer.Amiga.Formats;

/// <summary>One attributed stretch of text; all the style runs of a node concatenate back to its source words.</summary>
public sealed record GuideRun(string Text, bool Bold, bool Italic, bool Underline, string? Foreground, string? Background, GuideLinkKind? Link = null, string Target = "", int TargetLine = 0);

/// <summary>One @line/@par-delimited block, with its wrap, indent and alignment settings.</summary>
public sealed record GuideParagraph(IReadOnlyList<GuideRun> Runs, bool Wrap, int LeftIndent, int FirstLineIndent, int RightIndent, GuideAlign Align, int SourceLine);
