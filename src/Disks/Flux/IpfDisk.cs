using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using MediaAnalyzer.Disks.Tracks;
using MediaAnalyzer.Viruses;

namespace MediaAnalyzer.Disks.Flux;

/// <summary>
/// An IPF image (.ipf), the CAPS/SPS record-based preservation format.
/// The records are big-endian, each with a CRC32 over it. The cells of each track are rebuilt from
/// its data stream and its gap descriptions. The first track with data decides between 11 and 22
/// sectors, and so between DD and HD cell timing.
/// </summary>
public static class IpfDisk
{
	public const string FormatName = "IPF";

	public static bool LooksLikeIpf(ReadOnlySpan<byte> start)
		=> start.Length >= 12 && start[..4].SequenceEqual("CAPS"u8);

	// The per-track record header
	private sealed record Image(
		int Track, int Side, int Density, int StartBitPos, int DataBits, int GapBits,
		int TrackBits, int BlockCount, int Flags, uint DataKey);

	// A sample of bits and how often it repeats. A repeat count of 0 fills the space that is left.
	private sealed record GapElement(int Repeat, int[] Sample);

	public static DiskImage Read(
		string path, byte[] file, Checksums fileSums,
		IProgress<(string item, double percent)>? progress = null,
		CancellationToken cancel = default)
	{
		if (!LooksLikeIpf(file))
		{
			throw new DiskFormatException("not an IPF image: it does not start with CAPS");
		}

		var whole = (Span<byte>)file;
		var entries = new List<KeyValuePair<string, string>>();
		var problems = new List<string>();
		var images = new Dictionary<uint, Image>();                 // DataKey to the header
		var extras = new Dictionary<uint, (int at, int size)>();    // DataKey to the data record
		int encoder = 0, records = 0, bad = 0;
		long firstTrack = 0, lastTrack = -1;

		for (int p = 0; p + 12 <= file.Length;)
		{
			string record = Encoding.ASCII.GetString(file, p, 4);
			int size = (int)BinaryPrimitives.ReadUInt32BigEndian(whole[(p + 4)..]);
			uint crc = BinaryPrimitives.ReadUInt32BigEndian(whole[(p + 8)..]);
			if (size < 12 || size > file.Length - p)
			{
				problems.Add($"record {record} at byte {p:N0} runs past the end of the file");
				break;
			}
			records++;
			if (Crc(file, p, size) != crc)
			{
				bad++;
				problems.Add($"record {record} at byte {p:N0}: its CRC32 is wrong");
			}
			var body = whole[(p + 12)..(p + size)];
			int next = p + size;

			switch (record)
			{
				case "INFO" when body.Length >= 84:
					encoder = (int)U(body, 4);
					entries.Add(new("Encoder", (encoder == 1 ? "CAPS" : encoder == 2 ? "SPS" : encoder.ToString())
						+ $" rev {U(body, 8)}"));
					entries.Add(new("File", $"key {U(body, 12)}, revision {U(body, 16)}, from .ctr CRC {U(body, 20):X8}"));
					entries.Add(new("Tracks", $"{U(body, 24)}–{U(body, 28)}, sides {U(body, 32)}–{U(body, 36)}"));
					firstTrack = U(body, 24);
					lastTrack = U(body, 28);
					entries.Add(new("Created", Date(U(body, 40), U(body, 44))));
					var platforms = new List<string>();
					for (int i = 0; i < 4; i++)
					{
						uint pl = U(body, 48 + 4 * i);
						if (pl != 0)
						{
							platforms.Add(Platform(pl));
						}
					}
					entries.Add(new("Platforms", string.Join(", ", platforms)));
					if (U(body, 64) != 0)
					{
						entries.Add(new("Disk number", U(body, 64).ToString()));
					}
					entries.Add(new("Creator", $"ID {U(body, 68):X8}"));
					break;

				case "IMGE" when body.Length >= 68:
					var image = new Image(
						(int)U(body, 0), (int)U(body, 4), (int)U(body, 8),
						(int)U(body, 24), (int)U(body, 28), (int)U(body, 32), (int)U(body, 36),
						(int)U(body, 40), (int)U(body, 48), U(body, 52));
					if (image.Side is not (0 or 1) || image.TrackBits < 0 || image.TrackBits > Array.MaxLength / 2
						|| (uint)image.StartBitPos > (uint)image.TrackBits)
					{
						problems.Add($"IMGE record at byte {p:N0}: its side, start bit or track length cannot be used");
					}
					else
					{
						images[image.DataKey] = image;
					}
					break;

				case "DATA" when body.Length >= 16:
					int size2 = (int)U(body, 0);
					uint extraCrc = U(body, 8);
					int at = p + 28;
					if (size2 < 0 || size2 > file.Length - at)
					{
						problems.Add($"DATA record {U(body, 12)} runs past the end of the file");
						next = file.Length;         // Let the loop end
					}
					else
					{
						if (size2 > 0 && Crc32.Compute(whole.Slice(at, size2)) != extraCrc)
						{
							bad++;
							problems.Add($"DATA record {U(body, 12)}: its data CRC32 is wrong");
						}
						extras[U(body, 12)] = (at, size2);
						next = at + size2;
					}
					break;
			}
			p = next;
		}

		entries.Add(new("Record CRCs", bad == 0 ? $"all {records} right" : $"{bad} wrong of {records}"));
		if (encoder is not (1 or 2))
		{
			throw new DiskFormatException($"IPF encoder {encoder} cannot be read");
		}
		foreach (var outside in images.Values.Where(i => i.Track < firstTrack || i.Track > lastTrack).ToList())
		{
			problems.Add($"track {outside.Track}.{outside.Side} lies outside the tracks {firstTrack}–{lastTrack} of the INFO record");
			images.Remove(outside.DataKey);
		}
		var order = images.Values.OrderBy(i => i.Track * 2 + i.Side).ToList();
		if (order.Count == 0)
		{
			throw new DiskFormatException("the IPF image holds no tracks");
		}

		var formats = new FormatSearch();
		var decoded = new TrackRead[order.Max(i => i.Track * 2 + i.Side) + 1];
		var densitySides = new List<string>();
		int sectors = 11;
		bool firstSeen = true;
		int done = 0;
		foreach (var im in order)
		{
			cancel.ThrowIfCancellationRequested();
			progress?.Report(($"Reading track {im.Track}.{im.Side}", 90.0 * done++ / order.Count));
			int t = im.Track * 2 + im.Side;
			var ctx = new List<string>();
			if (!extras.TryGetValue(im.DataKey, out var extra))
			{
				decoded[t] = Empty(path, t, ["no DATA record for this track"]);
				continue;
			}
			var ext = whole.Slice(extra.at, extra.size);
			if ((uint)im.Density > 2)
			{
				densitySides.Add($"{im.Track}.{im.Side} {DensityName(im.Density)}");
			}
			bool irregular = (im.Flags & 1) != 0;
			var streams = new List<byte[]>();
			for (int pass = 0; pass < (irregular ? 2 : 1); pass++)
			{
				streams.Add(Cells(ext, im, encoder, pass, pass == 0 ? ctx : new List<string>()));
			}
			int bits = im.TrackBits;
			var buffer = new byte[bits * streams.Count];
			for (int s = 0; s < streams.Count; s++)
			{
				streams[s].CopyTo(buffer, s * bits);
			}
			var start = Enumerable.Range(0, streams.Count + 1).Select(r => (long)r * bits).ToList();
			if (firstSeen)
			{
				sectors = AmigaMfm.FindSectors(BitStream.FromCells(buffer, buffer.Length), start)
					.Any(h => TrackRead.IsSector(h) && !(h.Sector < 11)) ? 22 : 11;
				firstSeen = false;
			}
			if (irregular)
			{
				ctx.Add("the IPF marks bits on this track as fuzzy: they read differently each time");
			}
			double timeUnit = sectors == 22 ? 1_000_000.0 : 500_000.0;
			decoded[t] = FluxDisk.TrackFromBits($"{Path.GetFileName(path)}, track {im.Track}.{im.Side}",
				SHA256.HashData(ext), t, BitStream.FromCells(buffer, buffer.Length), start,
				null, timeUnit, null, ctx, null, 0, sectors, formats, false, null);
			decoded[t].CellDensity = im.Density;
		}
		if (densitySides.Count > 0)
		{
			entries.Add(new("Cell density", string.Join(", ", densitySides)));
		}

		progress?.Report(("Read", 95));
		return FluxDisk.Build(path, FormatName, decoded, sectors, file.Length, fileSums, problems, entries,
			"no track in the image for", formats, false, 0, 1);
	}

	private static TrackRead Empty(string path, int t, List<string> problems) => new()
	{
		Cylinder = t / 2, Head = t % 2, Source = path, Sha256 = [],
		Revolutions = [], Hits = [], CellMicroseconds = 0, Problems = problems
	};

	// --------------- The cells ---------------

	// The whole track, from the one data stream and the gap descriptions. The seed sets the random
	// bits, so a second pass over a fuzzy track gives a second reading of it.
	private static byte[] Cells(
		ReadOnlySpan<byte> extra, Image im, int encoder, int seed, List<string> problems)
	{
		var track = new byte[im.TrackBits];
		var random = new Random(seed * 7919 + im.Track * 2 + im.Side);
		int pos = 0;        // The next cell to fill, counted from wherever the track starts
		int last = 0;       // The previous data bit; 0 before the first

		void Raw(int cell)
		{
			if (im.TrackBits > 0 && pos >= 0)
			{
				track[(int)(((long)im.StartBitPos + pos) % im.TrackBits)] = (byte)cell;
			}
			pos++;
		}
		// An MFM data bit comes behind a clock bit: the clock is 1 only where the bit before it and
		// the bit itself are both 0.
		void Encode(int dataBit)
		{
			Raw(last == 0 && dataBit == 0 ? 1 : 0);
			Raw(dataBit);
			last = dataBit;
		}
		void Timing(int cell)
		{
			Raw(cell);
			last = cell;
		}

		for (int b = 0; b < im.BlockCount; b++)
		{
			if (32 * b + 32 > extra.Length)
			{
				problems.Add($"block {b}: its descriptor lies past the end of the DATA record");
				break;
			}
			var block = extra[(32 * b)..];
			int blockBits = (int)U(block, 0);
			int gapBits = (int)U(block, 4);
			int gapOffset = (int)U(block, 8);
			int blockFlags = encoder == 2 ? (int)U(block, 20) : 0;
			byte gapDefault = (byte)U(block, 24);
			int dataOffset = (int)U(block, 28);
			bool dataInBits = (blockFlags & 4) != 0;
			if (blockBits < 0 || pos < 0 || pos > im.TrackBits || blockBits > im.TrackBits
				|| gapBits > im.TrackBits - blockBits)
			{
				problems.Add($"block {b}: its {blockBits} data cells and {gapBits} gap cells do not fit the track of {im.TrackBits}");
				break;
			}

			int dataStart = pos;
			if (blockBits > 0)
			{
				Stream(extra, dataOffset, dataInBits, Encode, Timing, random, problems, b);
			}
			if (pos - dataStart != blockBits)
			{
				problems.Add($"block {b}: its data stream fills {pos - dataStart} cells, the descriptor says {blockBits}");
				pos = dataStart + blockBits;
			}
			Gap(extra, gapBits, encoder == 2 ? blockFlags & 3 : 0, gapOffset, gapDefault,
				Encode, ref pos, dataStart + blockBits, track, im, ref last);
		}
		if (pos != im.TrackBits)
		{
			problems.Add($"the blocks fill {pos} cells, the track has {im.TrackBits}");
		}
		return track;
	}

	// The data element streams: five element types, each with its count in front.
	private static void Stream(
		ReadOnlySpan<byte> extra, int at, bool dataInBits, Action<int> encode,
		Action<int> raw, Random random, List<string> problems, int block)
	{
		while (at >= 0 && at < extra.Length && extra[at] != 0)
		{
			byte head = extra[at++];
			int width = head >> 5;
			int type = head & 0x1F;
			int count = 0;
			for (int b = 0; b < width && at < extra.Length; b++)
			{
				count = (count << 8) | extra[at++];
			}
			int bits = dataInBits ? count : count * 8;
			switch (type)
			{
				case 1 or 4: for (int i = 0; i < bits; i++)
					{
						raw(Bit(extra, at, i));
					} at += (bits + 7) / 8; break;          // MFM bit
				case 2 or 3: for (int i = 0; i < bits; i++)
					{
						encode(Bit(extra, at, i));
					} at += (bits + 7) / 8; break;          // data bit
				case 5: for (int i = 0; i < bits; i++)
					{
						encode(random.Next(2));
					} break;                                // random bit, no data
				default:
					problems.Add($"block {block}: data stream element of unknown type {type}");
					return;
			}
			if (at > extra.Length)
			{
				problems.Add($"block {block}: its data stream runs past the end of the DATA record");
				return;
			}
		}
	}

	// ---- The gap descriptions: two lists, for two halves of the space the gap leaves.

	private static void Gap(
		ReadOnlySpan<byte> extra, int gapBits, int lists, int gapOffset, byte gapDefault,
		Action<int> encode, ref int pos, int gapStart, byte[] track, Image im, ref int last)
	{
		pos = gapStart;
		if (gapBits <= 0)
		{
			return;
		}
		List<GapElement>? first, second;
		if (lists == 0)
		{
			var def = Enumerable.Range(0, 8).Select(i => (gapDefault >> (7 - i)) & 1).ToArray();
			first = [new(0, def)];
			second = [new(0, def)];
		}
		else
		{
			int at = gapOffset;
			first = (lists & 1) != 0 ? GapList(extra, ref at) : null;
			second = (lists & 2) != 0 ? GapList(extra, ref at) : null;
		}

		// The first list fills the front of the gap, the second the back; each sample bit goes into
		// the data cell of an encoded pair.
		int bits = gapBits;
		int[] cells = new int[bits];
		int from = first == null ? 0 : Length(first) * 2;
		int to = second == null ? 0 : Length(second) * 2;
		int split = first == null ? 0 : second == null ? bits
			: from > 0 ? Math.Min(bits, from) : to > 0 ? Math.Max(0, bits - to) : ((bits / 2) & ~1);
		Fill(first, cells, 0, split, false);
		Fill(second, cells, split, bits - split, true);
		for (int c = 0; c + 1 < bits; c += 2)
		{
			encode(cells[c + 1]);
		}
		pos = gapStart + gapBits;
	}

	// One list: elements up to a 0. A type 1 element sets the repeat count of the sample after it,
	// a type 2 element is a sample of that many bits.
	private static List<GapElement> GapList(ReadOnlySpan<byte> extra, ref int at)
	{
		var elements = new List<GapElement>();
		int repeat = 0;
		while (at >= 0 && at < extra.Length && extra[at] != 0)
		{
			byte head = extra[at++];
			int width = head >> 5;
			int type = head & 0x1F;
			int value = 0;
			for (int b = 0; b < width && at < extra.Length; b++)
			{
				value = (value << 8) | extra[at++];
			}
			if (type == 1)
			{
				repeat = value;
			}
			else if (type == 2)
			{
				int[] sample = new int[value];
				for (int i = 0; i < value; i++)
				{
					sample[i] = Bit(extra, at, i);
				}
				at += (value + 7) / 8;
				elements.Add(new(repeat, sample));
				repeat = 0;
			}
			else
			{
				break;      // Any other element ends the list
			}
		}
		at++;       // The 0
		return elements;
	}

	private static int Length(List<GapElement> list) => list.Any(e => e.Repeat == 0)
		? 0 : list.Sum(e => e.Repeat * e.Sample.Length);

	// A gap list read to its end, laid into every other cell of its half, from the front or the
	// back; an empty list leaves its half as it was.
	private static void Fill(
		List<GapElement>? list, int[] cells, int from, int count, bool reverse)
	{
		if (list == null || list.Count == 0 || count <= 0)
		{
			return;
		}
		var plain = new List<int>();
		foreach (var e in list)
		{
			if (e.Sample.Length == 0)
			{
				continue;
			}
			int n = e.Repeat > 0 ? e.Repeat * e.Sample.Length : count / 2 - plain.Count;
			for (int i = 0; i < n; i++)
			{
				plain.Add(e.Sample[i % e.Sample.Length]);
			}
		}
		if (plain.Count == 0)
		{
			return;
		}
		for (int c = 0; c < count / 2; c++)
		{
			int v = reverse ? plain[(plain.Count - 1 - (c % plain.Count) + plain.Count) % plain.Count] : plain[c % plain.Count];
			int at = reverse ? from + count - 2 * (c + 1) : from + 2 * c;
			if (at >= 0 && at + 1 < cells.Length)
			{
				cells[at + 1] = v;
			}
		}
	}

	private static int Bit(ReadOnlySpan<byte> b, int at, int i)
		=> at + i / 8 >= b.Length ? 0 : (b[at + i / 8] >> (7 - i % 8)) & 1;

	private static uint U(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt32BigEndian(b[at..]);

	// The CRC32s are computed over the record with its own CRC field zero.
	private static uint Crc(byte[] file, int at, int length)
	{
		var body = file.AsSpan(at, length).ToArray();
		body.AsSpan(8, 4).Clear();
		return Crc32.Compute(body);
	}

	private static string Date(uint date, uint time)
		=> $"{date / 10000:0000}-{date / 100 % 100:00}-{date % 100:00} {time / 10000000:00}:{time / 100000 % 100:00}:{time / 1000 % 100:00}";

	private static string Platform(uint p) => p switch
	{
		1 => "Amiga",
		2 => "Atari ST",
		3 => "PC",
		4 => "Amstrad CPC",
		5 => "Spectrum",
		6 => "Sam Coupé",
		7 => "Archimedes",
		8 => "C64",
		9 => "Atari 8-bit",
		_ => p.ToString()
	};

	private static string DensityName(int d) => d switch
	{
		3 => "Copylock Amiga",
		4 => "Copylock Amiga new",
		5 => "Copylock ST",
		6 => "Speedlock Amiga",
		7 => "old Speedlock Amiga",
		8 => "Adam Brierley Amiga",
		9 => "Adam Brierley density key Amiga",
		_ => $"density {d}"
	};
}
