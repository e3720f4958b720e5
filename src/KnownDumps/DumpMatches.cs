using System.Collections.Generic;

namespace MediaAnalyzer.KnownDumps
{
    /// <summary>The known dumps a candidate matched, and how many dat files were consulted.</summary>
    public sealed record DumpMatches(int DatCount, IReadOnlyList<KnownDump> Matches);
}
