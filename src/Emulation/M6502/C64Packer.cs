namespace MediaAnalyzer.Emulation.M6502;

/// <summary>
/// Which cruncher packed a C64 program, identified by the fixed depacker stub the cruncher places at
/// the program's entry point. Null bytes in <see cref="Code"/> are wildcards.
/// </summary>
public sealed record C64Packer(string Name, byte?[] Code)
{
	/// <summary>True if the loaded image matches this stub at its sfx-stub entry point.</summary>
	public bool Matches(ReadOnlySpan<byte> prg, int entry)
	{
		if (prg.Length < 2)
		{
			return false;
		}
		// The PRG's own two-byte load address maps the entry point to an offset in the file.
		var load = prg[0] | (prg[1] << 8);
		var start = entry - load + 2;
		if (start < 2 || start + Code.Length > prg.Length)
		{
			return false;
		}
		// Every concrete byte of the stub must match, in order, so a file that merely
		// decodes as something else entirely can't land on it by coincidence.
		for (var i = 0; i < Code.Length; i++)
		{
			if (Code[i] is not { } code)
			{
				continue; // wildcard: the address operand itself varies per file, so never compares it
			}
			if (prg[start + i] != code)
			{
				return false;
			}
		}
		return true;
	}
}
