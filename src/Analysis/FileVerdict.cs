using System.Collections.Generic;
using System.Linq;
using MediaAnalyzer.Viruses.Xfd;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Analysis;

/// <summary>
/// One file's verdicts from every source that answered for it.
///
/// IsVirus is true when any of those sources flags the file.
/// </summary>
public sealed record FileVerdict(
    DiskEntry Entry,
    IReadOnlyList<SourceVerdict> Sources,
    XfdExpansion? Unpacked = null)
{
    public bool IsVirus => Sources.Any(s => s.IsVirus);
}

/// <summary>
/// One source's answer for one file; Inside names the entry of an archive that held it,
/// and is appended to the name when shown.
/// </summary>
public sealed record SourceVerdict(string Source, string Name, bool IsVirus, string Detail = "", string? Inside = null)
{
    public string Shown => Inside is null ? Name : $"{Name}, {Inside}";
}
