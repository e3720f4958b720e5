using System.Collections.Generic;

namespace MediaAnalyzer.KnownDumps
{
    /// <summary>How a batch of .dat files landed in a store - for operator feedback.</summary>
    public sealed record DatAddResult(int Added, int Replaced, int NotDats,
        IReadOnlyList<string> Refused);
}
