using System.IO.Enumeration;

namespace MediaAnalyzer.Views;

/// <summary>A name pattern as a file manager takes one: <c>*</c> stands for any run of characters,
/// <c>?</c> for any one, and case does not count. An empty pattern matches every name.</summary>
public sealed class NamePattern(string pattern)
{
    readonly string pattern = pattern.Trim() is { Length: > 0 } p ? p : "*";

    public bool Matches(string name) => FileSystemName.MatchesSimpleExpression(pattern, name, ignoreCase: true);
}
