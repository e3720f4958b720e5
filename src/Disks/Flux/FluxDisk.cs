using System.IO;
using MediaAnalyzer.Disks.Tracks;
using MediaAnalyzer.Fat;

namespace MediaAnalyzer.Disks.Flux;

/// <summary>
/// Reads a floppy disk from flux streams. Pure: one <see cref="FluxCapture" /> in, one
/// <see cref="TrackRead" /> out, and the disk is the tracks side by side.
/// </summary>
public static class FluxDisk
{
	/// <summary>Called with each track read, its cells, its index times and whether those times count cells.</summary>
	public static readonly System.Threading.AsyncLocal<System.Action<TrackRead, BitStream, IReadOnlyList<long>, bool>?> CellTap = new();

	/// <summary>Whether to run the track-format search on each track.</summary>
	public static bool SearchFormats { get; set; } = true;

	/// <summary>The cell length, sectors per track and encoding the first track reads under: Amiga at double then high density, then IBM at the same two.</summary>
	public static (double, int, bool) Density(FluxCapture first)
	{
		if (Decode(first, 2e-6, false).Any(TrackRead.IsSector))
			return (2e-6, 11, false);
		if (Decode(first, 1e-6, false).Any(TrackRead.IsSector))
			return (1e-6, 22, false);
		if (Decode(first, 2e-6, true).Any(h => TrackRead.IsSector(h) && h.DataOk))
			return (2e-6, 11, true);
		if (Decode(first, 1e-6, true).Any(h => TrackRead.IsSector(h) && h.DataOk))
			return (1e-6, 22, true);
		return (2e-6, 11, false);
	}

	private static List<SectorHit> Decode(FluxCapture c, double cellSeconds, bool ibm)
	{
		var bits = BitStream.Decode(c.Flux, cellSeconds * c.SampleClock);
		return ibm ? IbmMfm.FindSectors(bits, c.IndexTimes) : AmigaMfm.FindSectors(bits, c.IndexTimes);
	}

	/// <summary>The track's own IBM sectors: data read good, a header naming this track and a whole label.</summary>
	private static IEnumerable<SectorHit> OwnIbmSectors(TrackRead t) =>
		t.Hits.Where(h => h.Ibm && TrackRead.IsSector(h) && h.DataOk && h.Track == t.TrackNumber && h.Label.Length >= 4);

	/// <summary>The records this track holds, by record number then size.</summary>
	private static List<IbmSlot> SlotsOf(TrackRead? t) =>
		t == null ? [] : OwnIbmSectors(t).Select(h => new IbmSlot(h.Label[2], h.Label[3])).Distinct()
			.OrderBy(s => s.Record).ThenBy(s => s.SizeCode).ToList();

	private static DiskImage BuildIbm(string path, string format, TrackRead[] tracks, long fileSize, Checksums fileSums, List<string> notes,
		IReadOnlyList<KeyValuePair<string, string>> facts, string missingTrack, int heldCylinders, int heldHeads)
	{
		// The track layout is the one most tracks agree on: blank formatted ones have no sectors, and one command's few bad reads must not set the disk's.
		var own = tracks.Select(SlotsOf).ToList();
		var good = tracks.Where((t, i) => t != null && own[i].Count > 0).Select(t => t!).ToList();
		var layout = own.Where(s => s.Count > 0).GroupBy(s => string.Join(",", s.Select(x => $"{x.Record}/{x.SizeCode}")))
			.OrderByDescending(g => g.Count()).ThenByDescending(g => g.First().Count).Select(g => g.First()).FirstOrDefault() ?? [];
		int heads = good.Count == 0 ? Math.Clamp(heldHeads, 1, 2) : good.Any(t => t.Head == 1) ? 2 : 1,
			cylinders = good.Count > 0 ? good.Max(t => t.Cylinder) + 1 : Math.Max(heldCylinders, 1),
			spt = layout.Count;
		bool uniform = Enumerable.Range(0, cylinders * 2).All(t => ReferenceEquals(List(t), layout));
		List<IbmSlot> List(int t) => t < own.Count && own[t].Count > 0 && !own[t].All(layout.Contains) ? own[t] : layout;

		// A boot sector is a floppy's truth about its own size, and the one place a geometry with a hole in it can say how large the medium is.
		if (uniform && layout.Count > 0 && layout.All(s => s.Size == 512) && tracks.Length > 0 && tracks[0] != null)
		{
			SectorRead d = AssembleIbm(0, tracks[0]!, layout[0]);
			if (d != null && d.State is SectorState.Good or SectorState.Unstable)
			{
				FatBootSector? boot = FatBootSector.Read(d.Data);
				if (boot != null && boot.SectorsPerTrack == spt && boot.Heads == heads && boot.TotalSectors % (spt * heads) == 0)
				{
					int bootCylinders = boot.TotalSectors / (spt * heads);
					if (cylinders > bootCylinders)
						notes.Add($"sectors found up to cylinder {cylinders - 1}, beyond the {bootCylinders} the boot sector gives");
					cylinders = Math.Max(cylinders, bootCylinders);
				}
			}
		}

		var p = new List<List<IbmSlot>>();
		for (int c = 0; c < cylinders; c++)
			for (int h = 0; h < heads; h++)
				p.Add(List(c * 2 + h));

		var sizes = p.SelectMany(s => s.Select(x => x.Size)).ToList();
		int size = sizes.GroupBy(s => s).OrderByDescending(g => g.Count()).Select(g => g.Key).DefaultIfEmpty(512).First();
		bool ownSize = sizes.All(s => s == size);

		DiskGeometry geometry;
		if (uniform)
			geometry = new DiskGeometry(cylinders, heads, spt) { SectorSize = size, BlockSizes = ownSize ? null : sizes };
		else
		{
			geometry = DiskGeometry.Zoned(cylinders, heads, [.. p.Select(s => s.Count)], size) with { BlockSizes = ownSize ? null : sizes };
		}

		var sectors = new SectorRead[geometry.Blocks];
		for (int c = 0; c < cylinders; c++)
			for (int h = 0; h < heads; h++)
			{
				int t = c * 2 + h;
				var slice = p[c * heads + h];
				for (int s = 0; s < slice.Count; s++)
				{
					int b = geometry.Block(c, h, s);
					sectors[b] = t < tracks.Length && tracks[t] != null ? AssembleIbm(b, tracks[t]!, slice[s]) : new(b, SectorState.Missing, new byte[slice[s].Size], [], []);
				}
				if (t >= tracks.Length || tracks[t] == null)
					notes.Add($"{missingTrack} cylinder {c} side {h}");
				else if (!ReferenceEquals(slice, layout) && layout.Count > 0)
					notes.Add($"cylinder {c} side {h}: {LayoutText(slice, IsFm(tracks[t]!), "")}, where the other tracks hold {LayoutText(layout, null)}");
			}

		if (good.Count == 0)
			notes.Add("no IBM sector was found on any track");

		bool? fm = good.Count == 0
			? null : good.Where(t => ReferenceEquals(List(t.TrackNumber), layout)).Select(IsFm).GroupBy(f => f).OrderByDescending(g => g.Count()).Select(g => (bool?)g.Key).FirstOrDefault();

		var f2 = new List<KeyValuePair<string, string>>(facts)
		{
			new("Track layout", layout.Count == 0 ? "IBM, no sectors found" : $"{LayoutText(layout, fm ?? false, " a track")}, {(heads == 2 ? "both sides" : "one side")}"),
		};
		return new(path, format, geometry, sectors, fileSize, fileSums, true, tracks.Where(x => x != null).Select(x => x.Revolutions.Count).DefaultIfEmpty(0).Min(), notes, tracks, f2);
	}

	/// <summary>True when the track has sectors of its own and every one of them is FM.</summary>
	private static bool IsFm(TrackRead t) => OwnIbmSectors(t).Any() && OwnIbmSectors(t).All(h => h.Fm);

	/// <summary>The words for a track's layout: its encoding when known, the sector count and sizes, and the record numbers when they do not run from 1 up.</summary>
	private static string LayoutText(List<IbmSlot> slots, bool? fm, string per = "")
	{
		string under = fm == null ? "" : fm == true ? "IBM FM, " : "IBM MFM, ";
		var groups = slots.GroupBy(s => s.Size).OrderBy(g => g.Key).ToList();
		string text = groups.Count != 1
			? $"{under}{Counted(slots.Count, "sector")}{per}, {string.Join(" and ", groups.Select(g => $"{g.Count()} of {g.Key:N0} bytes"))}"
			: $"{under}{Counted(slots.Count, "sector")} of {groups[0].Key:N0} bytes{per}";
		var records = slots.Select(s => (int)s.Record).ToList();
		if (!records.SequenceEqual(Enumerable.Range(1, records.Count)))
			text += records.Count == 1 ? $", record {records[0]}" :
				records.Zip(records.Skip(1)).All(p => p.Second == p.First + 1) ? $", records {records[0]}–{records[^1]}" : ", records " + string.Join(", ", records);
		return text;
	}

	/// <summary>"1 sector", "2 sectors".</summary>
	internal static string Counted(int n, string what) => n == 1 ? "1 " + what : $"{n} {what}s";

	/// <summary>A sector's record and size code: what identifies the sector in an IBM track's index, under MFM and FM alike. <see cref="Size" /> is N expanded to bytes, 128 shifted left by it.</summary>
	private readonly record struct IbmSlot(byte Record, byte SizeCode)
	{
		public int Size => 128 << Math.Min((int)SizeCode, 7);
	}

	/// <summary>The IBM read assembled like the others: the reads of the slot's record and size, the record's own track first.</summary>
	private static SectorRead AssembleIbm(int block, TrackRead track, IbmSlot slot)
	{
		var all = track.Hits.Where(h => h.Ibm && TrackRead.IsSector(h) && h.Label.Length >= 4 && h.Label[2] == slot.Record && h.Label[3] == slot.SizeCode && h.Data.Length == slot.Size).ToList();
		// A track can hold reads under the same record whose headers name another track; the record's own track first.
		var primary = all.Where(h => h.Track == track.TrackNumber).ToList();
		var reads = primary.Count > 0 ? primary : all;
		return reads.Count == 0 ? new SectorRead(block, SectorState.Missing, new byte[slot.Size], [], []) : FromReads(block, track, reads);
	}

	public static TrackRead ReadTrack(string source, byte[] sha256, int track,
		FluxCapture c, double cellSeconds, int spt, FormatSearch formats, bool ibm = false) =>
		TrackFromBits(source, sha256, track,
			BitStream.Decode(c.Flux, cellSeconds * c.SampleClock), c.IndexTimes, c.IndexFlux, c.SampleClock, c.RevolutionSecondsByOwnClock, c.Problems, c.HardwareStatus, c.PositionErrors, spt, formats, ibm);

	/// <summary>One track's read from decoded cells. <paramref name="found" /> is a decode already done, when the caller has one.</summary>
	public static TrackRead TrackFromBits(string source, byte[] sha256, int track,
		BitStream bits, IReadOnlyList<long> times, IReadOnlyList<int>? indexFlux, double sampleClock,
		IReadOnlyList<double>? ownClock, IEnumerable<string> sourceProblems, uint? hardwareStatus, int positionErrors,
		int spt, FormatSearch formats, bool ibm = false, List<SectorHit>? found = null)
	{
		var all = found ?? (ibm ? IbmMfm.FindSectors(bits, times) : indexFlux == null && times.Count >= 2 ? WrappedSectors(bits, times) : AmigaMfm.FindSectors(bits, times));
		var problems = new List<string>(sourceProblems);
		var revolutions = new List<RevolutionRead>();
		for (int r = 0; r + 1 < times.Count; r++)
		{
			var here = all.Where(h => h.Revolution == r && TrackRead.IsSector(h)).ToList();
			var first = ibm ? here.FirstOrDefault() : here.FirstOrDefault(h => h.SectorsToGap == spt);
			double seconds = (times[r + 1] - times[r]) / sampleClock;
			revolutions.Add(new(seconds, (double)(ownClock is { Count: > 0 } own && r < own.Count ? own[r] : seconds), indexFlux == null ? 0 : (int)(indexFlux[r + 1] - indexFlux[r]),
				bits.BitAt(times[r + 1]) - bits.BitAt(times[r]), first == null ? null : (first.Time - times[r]) / sampleClock * 1e6, [.. here.Select(h => h.Sector)]));
		}
		if (revolutions.Count == 0)
			problems.Add(times.Count == 0 ? "no index pulse was recorded" : "only one index pulse was recorded");
		var foreign = all.Where(h => TrackRead.IsSector(h) && h.Track != track).Select(h => (int)h.Track).Distinct().Order().ToList();
		if (foreign.Count > 0)
			problems.Add($"sector headers give track {string.Join<int>(", ", foreign)}, where this is track {track}");
		var read = new TrackRead
		{
			Cylinder = track / 2, Head = track % 2, Source = source, Sha256 = sha256, Revolutions = revolutions, Hits = all,
			CellMicroseconds = bits.AverageCell / sampleClock * 1e6, HardwareStatus = hardwareStatus, PositionErrors = positionErrors, ForeignTrackNumbers = foreign, Problems = problems,
			// Under IBM no Amiga sector count is given; the search is told instead whether every IBM sector of this track read good.
			Formats = Formats(bits, times, indexFlux == null, sampleClock, spt, track, formats,
				ibm ? 0 : all.Where(h => TrackRead.IsSector(h) && h.DataOk && h.Track == track && h.Sector < spt).Select(h => h.Sector).Distinct().Count(),
				ibm, ibm && all.Any(h => h.Ibm && TrackRead.IsSector(h) && h.Track == track) && all.Where(h => h.Ibm && TrackRead.IsSector(h) && h.Track == track).All(h => h.DataOk)),
		};
		CellTap.Value?.Invoke(read, bits, times, indexFlux == null);
		return read;
	}

	/// <summary>Sectors of an Amiga track that the revolution cut in its middle, by reading the wrapped track instead of the repeated one.</summary>
	private static List<SectorHit> WrappedSectors(BitStream bits, IReadOnlyList<long> times)
	{
		// The track the revolution began on, then the start of the next one: a sector that straddles the gap reads whole.
		int end = (int)times[^1];
		if (end <= 0 || end > bits.Count)
			return AmigaMfm.FindSectors(bits, times);
		int tail = Math.Min(end, 8704);
		var wrapped = new byte[end + tail];
		Array.Copy(bits.Bits, wrapped, end);
		Array.Copy(bits.Bits, 0, wrapped, end, tail);
		var all = AmigaMfm.FindSectors(BitStream.FromCells(wrapped, wrapped.Length), times);
		all.RemoveAll(h => h.Time >= end);
		return all;
	}

	/// <summary>The track's formats; <paramref name="amigaDosSectors" /> is how many of the track's own Amiga sectors read good.</summary>
	private static List<TrackFormat> Formats(BitStream bits, IReadOnlyList<long> times, bool cells, double sampleClock, int spt, int track, FormatSearch formats,
		int amigaDosSectors, bool ibm, bool ibmWhole)
	{
		if (!SearchFormats || times.Count < 2)
			return [];
		int length = spt == 22 ? 1000 : 2000;
		var stream = cells ? TrackStream.FromCells(bits.Bits, times, length) : TrackStream.FromFlux(bits, times, sampleClock, length);
		return TrackFormats.Probe(formats, track, stream, amigaDosSectors == spt, amigaDosSectors * 2 > spt && amigaDosSectors < spt, ibm, ibmWhole);
	}

	/// <summary>Assembles the tracks' sectors into a disk image.</summary>
	public static DiskImage Build(string path, string format, TrackRead[] tracks, int spt,
		long fileSize, Checksums fileSums, List<string> notes, IReadOnlyList<KeyValuePair<string, string>> facts, string missingTrack, FormatSearch formats, bool ibm = false, int heldCylinders = 0, int heldHeads = 1)
	{
		notes.AddRange(formats.DecoderErrors.Select(e => "track layout search: " + e));
		if (ibm)
			return BuildIbm(path, format, tracks, fileSize, fileSums, notes, facts, missingTrack, heldCylinders, heldHeads);
		// 80 cylinders, unless a track past them holds a sector whose header names it.
		int cylinders = 80;
		for (int t = tracks.Length - 1; t >= 160; t--)
			if (tracks[t] != null && tracks[t].Hits.Any(h => TrackRead.IsSector(h) && h.Track == t))
			{
				cylinders = t / 2 + 1;
				break;
			}
		if (cylinders > 80)
			notes.Add($"sectors found up to cylinder {cylinders - 1}, beyond the standard 80");
		var geometry = new DiskGeometry(cylinders, 2, spt);
		var sectors = new SectorRead[geometry.Blocks];
		for (int track = 0; track < cylinders * 2; track++)
			for (int i = 0; i < spt; i++)
			{
				int block = track * spt + i;
				sectors[block] = track < tracks.Length && tracks[track] != null ? Assemble(block, tracks[track]!, i) : new(block, SectorState.Missing, new byte[512], [], []);
			}
		for (int track = 0; track < cylinders * 2; track++)
			if (track >= tracks.Length || tracks[track] == null)
				notes.Add($"{missingTrack} cylinder {track / 2} side {track % 2}");

		return new(path, format, geometry, sectors, fileSize, fileSums, true, tracks.Where(x => x != null).Select(x => x!.Revolutions.Count).DefaultIfEmpty(0).Min(), notes, tracks, facts);
	}

	/// <summary>A sector's reads on the track, those whose header names this track first; with none, a read under a bad header stands in.</summary>
	public static SectorRead Assemble(int block, TrackRead track, int sector)
	{
		var all = track.Hits.Where(h => TrackRead.IsSector(h) && h.Sector == sector && h.Data.Length == 512).ToList();
		var primary = all.Where(h => h.Track == track.TrackNumber).ToList();
		var reads = primary.Count > 0 ? primary : all;
		if (reads.Count > 0)
			return FromReads(block, track, reads);

		var badHeaders = track.Hits.Where(h => !h.HeaderOk && h.Format == 0xFF && h.Sector == sector && h.Track == track.TrackNumber).ToList();
		return badHeaders.Count > 0 && track.HasSectors ? new(block, SectorState.HeaderChecksum, badHeaders[0].Data, [.. badHeaders.Select(h => h.Data)], [.. badHeaders.Select(h => Revolution(h, track) + " · header checksum wrong")])
			: new(block, SectorState.Missing, new byte[512], [], []);
	}

	private static SectorRead FromReads(int block, TrackRead track, List<SectorHit> reads)
	{
		var all = reads.Select(h => h.Data).ToList();
		var notes = reads.Select(h => Revolution(h, track) + " · " + (h.DataOk ? "good" : "data checksum wrong")).ToList();
		var good = reads.Where(h => h.DataOk).ToList();
		if (good.Count > 0)
		{
			var distinct = good.GroupBy(h => Convert.ToHexString(h.Data)).OrderByDescending(g => g.Count()).ToList();
			return new(block, distinct.Count == 1 ? SectorState.Good : SectorState.Unstable, distinct[0].First().Data, all, notes) { GoodReads = good.Count };
		}
		return new(block, SectorState.DataChecksum, reads[0].Data, all, notes);
	}

	private static string Revolution(SectorHit h, TrackRead track) =>
		h.Revolution < 0 ? "before the first index" :
		h.Revolution >= track.Revolutions.Count ? "after the last index" : $"revolution {h.Revolution + 1}";

	/// <summary>Reads a whole file while other programs may still have it open, even for writing.</summary>
	public static byte[] ReadShared(string file)
	{
		using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
		var bytes = new byte[stream.Length];
		stream.ReadExactly(bytes);
		return bytes;
	}

	public static byte[] Sha256(byte[] bytes) => System.Security.Cryptography.SHA256.HashData(bytes);
}
