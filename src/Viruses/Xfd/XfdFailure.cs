using System.Collections.Generic;

namespace MediaAnalyzer.Viruses.Xfd;

// A packed entry that could not be unpacked, and why.
public sealed record XfdFailure(IReadOnlyList<XfdStep> Steps, string Name, string Reason,
	bool Linker = false);
