/*
 * Checks a byte buffer against a fixed table of C64 virus signatures and returns the first entry
 * whose Matches accepts it, or null when none does.
 */
using System;
using System.Collections.Generic;

namespace MediaAnalyzer.Viruses.C64;

// The known C64 cracker viruses.
public static class C64Viruses
{
	public static C64Virus? Find(ReadOnlySpan<byte> bytes)
	{
		// Entries are tried in list order and the first match wins; Bula 6.13 and Bula 8.32 have
		// the same length, so only their digests separate them.
		foreach (var virus in Known)
			if (virus.Matches(bytes))
				return virus;
		// Null also covers any buffer shorter than 254 bytes, since every Matches call then fails.
		return null;
	}

	public static readonly IReadOnlyList<C64Virus> Known =
	[
		new C64Virus("BHP", 2030, [ 4, 5 ],
			"1442724155E6AD0C2B5DADA781C788B654C692EC35097E5961468DE14BD59F98"),

		new C64Virus("HIV", 508, [ ],
			"B5DC4305438C84FDBBD3C3BAD1E3800B613C45C50B3B9BDC8776CDD79AF6AB82"),

		new C64Virus("Bula 6.13", 762, [ ],
			"164D87619A851BD5CD206317C6209E7F7E0FE28FA21F483C49BB81B6FF8DBA38"),

		new C64Virus("Bula 8.32", 762, [ ],
			"7C1BE9B9666039FD3A72F2208DA8CF298FCCFCDE4DBE167CC41DC255C5FFDD8F"),

		new C64Virus("Bit Addict", 254, [ ],
			"924604F424C74CC3C1F000C3F036701BA49591BEB66F24054C07DD1D6C2BE445"),
	];
}
