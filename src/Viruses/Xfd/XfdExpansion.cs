using System.Collections.Generic;

namespace MediaAnalyzer.Viruses.Xfd;

// The contents of a packed file: the entries it describes and what they were packed with.
public sealed record XfdExpansion(IReadOnlyList<XfdPart> Parts, IReadOnlyList<XfdFailure> Failures)
{
	// the file is packed at all: something could be unpacked, or could not
	public bool Packed => Parts.Count > 0 || Failures.Count > 0;
}
