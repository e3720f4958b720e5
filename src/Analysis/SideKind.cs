namespace MediaAnalyzer.Analysis;

/// <summary>What kind of thing a compared node is.</summary>
public enum SideKind
{
    File,
    Directory,
    Link,
}
