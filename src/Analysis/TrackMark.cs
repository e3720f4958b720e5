namespace MediaAnalyzer.Analysis;

/// <summary>One track's verdict, as a glyph and a legend entry.</summary>
public readonly record struct TrackMark(char Symbol, TrackState State, string Meaning);
