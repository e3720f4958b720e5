using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MediaAnalyzer.Viruses.Bootblocks;

// The bb.brainfile catalogue, one line per entry:
//   name,probe x7 (offset,value),type,checksum,last field
// The name may itself contain commas; the last 17 fields are fixed. A probe is a
// byte at an offset into the 1024-byte bootblock, the checksum is hex and may be
// empty, and an entry of type "v" is a virus.
public sealed class AbrBrainfile
{
	public IReadOnlyList<Entry> Entries { get; }

	AbrBrainfile(IReadOnlyList<Entry> entries) => Entries = entries;

	public static AbrBrainfile Load(string path)
		=> Parse(File.ReadAllText(path, Encoding.Latin1));

	public static AbrBrainfile Parse(string text)
	{
		var entries = new List<Entry>();
		var number = 0;

		foreach (var raw in text.Split('\n'))
		{
			number++;
			var line = raw.TrimEnd('\r');
			if (line.Length == 0)
				continue;

			var f = line.Split(',');
			if (f.Length < 18)
				throw new FormatException($"bb.brainfile line {number}: {f.Length} fields, 18 expected");

			// Everything before the last 17 fields is the name.
			var tail = f.Length - 17;
			var name = string.Join(",", f[..tail]);

			var probes = new (int Offset, byte Value)[7];
			for (var i = 0; i < 7; i++)
			{
				var offset = int.Parse(f[tail + 2 * i], CultureInfo.InvariantCulture);
				var value = int.Parse(f[tail + 2 * i + 1], CultureInfo.InvariantCulture);
				if (offset is < 0 or > 1023 || value is < 0 or > 0xff)
					throw new FormatException(
						$"bb.brainfile line {number}: byte {value} at {offset} is outside a bootblock");
				probes[i] = (offset, (byte) value);
			}

			var type = f[tail + 14];
			var checksum = f[tail + 15].Length > 0
				? uint.Parse(f[tail + 15], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
				: (uint?) null;

			entries.Add(new Entry(name, type, probes, checksum, f[tail + 16]));
		}

		return new AbrBrainfile(entries);
	}

	// Every entry whose probes and checksum hold, in catalogue order, once per
	// name and type.
	public IReadOnlyList<Entry> Match(ReadOnlySpan<byte> bootblock)
	{
		if (bootblock.Length != 1024)
			throw new ArgumentException("a bootblock is 1024 bytes", nameof(bootblock));

		var stored = (uint)bootblock[4] << 24 | (uint)bootblock[5] << 16 |
		             (uint)bootblock[6] << 8 | bootblock[7];

		var hits = new List<Entry>();
		foreach (var entry in Entries)
		{
			var ok = true;
			foreach (var probe in entry.Probes)
				if (bootblock[probe.Offset] != probe.Value)
				{
					ok = false;
					break;
				}
			if (!ok || (entry.Checksum is { } sum && sum != stored))
				continue;

			// An entry repeated under the same name and type is reported once.
			if (!hits.Any(f => f.Name == entry.Name && f.Type == entry.Type))
				hits.Add(entry);
		}
		return hits;
	}

	public sealed record Entry(
		string Name,
		string Type,
		(int Offset, byte Value)[] Probes,
		uint? Checksum,
		string LastField)
	{
		public bool IsVirus => Type == "v";
	}
}
