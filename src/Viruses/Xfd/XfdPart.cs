using System.Collections.Generic;
using System.Linq;

namespace MediaAnalyzer.Viruses.Xfd;

// One extracted part of a packed file, keeping how it was reached.
public sealed record XfdPart(IReadOnlyList<XfdStep> Steps, byte[] Data)
{
	// the packers applied on the way in, as a phrase: "inside LZ9, inside XPK!HUFF"
	public string Inside => Within(Steps);

	public static string Within(IEnumerable<XfdStep> steps)
		=> string.Join(", ", steps.Reverse().Select(s => $"inside {s}"));
}
