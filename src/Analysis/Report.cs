using System.Linq;
using System.Text;
using System.Text.Json;
using MediaAnalyzer.Akai;
using MediaAnalyzer.Amiga.FileSystem;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Disks.Tracks;
using MediaAnalyzer.Fat;
using MediaAnalyzer.KnownDumps;
using MediaAnalyzer.Viruses.Bootblocks;
using MediaAnalyzer.Viruses.C64;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Analysis;

////	The findings as a report. The same findings go into a text file, an HTML one and a JSON
////	one, so that an examiner can keep a record of what the disk was, what it contained and
////	what was found in it. The CSV at the end is the file list on its own.

public static class Report
{
	////	The four checksums of the whole file and of the disk's data.

	public static IEnumerable<(string Which, string Hash)> Hashes(DiskImage d)
	{
		foreach ((string what, Checksums sums) in new (string, Checksums)[] { ("file", d.FileSums), ("data", d.DataSums) })
		{
			yield return ($"CRC32 {what}", sums.Crc32.ToString("X8"));
			yield return ($"MD5 {what}", Convert.ToHexString(sums.Md5));
			yield return ($"SHA-1 {what}", Convert.ToHexString(sums.Sha1));
			yield return ($"SHA-256 {what}", Convert.ToHexString(sums.Sha256));
		}
	}

	public static string HashText(Checksums sums) => $"CRC32 {sums.Crc32:X8} · SHA-1 {Convert.ToHexString(sums.Sha1)}";

	////	The sectors of a track that were not read, counted as zeros in its hash. Zero for a
	////	track that has no hash.

	public static int NotRead(DiskImage d, int c, int h) => d.TrackSums(c, h) == null
		? 0
		: Enumerable.Range(0, d.Geometry.Sectors(c, h)).Count(s
			=> d.Sectors[d.Geometry.Block(c, h, s)].State is SectorState.Missing
				or SectorState.NoSync or SectorState.DataMissing);

	public static string NotReadText(int n) => n == 0 ? ""
		: $"{n} sector{(n == 1 ? "" : "s")} not read, counted as zeros";

	private static string TrackName(DiskImage d, int c, int h) => d.IsCommodore
		? $"Track {c + 1}{(h == 1 ? ".5" : "")}"
		: $"Cylinder {c}, {(h == 1 ? "upper" : "lower")}";

	private sealed record Section(string Title, List<(string Name, string Value)> Lines);

	private sealed record FileLine(string Path, long Size, string Date, string Protection, string Virus, string Problems, string Blocks,
		int? Listed = null);

	private static List<Section> Build(DiskAnalysis a)
	{
		DiskImage d = a.Disk;
		DiskVolume v = a.Volume;
		DiskGeometry g = d.Geometry;
		List<Section> sections = new();
		void Add(string title, params (string, string)[] lines) => sections.Add(new Section(title, lines.ToList()));
		string Date(DateTime? at) => at?.ToString("yyyy-MM-dd HH:mm:ss") ?? "not set";

		List<(string Name, string Value)> disk = new()
		{
			("File", d.Path),
			("Format", $"{d.Format}, {d.FileSize:N0} bytes"),
		};

		////	A floppy has cylinders, sides and sectors; a partitioned disk has blocks, and
		////	its geometry is the hardware's to know.

		if (d.IsCommodore)
		{
			disk.Add(("Machine", CbmDrives.Machine(d.Commodore)));
			disk.Add(("Geometry", Cbm1541.GeometryText(g, d.Commodore)));
			disk.Add(("Disk ID", d.Facts.FirstOrDefault(f => f.Key == "Disk ID").Value ?? "–"));
			disk.AddRange(d.Facts.Where(f => f.Key is "Sides" or "Auto-boot").Select(f => (f.Key, f.Value)));
			disk.Add(("Sector errors", Cbm1541.ErrorsText(d.Sectors)));
		}
		else if (v is AkaiVolume akaiDisk && d.Akai != default)
		{
			disk.Add(("Geometry", $"{d.Sectors.Count / akaiDisk.SectorsPerBlock:N0} blocks of {akaiDisk.BlockBytes:N0} bytes"));
		}
		else
		{
			disk.Add(("Geometry", $"{g.Cylinders} cylinders, {g.Heads} sides, {g.SectorsPerTrack} sectors a track"));
		}

		disk.Add(("Reads", d.HasReadResults ? $"{d.ReadsPerTrack} per track" : "–"));
		disk.AddRange(Hashes(d));
		disk.Add(("Analysed", $"{a.AnalysedAt:yyyy-MM-dd HH:mm:ss} by SOLVONIA Media Analyzer {Infrastructure.AppVersion.Current}"));
		sections.Add(new Section("Disk", disk));

		List<(string Name, string Value)> known = new();
		if (a.KnownDumpsProblem is { } reason)
		{
			known.Add(("", reason));
		}
		else if (a.KnownDumps is { } db)
		{
			if (db.Matches.Count == 0)
			{
				known.Add(("", $"No match in {db.DatCount:N0} DAT file{(db.DatCount == 1 ? "" : "s")}"));
			}

			foreach (KnownDump dump in db.Matches)
			{
				known.Add((dump.Of, $"{dump.Game} · {dump.Rom}{(dump.Status is null ? "" : $" ({dump.Status})")} · {dump.Dat.Name}{(dump.Dat.Version.Length > 0 ? $" ({dump.Dat.Version})" : "")}"));
			}
		}
		else
		{
			known.Add(("", "No DAT files loaded"));
		}
		sections.Add(new Section("Known dumps", known));

		////	The disk itself, so the examiner has the familiar detail of the volume.

		if (v is FatVolume { HasFileSystem: true } fat)
		{
			Add("Contents",
				("Volume", fat.Name.Length > 0 ? fat.Name : "none"),
				("Filesystem", fat.FileSystemName),
				("Made for", fat.MadeFor),
				("OEM name", fat.Boot.OemName),
				("Serial", fat.SerialText ?? "none"),
				("Label written", Date(fat.LabelDate)),
				("Newest file", Date(fat.NewestEntry)),
				("Files", $"{fat.FileCount:N0} in {fat.DirectoryCount:N0} directories"),
				("Sectors", $"{fat.UsedBlocks:N0} used, {fat.FreeBlocks:N0} free"),
				("Clusters", $"{fat.Clusters:N0} of {fat.ClusterBytes:N0} bytes, {fat.FreeClusters:N0} free, {fat.BadClusters:N0} bad"),
				("Root directory", $"{fat.Boot.RootEntries} entries"),
				("FAT copies", fat.FatDifferences.Count > 0 ? $"{fat.Fats.Count}, differ in {fat.FatDifferences.Count} entries" : $"{fat.Fats.Count}, the same"),
				("Deleted files", $"{fat.DeletedFiles.Count}"));
		}
		else if (v is CbmVolume { HeaderReadable: true } cbm)
		{
			Add("Contents",
				("Disk name", cbm.ScreenName),
				("Filesystem", cbm.FileSystemName),

			////	A 1581 keeps its ID in the header, the other drives in the BAM.

				(cbm.Drive == CommodoreDrive.C1581 ? "ID in the header" : "ID in the BAM", cbm.ScreenIdText),
				("DOS type", $"{cbm.DosType}, version {cbm.DosVersion:X2}"),
				("Files", $"{cbm.FileCount:N0}"),
				("Blocks free", $"{cbm.BlocksFree}{(cbm.ExtendedBlocksFree > 0 ? $", {cbm.ExtendedBlocksFree} on tracks 36–40" : "")}"),
				("Deleted files", $"{cbm.DeletedFiles.Count}"));
		}
		else
		{
			if (v is PfsVolume { HasFileSystem: true } pfs)
			{
				Add("Contents",
					("Volume", pfs.Name),
					("Filesystem", pfs.FileSystemName),
					("Version", pfs.FormatVersion ?? "not kept"),
					("Formatted", Date(pfs.Created)),
					("Last changed", Date(pfs.Altered)),
					("Files", $"{pfs.FileCount:N0} in {pfs.DirectoryCount:N0} directories"),
					("Blocks", $"{pfs.UsedBlocks:N0} used, {pfs.FreeBlocks:N0} free"),

			////	The free counts the root block records against those the bitmaps give.

					("Free count", pfs.BlocksFree == pfs.BlocksFreeCounted && pfs.ReservedFree == pfs.ReservedFreeCounted
						? "as the bitmaps count"
						: $"root block {pfs.BlocksFree:N0}, bitmap {pfs.BlocksFreeCounted:N0}"),

					////	What was turned on at format time, by name rather than by bit.

					("Options", pfs.OptionsText),
					("Deleted files", $"{pfs.DeletedFiles.Count}"));
			}
			else if (v is SfsVolume { HasFileSystem: true } sfs)
			{
				Add("Contents",
					("Volume", sfs.Name),
					("Filesystem", sfs.FileSystemName),
					("Version", $"{sfs.Version}"),
					("Formatted", Date(sfs.Created)),
					("Files", $"{sfs.FileCount:N0} in {sfs.DirectoryCount:N0} directories"),
					("Blocks", $"{sfs.UsedBlocks:N0} used, {sfs.FreeBlocks:N0} free, of {sfs.BlockSize:N0} bytes"),
					("Free count", sfs.FreeRecorded == sfs.FreeCounted
						? "as the bitmap counts"
						: $"root {sfs.FreeRecorded:N0}, bitmap {sfs.FreeCounted:N0}"),
					("Unfinished write", sfs.UnfinishedWrite ? $"{sfs.UnfinishedBlocks.Count} blocks" : "none"),
					("Deleted files", $"{sfs.RecycledFiles.Count()} in the Recycled directory"));
			}
			else if (v is AkaiVolume { HasFileSystem: true } ak)
			{
				////	Only a floppy of the later samplers keeps a volume name; an S900 has one
				////	directory and no name for it.

				List<(string Name, string Value)> lines = new();
				if (ak.Kind == AkaiVolume.Layout.Floppy && ak.Family != "S900")
				{
					lines.Add(("Volume", ak.Name.Length > 0 ? ak.Name : "none"));
				}

				lines.Add(("Filesystem", ak.FileSystemName));
				if (ak.OsVersion is { } os)
				{
					lines.Add(("OS version", AkaiText.OsVersion(os)));
				}

				if (ak.HeaderChecksumOk is { } ok)
				{
					lines.Add(("Header checksum", ok ? "right" : "wrong"));
				}

				lines.Add(("Files", ak.Kind switch
				{
					AkaiVolume.Layout.Floppy => $"{ak.FileCount:N0}",
					AkaiVolume.Layout.DdPartition => $"{ak.FileCount:N0} takes",
					_ => $"{ak.FileCount:N0} in {ak.DirectoryCount:N0} volumes",
				}));
				lines.Add(("Blocks", $"{ak.UsedBlocks:N0} used, {ak.FreeBlocks:N0} free, {ak.BadCount:N0} bad, of {ak.BlockBytes:N0} bytes"));

				if (ak.Kind == AkaiVolume.Layout.DdPartition)
				{
					lines.Add(("Clusters", $"{ak.Clusters:N0} of 32 blocks"));
				}

				if (ak.Tags.Count > 0)
				{
					lines.Add(("Tags", string.Join(", ", ak.Tags)));
				}
				sections.Add(new Section("Contents", lines));
			}
			else if (v is FatVolume or CbmVolume or PfsVolume or SfsVolume or AkaiVolume)
			{
				////	A filesystem with nothing visible on it: still worth saying which.

				List<(string Name, string Value)> lines = new() { ("Filesystem", v.FileSystemName) };
				if (v is CbmVolume { HasFileSystem: true })
				{
					lines.Add(("Files", $"{v.FileCount:N0}"));
				}
				sections.Add(new Section("Contents", lines));
			}
			else if (a.Amiga is { IsDos: true } ami)
			{
				Add("Contents",
					("Volume", ami.Name),
					("Filesystem", ami.DosTypeName),
					("Formatted", Date(ami.Created)),
					("Last changed", Date(ami.Altered)),
					("Files", $"{ami.FileCount:N0} in {ami.DirectoryCount:N0} directories"),
					("Blocks", $"{ami.UsedBlocks:N0} used, {ami.FreeBlocks:N0} free"),
					("Deleted files", $"{ami.DeletedFiles.Count}"));
			}
			else
			{
				Add("Contents", ("Filesystem", "not a DOS disk"));
			}
		}

		////	What the boot block scanners said, what the boot code was seen to do, and what
		////	was found in the files and sectors.

		List<(string Name, string Value)> viruses = new();
		foreach (SourceVerdict verdict in a.Bootblock)
		{
			viruses.Add(("Bootblock, " + verdict.Source, (verdict.IsVirus ? "VIRUS: " : "") + verdict.Name));
		}

		if (a.Behaviour is { } behaviour)
		{
			viruses.Add(("Bootblock behaviour", behaviour.Summary));
			foreach (BootFinding finding in behaviour.Findings.Where(f => f.Kind != BootBehaviourKind.UsesHardware).OrderBy(f => f.Kind))
			{
				viruses.Add(("", BootBehaviour.KindName(finding.Kind) + ": " + finding.Text));
			}

			if (behaviour.NotRun is null)
			{
				viruses.Add(("Boot ends", behaviour.Ended));
			}

			if (behaviour.Hardware.Any())
			{
				viruses.Add(("Hardware used", string.Join(", ", behaviour.Hardware)));
			}
		}

		if (a.IsAmigaVolume)
		{
			viruses.Add(("Infected files", a.InfectedFiles is 0
				? "none"
				: string.Join(", ", a.Files.Values.Where(f => f.IsVirus).Select(f => f.Entry.Path))));
			viruses.Add(("Sectors changed by a virus", a.SectorViruses.Count is 0
				? "none"
				: string.Join(", ", a.SectorViruses.Select(kv => $"{kv.Key} ({kv.Value})"))));
		}
		else if (a.Volume is CbmVolume cbmDisk)
		{
			viruses.Add(("Checked by", "C64 viruses: " + string.Join(", ", C64Viruses.Known.Select(virus => virus.Name))));
			viruses.Add(("Infected files", a.InfectedFiles is 0
				? "none"
				: string.Join(", ", a.Files.Values.Where(f => f.IsVirus).Select(f
					=> $"\"{Shown(f.Entry)}\" ({string.Join(", ", f.Sources.Where(s => s.IsVirus).Select(s => s.Shown).Distinct())})"))));
			viruses.Add(("Sectors holding a virus", a.SectorViruses.Count is 0
				? "none"
				: string.Join("; ", a.SectorViruses.GroupBy(kv => kv.Value).Select(grp
					=> $"{grp.Key}: {string.Join(", ", grp.Select(kv => cbmDisk.Ts(kv.Key)))}"))));
		}

		////	Anything the disk itself is too damaged for a check to finish on, said
		////	plainly rather than left out, since the examiner is meant to know what
		////	was and was not examined.

		foreach (string note in a.Unchecked)
		{
			viruses.Add(("Not checked", note.StartsWith("not checked: ", StringComparison.Ordinal)
				? note["not checked: ".Length..] : note));
		}
		sections.Add(new Section("Viruses", viruses));

		////	What the drive said about the tracks: every track it had an opinion about, and if
		////	it had nothing to say about any, that very thing.

		List<(string Name, string Value)> marks = new();
		for (int c = 0; c < 83; c++)
		{
			for (int h = 0; h < 2; h++)
			{
				if (a.Marks[c, h].State is TrackState.Error or TrackState.BlockChecksum or TrackState.Unstable)
				{
					marks.Add((TrackName(d, c, h), $"{a.Marks[c, h].Symbol} {a.Marks[c, h].Meaning}"));
				}
			}
		}
		if (marks.Count == 0)
		{
			marks.Add(("", "No track shows an error"));
		}
		sections.Add(new Section("Tracks", marks));

		////	Checksums by track, with the raw read's hash and that of the format's own
		////	layout of the track where there are any.

		List<(string Name, string Value)> tracks = new();
		for (int c = 0; c < Math.Min(g.Cylinders, 83); c++)
		{
			for (int h = 0; h < 2; h++)
			{
				if (d.TrackSums(c, h) is { } sums)
				{
					tracks.Add((TrackName(d, c, h), NotRead(d, c, h) is var miss and > 0 ? HashText(sums) + " · " + NotReadText(miss) : HashText(sums)));
				}

				if (d.Track(c, h) is { Sha256: { Length: > 0 } } raw)
				{
					tracks.Add((d.TrackSums(c, h) is null ? TrackName(d, c, h) : "", "Raw: SHA-256 " + Convert.ToHexString(raw.Sha256)));
				}

				if (!d.IsCommodore && a.Layout(c, h) is { } amiga && amiga.Data is { Length: > 0 })
				{
					tracks.Add((d.TrackSums(c, h) is null ? TrackName(d, c, h) : "", amiga.Name + ": " + HashText(Checksums.Of(amiga.Data))));
				}
			}
		}
		if (tracks.Count > 0)
		{
			Add("Track hashes", tracks.ToArray());
		}

		string unit = v is FatVolume ? "Sector" : "Block";
		Add("Problems", v.Problems.Select(p => (
			p.Block is int block ? (v is CbmVolume cd ? $"Track {cd.Ts(block)}" : v is AkaiVolume ak ? $"Block {ak.BlockOf(block)}" : $"{unit} {block}") : "",
			p.Text)).DefaultIfEmpty(("", "None found")).ToArray());
		return sections;
	}

	////	The text for a .txt file.

	public static string Text(DiskAnalysis a)
	{
		StringBuilder text = new();
		foreach (Section section in Build(a))
		{
			text.AppendLine(section.Title.ToUpperInvariant());
			foreach ((string name, string value) in section.Lines)
			{
				text.AppendLine(name.Length == 0 ? "  " + U(value) : $"  {name}: {U(value)}");
			}
			text.AppendLine();
		}
		text.AppendLine("FILES");
		foreach (FileLine f in Files(a))
		{
			text.AppendLine(f.Listed is { } tag
				? $"  {tag,-5}{U(f.Path)}  {f.Protection}  {f.Size:N0} bytes{(f.Date.Length > 0 ? "  " + f.Date : "")}  {f.Virus}{(f.Problems.Length > 0 ? "  " + f.Problems : "")}"
				: $"  {U(f.Path)}  {f.Size:N0} bytes  {f.Date}  {f.Protection}  {f.Virus}{(f.Problems.Length > 0 ? "  " + f.Problems : "")}");
		}
		return text.ToString();
	}

	////	An HTML file: the same sections as tables, with the disk's own name at the head.

	public static string Html(DiskAnalysis a)
	{
		static string E(string s) => System.Net.WebUtility.HtmlEncode(s);
		StringBuilder h = new StringBuilder("<!doctype html><html><head><meta charset=\"utf-8\"><title>")
			.Append(E(a.Disk.Name)).Append("</title>")
			.Append("<style>body{font-family:Segoe UI,sans-serif;margin:2em;color:#222}h1{font-size:1.4em}h2{font-size:1.1em;margin-top:1.6em}")
			.Append("table{border-collapse:collapse}td,th{padding:3px 10px;border-bottom:1px solid #ddd;text-align:left;vertical-align:top}")
			.Append("td:first-child{color:#666;white-space:nowrap}.mono{font-family:Consolas,monospace}</style></head><body>")
			.Append("<h1>").Append(E(a.Disk.Name)).Append("</h1>");
		foreach (Section section in Build(a))
		{
			h.Append("<h2>").Append(E(section.Title)).Append("</h2><table>");
			foreach ((string name, string value) in section.Lines)
			{
				h.Append("<tr><td>").Append(E(name)).Append("</td><td>").Append(H(value)).Append("</td></tr>");
			}
			h.Append("</table>");
		}
		bool dir = a.Volume is CbmVolume;
		h.Append(dir
			? "<h2>Files</h2><table><tr><th>Blocks</th><th>Name</th><th>Type</th><th>Size</th><th>Date</th><th>Virus</th><th>Problems</th></tr>"
			: "<h2>Files</h2><table><tr><th>Path</th><th>Size</th><th>Date</th><th>" + TypeColumn(a) + "</th><th>Virus</th><th>Problems</th></tr>");
		foreach (FileLine f in Files(a))
		{
			h.Append(dir
				? $"<tr><td>{f.Listed}</td><td class=\"mono\">{H(f.Path)}</td><td class=\"mono\">{E(f.Protection)}</td><td>{f.Size:N0}</td><td>{E(f.Date)}</td><td>{E(f.Virus)}</td><td>{E(f.Problems)}</td></tr>"
				: $"<tr><td class=\"mono\">{H(f.Path)}</td><td>{f.Size:N0}</td><td>{E(f.Date)}</td><td class=\"mono\">{E(f.Protection)}</td><td>{E(f.Virus)}</td><td>{E(f.Problems)}</td></tr>");
		}
		return h.Append("</table></body></html>").ToString();
	}

	////	The whole analysis as JSON, for anything that wants to read it: the sections by
	////	name, with the files and the tracks keyed from zero.

	public static string Json(DiskAnalysis a)
	{
		object? hash(Checksums? sums) => sums is null ? null
			: new { crc32 = sums.Crc32.ToString("X8"), md5 = Convert.ToHexString(sums.Md5), sha1 = Convert.ToHexString(sums.Sha1), sha256 = Convert.ToHexString(sums.Sha256) };
		return JsonSerializer.Serialize(new
		{
			sections = Build(a).ToDictionary(s => s.Title, s => s.Lines.Select(l => new { name = l.Name, value = U(l.Value) }).ToList()),
			files = Files(a).Select(f => new { path = U(f.Path), size = f.Size, date = f.Date, protection = f.Protection, virus = f.Virus, problems = f.Problems, blocks = f.Blocks, listed = f.Listed }).ToList(),
			tracks = Enumerable.Range(0, 83).SelectMany(c => new[] { 0, 1 }.Select(h => new
			{
				cylinder = c,
				head = h == 1 ? "upper" : "lower",
				symbol = a.Marks[c, h].Symbol.ToString(),
				meaning = a.Marks[c, h].Meaning,
				hash = hash(a.Disk.TrackSums(c, h)),
				notRead = NotRead(a.Disk, c, h),
				raw = a.Disk.Track(c, h) is { Sha256.Length: > 0 } rt ? Convert.ToHexString(rt.Sha256) : null,
				format = a.Disk.IsCommodore ? null : a.Layout(c, h) is { Data.Length: > 0 } fmt ? hash(Checksums.Of(fmt.Data)) : null,
			})).ToList(),
		}, new JsonSerializerOptions { WriteIndented = true });
	}

	////	The file list as CSV, to sit beside the other two.

	public static string Q(string s) => s.Contains(',') || s.Contains('"') || s.Contains('\n')
		? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

	public static string Csv(DiskAnalysis a)
	{
		bool cbm = a.Volume is CbmVolume;
		StringBuilder csv = new(cbm
			? "Listed,Name,Type,Size,Date,Virus,Problems,Sectors\r\n"
			: "Path,Size,Date," + TypeColumn(a) + ",Virus,Problems,Blocks\r\n");
		foreach (FileLine f in Files(a))
		{
			if (cbm)
			{
				csv.Append(f.Listed).Append(',').Append(Q(U(f.Path))).Append(',').Append(Q(f.Protection)).Append(',')
					.Append(f.Size).Append(',').Append(Q(f.Date)).Append(',').Append(Q(f.Virus)).Append(',')
					.Append(Q(f.Problems)).Append(',').Append(Q(f.Blocks)).Append("\r\n");
			}
			else
			{
				csv.Append(Q(U(f.Path))).Append(',').Append(f.Size).Append(',').Append(Q(f.Date)).Append(',')
					.Append(Q(f.Protection)).Append(',').Append(Q(f.Virus)).Append(',')
					.Append(Q(f.Problems)).Append(',').Append(Q(f.Blocks)).Append("\r\n");
			}
		}
		return csv.ToString();
	}

	private static string Shown(DiskEntry e) => e.ScreenName ?? e.Name;

	////	Screen codes to plain text, for anything a person reads.

	private static string U(string s) => Petscii.ScreenToUnicode(s);

	////	A value as HTML, with screen codes shown in the colours they carry.

	public static string H(string s)
	{
		static string Css(int rgb) => $"#{rgb:X6}";
		StringBuilder h = new("<span style=\"white-space:pre-wrap\">");
		(ScreenMachine c, int i)? colours = null;
		string? shown = null;
		foreach (char ch in s)
		{
			if (ch == '\uE420')
			{
				colours = null;
			}
			else if (Petscii.ColourOf(ch) is { } o)
			{
				colours = o;
			}
			if (!Petscii.IsMark(ch))
			{
				bool screen = Petscii.IsScreen(ch) && ch >= '\uE200';
				string? want = ch == '\n' ? shown
					: colours is { } kv ? screen
						? Css(CbmColours.Background(kv.c)) + ";" + Css(CbmColours.Rgb(kv.c, kv.i))
						: Css(CbmColours.Rgb(kv.c, kv.i)) + ";" + Css(CbmColours.Background(kv.c))
					: screen ? "#FFFFFF;#222222" : null;
				if (want != shown)
				{
					if (shown is not null)
					{
						h.Append("</span>");
					}

					if (want is not null)
					{
						h.Append("<span style=\"color:").Append(want[..7]).Append(";background:").Append(want[8..]).Append("\">");
					}

					shown = want;
				}
				h.Append(ch == '\n' ? "<br>" : System.Net.WebUtility.HtmlEncode(U(ch.ToString())));
			}
		}
		if (shown is not null)
		{
			h.Append("</span>");
		}
		return h.Append("</span>").ToString();
	}

	////	The volume's own file list as the rows above: one row a file, with its size, its
	////	protection and what the scanners found in it. Commodore names keep their quotes
	////	and the directory's block count, so listings read the way people expect.

	private static IEnumerable<FileLine> Files(DiskAnalysis a)
	{
		DiskVolume v = a.Volume;
		if (v is CbmVolume cd)
		{
			return cd.AllEntries.Select(e => new FileLine("\"" + Shown(e) + "\"", e.Size,
				e.Date?.ToString("yyyy-MM-dd HH:mm") ?? "", e.ProtectionText, Virus(a, e),
				string.Join("; ", e.Problems), string.Join(" ",
				new[] { e.HeaderBlock }.Concat(e.ExtensionBlocks).Concat(e.DataBlocks).Select(cd.Ts)),
				cd.FileOf(e).DirectoryBlocks));
		}

		return a.Volume.AllEntries.Where(e => e.Type == EntryType.File).OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase).Select(e => new FileLine(
			e.Path,
			e.Size,
			e.Date?.ToString("yyyy-MM-dd HH:mm:ss") ?? "",
			e.ProtectionText,
			Virus(a, e),
			string.Join("; ", e.Problems),
			string.Join(" ", a.Volume is AkaiVolume ak ? e.DataBlocks.Select(ak.BlockOf).Distinct()
				: new[] { e.HeaderBlock }.Concat(e.ExtensionBlocks).Concat(e.DataBlocks))));
	}

	private static string TypeColumn(DiskAnalysis a) => a.Volume is AkaiVolume ? "Type" : "Protection";

	////	What the scanners that looked at an entry said: the ones that found a virus by
	////	name, "clean" when none did, and "not checked" when none looked.

	private static string Virus(DiskAnalysis a, DiskEntry e)
	{
		return a.Files.TryGetValue(e, out FileVerdict? file) && file.Sources.Count > 0
			? file.IsVirus ? string.Join("; ", file.Sources.Where(s => s.IsVirus).Select(s => s.Source + ": " + s.Shown)) : "clean"
			: "not checked";
	}
}
