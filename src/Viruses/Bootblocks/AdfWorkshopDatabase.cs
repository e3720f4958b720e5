using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MediaAnalyzer.Viruses.Bootblocks;

/// <summary>
/// ADF Workshop's own knowledge, as it ships: which boot block is which virus, and
/// which standard .adf file this is.
/// </summary>
public sealed partial class AdfWorkshopDatabase
{
	private AdfWorkshopDatabase(IReadOnlyList<BootblockEntry> Bootblocks,
							   IReadOnlyList<FileEntry> Files, AbrBrainfile? Abr)
	{
		this.Bootblocks = Bootblocks;
		this.Files = Files;
		this.Abr = Abr;
	}

	public IReadOnlyList<BootblockEntry> Bootblocks { get; }
	public IReadOnlyList<FileEntry> Files { get; }

	/// <summary>The bootblock brain file, when the database folder has one.</summary>
	public AbrBrainfile? Abr { get; }

	/// <summary>Every *.awp under database_ABB and every *.txt under database_EXE, by
	/// the folder each belongs to.</summary>
	public static AdfWorkshopDatabase Load(string folder)
	{
		var bootblocks = new List<BootblockEntry>();
		var bootblockFolder = Path.Combine(folder, "database_ABB");
		if (Directory.Exists(bootblockFolder))
			foreach (var path in Directory.EnumerateFiles(bootblockFolder, "*.awp").Order(StringComparer.OrdinalIgnoreCase))
				bootblocks.AddRange(ParseBootblocks(File.ReadAllText(path, Encoding.Latin1), CategoryOf(path)));

		var files = new List<FileEntry>();
		var fileFolder = Path.Combine(folder, "database_EXE");
		if (Directory.Exists(fileFolder))
			foreach (var path in Directory.EnumerateFiles(fileFolder, "*.txt").Order(StringComparer.OrdinalIgnoreCase))
				files.AddRange(ParseFiles(File.ReadAllText(path, Encoding.Latin1)));

		// bb.brainfile sits at the top of database_ABB.
		var brainfile = Path.Combine(bootblockFolder, "bb.brainfile");
		return new AdfWorkshopDatabase(bootblocks, files, File.Exists(brainfile) ? AbrBrainfile.Load(brainfile) : null);
	}

	/// <summary>"Viruses - Boot (2003-10-19)" → "Boot": the part after the dash, without
	/// the date. A name without a dash, such as "STA Bootblocks", is kept whole.</summary>
	private static string CategoryOf(string path)
	{
		var match = CategoryPattern().Match(Path.GetFileNameWithoutExtension(path));

		return match.Success ? match.Groups[1].Value.Trim() : Path.GetFileNameWithoutExtension(path);
	}

	[GeneratedRegex(@"^[^-]*-\s*(.*?)\s*(\(\d{4}-\d{2}-\d{2}\))?$")]
	private static partial Regex CategoryPattern();

	// mask;crc;wholeCrc;class;kind;name
	// 128 hex digits of mask, an 8-digit CRC of the masked block and one of the whole
	// 1024. A class of VIR is a virus.
	public static IEnumerable<BootblockEntry> ParseBootblocks(string text, string category)
	{
		var lineNumber = 0;

		foreach (var raw in text.Split('\n'))
		{
			lineNumber++;

			var line = raw.TrimEnd('\r');

			if (line.Length == 0)
				continue;

			var row = line.Split(';');

			if (row.Length < 6 || row[0].Length != 128)
				throw new FormatException($"{category} line {lineNumber}: not mask;crc;wholeCrc;class;kind;name");

			yield return new BootblockEntry(
				Convert.FromHexString(row[0]),
				uint.Parse(row[1], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture),
				uint.Parse(row[2], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture),
				row[3], row[4], string.Join(";", row[5..]), category);
		}
	}

	// length;crc32;category;name
	public static IEnumerable<FileEntry> ParseFiles(string text)
	{
		var lineNumber = 0;

		foreach (var raw in text.Split('\n'))
		{
			lineNumber++;

			var line = raw.TrimEnd('\r');

			if (line.Trim().Length == 0) continue;

			var row = line.Split(';');

			if (row.Length < 4)
				throw new FormatException($"program list line {lineNumber}: not length;crc32;category;name");

			yield return new FileEntry(
				long.Parse(row[0].Trim(), System.Globalization.CultureInfo.InvariantCulture),
				uint.Parse(row[1].Trim(), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture),
				row[2], string.Join(";", row[3..]));
		}
	}

	/// <summary>Which entries describe this 1024-byte bootblock. Each bit of the 64-byte
	/// mask keeps or clears one 16-bit word of the block; an entry matches when the CRC
	/// of the masked copy equals its Crc, or failing that when its WholeCrc equals the
	/// CRC of the whole block.</summary>
	public IReadOnlyList<BootblockMatch> MatchBootblock(ReadOnlySpan<byte> bootblock)
	{
		if (bootblock.Length != 1024)
			throw new ArgumentException("a bootblock is 1024 bytes", nameof(bootblock));

		var whole = Crc32.Compute(bootblock);
		var hits = new List<BootblockMatch>();
		var masked = new byte[1024];

		foreach (var entry in Bootblocks)
		{
			if (entry.Mask.AsSpan().IndexOfAnyExcept((byte)0) >= 0)
			{
				// Words outside the mask count as zero.
				for (var i = 0; i < bootblock.Length / 2; i++)
				{
					var kept = (entry.Mask[i >> 3] & (0x80 >> (i & 7))) != 0;
					masked[i * 2] = kept ? bootblock[i * 2] : (byte)0;
					masked[i * 2 + 1] = kept ? bootblock[i * 2 + 1] : (byte)0;
				}

				if (Crc32.Compute(masked) == entry.Crc)
				{
					hits.Add(new BootblockMatch(entry, WholeBootblock: false));
					continue;
				}
			}

			if (entry.WholeCrc != 0 && entry.WholeCrc == whole)
				hits.Add(new BootblockMatch(entry, WholeBootblock: true));
		}

		return hits;
	}

	/// <summary>The entries whose file this is: length and CRC32 together.</summary>
	public IReadOnlyList<FileEntry> MatchFile(ReadOnlySpan<byte> file)
	{
		var length = (long)file.Length;
		var candidates = Files.Where(f => f.Length == length).ToList();

		if (candidates.Count == 0)
			return [];

		var crc = Crc32.Compute(file);

		return candidates.Where(f => f.Crc == crc).ToList();
	}

	/// <param name="WholeBootblock">Only the whole-block CRC agreed.</param>
	public readonly record struct BootblockMatch(BootblockEntry Entry, bool WholeBootblock);

	public sealed record BootblockEntry(
		byte[] Mask, uint Crc, uint WholeCrc, string Class, string Kind, string Name, string Category)
	{
		public bool IsVirus => Class == "VIR";
	}

	public sealed record FileEntry(long Length, uint Crc, string Category, string Name)
	{
		/// <summary>Whether the entry's category is Virus.</summary>
		public bool IsVirus => string.Equals(Category, "Virus", StringComparison.OrdinalIgnoreCase);
	}
}
