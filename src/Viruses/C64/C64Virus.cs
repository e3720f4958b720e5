using System;
using System.Security.Cryptography;

namespace MediaAnalyzer.Viruses.C64;

// A known C64 cracker virus, identified by a digest of its extent.
public sealed record C64Virus(
	string Name,      // BHP, HIV, Bula 6.13, Bula 8.32, Bit Addict
	int Length,       // how many bytes of the file it covers
	int[] Varying,    // offsets within that extent that are zeroed before hashing
	string Sha256)    // upper-case hex SHA-256 of the extent
{
	public bool Matches(ReadOnlySpan<byte> bytes)
	{
		if (bytes.Length < Length)
			return false;

		var extent = bytes[..Length].ToArray();
		foreach (var i in Varying)
			extent[i] = 0;

		return Convert.ToHexString(SHA256.HashData(extent))
			== Sha256;
	}
}
