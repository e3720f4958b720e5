using MediaAnalyzer.Disks;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Volumes;
using MediaAnalyzer.KnownDumps;
using MediaAnalyzer.Amiga.FileSystem;
using MediaAnalyzer.Fat;
using MediaAnalyzer.Emulation.M6502;
using MediaAnalyzer.Viruses.Bootblocks;
using MediaAnalyzer.Viruses.Xfd;
using MediaAnalyzer.Viruses.Xvs;
using MediaAnalyzer.Viruses.C64;

namespace MediaAnalyzer.Analysis;

public sealed class DiskAnalysis
{
    public const int GridCylinders = 83;
    public const string C64Source = "C64 viruses";

    public DiskImage Disk { get; }
    /// <summary>Any volume MediaAnalyzer reads - AmigaDOS, MSDOS, Akai or Commodore.</summary>
    public DiskVolume Volume { get; }
    /// <summary>The analysed volume as an AmigaDOS volume, or none for a disk that is
    /// not one - MSDOS, Akai or Commodore.</summary>
    public AmigaVolume? Amiga => Volume as AmigaVolume;
    /// <summary>Whether the analysed volume reads as an AmigaDOS volume, for the parts
    /// of the analysis only it has - partitions, root block, bootblock, data checksums.
    /// True for AmigaDOS, PFS and SFS volumes; an MSDOS, Akai or Commodore volume is false.</summary>
    public bool IsAmigaVolume => Volume is AmigaVolume or PfsVolume or SfsVolume;
    /// <summary>
    /// What the bootblock does when it runs - which the bootblock database cannot answer.
    /// Run only where the disk has a bootblock, and never an exception past it: a bootblock
    /// that would not run is something MediaAnalyzer could not run, not a reason to lose its list.
    /// </summary>
    public BootBehaviour? Behaviour { get; private set; }
    /// <summary>
    /// What the DAT files say of the disk's files and data, or null where they were not
    /// compared.
    /// </summary>
    public DumpMatches? KnownDumps { get; private set; }

    /// <summary>
    /// Why the files were not compared with the DAT files, said once for the whole volume -
    /// or null when they were, or when there was nothing to compare them with.
    /// </summary>
    public string? KnownDumpsProblem { get; private set; }

    private DiskAnalysis(DiskImage disk, DiskVolume volume)
    {
        Disk = disk;
        Volume = volume;
    }

    /// <summary>
    /// The analyser's conclusions about the disk, drawn once everything else is read.
    /// </summary>
    public Evaluation? Evaluation { get; private set; }

    public IReadOnlyList<SourceVerdict> Bootblock { get; private set; } = Array.Empty<SourceVerdict>();

    public Dictionary<DiskEntry, FileVerdict> Files { get; } = new Dictionary<DiskEntry, FileVerdict>();

    public Dictionary<int, string> SectorViruses { get; } = new Dictionary<int, string>();

    public List<string> Unchecked { get; } = new List<string>();

    public DateTime AnalysedAt { get; } = DateTime.Now;

    public bool BootblockIsVirus => Bootblock.Any(v => v.IsVirus);
    public int InfectedFiles => Files.Values.Count(f => f.IsVirus);

    public static DiskAnalysis Run(
        DiskImage disk,
        VirusChecker? viruses = null,
        DatLibrary? dats = null,
        IProgress<(string stage, double percent)>? progress = null,
        CancellationToken cancel = default)
    {
        progress?.Report(("Reading the filesystem", 5));
        var analysis = new DiskAnalysis(disk, ReadVolume(disk));
        cancel.ThrowIfCancellationRequested();
        analysis.CheckViruses(viruses, progress, cancel);
        analysis.RunBootblock(progress);
        cancel.ThrowIfCancellationRequested();
        analysis.MatchDats(dats, progress, cancel);
        analysis.Writes = WriteSignature.Of(disk);
        analysis.MarkTracks();
        analysis.Evaluation = Evaluation.Of(analysis);
        progress?.Report(("Done", 100));
        return analysis;
    }

    private static DiskVolume ReadVolume(DiskImage disk)
    {
        if (disk.IsCommodore) return global::MediaAnalyzer.Disks.Cbm.CbmVolume.Analyse(disk);
        if (Akai.AkaiVolume.IsAkai(disk)) return Akai.AkaiVolume.Analyse(disk);
        if (disk.IsHardDisk || HoldsAmigaBlocks(disk.Geometry))
        {
            if (PfsVolume.IsPfs(disk)) return PfsVolume.Analyse(disk);
            if (SfsVolume.IsSfs(disk)) return SfsVolume.Analyse(disk);
            // A disk of Amiga blocks that does not begin with an AmigaDOS bootblock
            // and reads as FAT is an MSDOS one.
            if (!disk.IsHardDisk && disk.Sectors.Count > 0 && !disk.Block(0).StartsWith("DOS"u8)
                && FatVolume.IsFat(disk)) return FatVolume.Analyse(disk);
            return AmigaVolume.Analyse(disk);
        }
        return FatVolume.Analyse(disk);
    }

    /// <summary>
    /// Whether the disk is laid out in Amiga blocks - 512-byte sectors of one fixed size.
    /// </summary>
    private static bool HoldsAmigaBlocks(DiskGeometry geometry)
        => geometry.Blocks > 0 && geometry.SectorSize == 512
            && geometry.BlockSizes == null;

    /// <summary>
    /// Whether the disk has the two bootblock sectors at all - blocks 0 and 1 - which a
    /// disk too small for them does not, on an Amiga volume that is not a hard disk.
    /// </summary>
    public bool HasBootblock => IsAmigaVolume && !Disk.IsHardDisk && Disk.Sectors.Count >= 2;

    private void RunBootblock(IProgress<(string, double)>? progress)
    {
        if (!HasBootblock) return;
        progress?.Report(("Running the bootblock", 88));
        byte[] adf = Disk.ToAdf();
        try
        {
            byte[] bootblock = adf[..1024];
            Behaviour = BootBehaviour.Of(bootblock, adf, Disk.Geometry.Cylinders * Disk.Geometry.Heads);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Serilog.Log.Error(error, "The bootblock of {Path} could not be run", Disk.Path);
            Behaviour = BootBehaviour.Failed(error.Message);
        }
    }

    private void MatchDats(DatLibrary? dats, IProgress<(string, double)>? progress, CancellationToken cancel)
    {
        if (dats == null) return;
        if (dats.Problem is { } wrong) { KnownDumpsProblem = wrong; return; }
        if (dats.Dats.Count == 0) return;
        progress?.Report(("Comparing with the DAT files", 92));
        try
        {
            KnownDumps = dats.Match(Disk.FileSums, Disk.DataSums, cancel);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or DatFormatException)
        {
            KnownDumpsProblem = "the DAT files could not be read: " + error.Message;
        }
    }

    private void CheckViruses(VirusChecker? viruses, IProgress<(string, double)>? progress, CancellationToken cancel)
    {
        // A Commodore volume is checked against the C64 viruses MediaAnalyzer knows,
        // in its files and in the sectors no file owns.
        if (Volume is CbmVolume cbm) { CheckC64(cbm, progress, cancel); return; }
        if (!IsAmigaVolume)
        {
            // An MSDOS or Akai disk is not what the virus sources match; one entry
            // says so.
            Unchecked.Add("not checked: the virus sources are for Amiga disks");
            return;
        }

        var xvs = viruses?.Xvs;
        var db = viruses?.AdfWorkshop;
        var xfd = viruses?.Xfd;
        if (xvs == null) Unchecked.Add("xvs.library: " + (viruses?.XvsStatus ?? "not chosen"));
        if (db == null) Unchecked.Add("ADF-Workshop: " + (viruses?.AdfWorkshopStatus ?? "not chosen"));
        if (viruses?.BootX == null) Unchecked.Add("BootX: " + (viruses?.BootXStatus ?? "not chosen"));
        if (viruses != null && xfd == null) Unchecked.Add("xfdmaster.library: " + viruses.XfdStatus);

        progress?.Report(("Checking the bootblock", 10));
        byte[] boot = Bootblock1024();
        Bootblock = BootblockVerdicts(viruses, boot);

        // xvs checks every block of the volume as a sector of its own.
        if (xvs is not null)
        {
            int total = Amiga?.FileSystemBlocks ?? Disk.Sectors.Count;
            for (int block = 0; block < total; block++)
            {
                if (block % 64 == 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    progress?.Report(($"Checking sector {block:N0} of {total:N0}", 10 + 40.0 * block / total));
                }

                XvsSectorResult result = xvs.CheckSector(Disk.Block(block).ToArray(), (uint)block);
                if (result.IsVirus) SectorViruses[block] = $"{result.Name} ({result.Type})";
            }
        }

        var files = Volume.AllEntries.Where(e => e.Type == EntryType.File).ToList();
        for (int index = 0; index < files.Count; index++)
        {
            cancel.ThrowIfCancellationRequested();
            var entry = files[index];
            progress?.Report(($"Checking {entry.Path}", 50 + 50.0 * index / Math.Max(1, files.Count)));

            byte[] file = Volume.ReadFile(entry);
            var sources = new List<SourceVerdict>();
            Check(file, null, ref xvs, ref db, sources);

            XfdExpansion? expansion = null;
            if (xfd is not null)
            {
                expansion = xfd.Expand(file);
                foreach (var part in expansion.Parts)
                    Check(part.Data, part.Inside, ref xvs, ref db, sources);
            }

            Files[entry] = new FileVerdict(entry, sources, expansion);
        }
    }

    private void CheckC64(CbmVolume cbm, IProgress<(string, double)>? progress, CancellationToken cancel)
    {
        progress?.Report(("Checking the files for C64 viruses", 10));
        var files = cbm.AllEntries.Where(e => e.Type == EntryType.File).ToList();
        // Each file is read, checked and unpacked with the M6502 engine in parallel.
        var verdicts = new FileVerdict?[files.Count];
        int done = 0;
        Parallel.For(0, files.Count,
            new ParallelOptions { CancellationToken = cancel },
            i =>
            {
                byte[] file = cbm.ReadFile(files[i]);
                var sources = new List<SourceVerdict>
                {
                    // A C64 file is MediaAnalyzer's to check against its own catalogue
                    // of viruses, and to unpack with the M6502 engine when it is packed,
                    // so the virus in it is there.
                    C64Verdict(file, null),
                };

                var unpacked = C64Unpacker.Run(file, cancel);
                if (unpacked is not null)
                    for (int n = 0; n < unpacked.Steps.Count; n++)
                        sources.Add(C64Verdict(unpacked.Steps[n].Prg, $"in step {n + 1} of unpacking"));

                verdicts[i] = new FileVerdict(files[i], sources, null);
                progress?.Report(($"Checking the files for C64 viruses", 10 + 80.0 * Interlocked.Increment(ref done) / files.Count));
            });
        cancel.ThrowIfCancellationRequested();
        foreach (var verdict in verdicts) Files[verdict!.Entry] = verdict;

        // Then the sectors no file owns or claims.
        progress?.Report(("Checking the sectors no file owns", 90));

        // Bounded: a chain of sectors is followed only as far as the longest virus,
        // and never round a loop.
        int longest = C64Viruses.Known.Max(v => v.Length);
        for (int sector = 0; sector < cbm.Blocks.Length; sector++)
        {
            if (!Unowned(sector) || SectorViruses.ContainsKey(sector)) continue;
            var (bytes, starts) = Program(sector);
            var found = C64Viruses.Find(bytes);
            if (found is null) continue;
            // Only the sectors the virus fills are reported.
            foreach (int start in starts.Take((found.Length + 254 - 1) / 254))
                SectorViruses[start] = found.Name + ", in sectors no file owns";
        }

        bool Unowned(int sector)
            => cbm.Roles[sector] == default && cbm.Blocks[sector].Claims.Count == 0 && cbm.Readable(sector);

        (byte[] Bytes, List<int> Starts) Program(int first)
        {
            var bytes = new List<byte>();
            var starts = new List<int>();
            int sector = first;
            while (bytes.Count < longest && cbm.Readable(sector) && !starts.Contains(sector))
            {
                starts.Add(sector);
                ReadOnlySpan<byte> block = Disk.Block(sector);
                var (track, next) = cbm.Link(sector);
                if (track == 0)
                {
                    bytes.AddRange(block.Slice(2, Math.Max(0, Math.Min(next, 255) - 1)));
                    break;
                }
                bytes.AddRange(block.Slice(2, 254));
                if (!cbm.Holds(track, next)) break;
                sector = cbm.Block(track, next);
            }
            return (bytes.ToArray(), starts);
        }
    }

    // One file's verdict against the C64 viruses MediaAnalyzer knows.
    private static SourceVerdict C64Verdict(byte[] bytes, string? inside)
    {
        var virus = C64Viruses.Find(bytes);
        return virus is null
            ? new SourceVerdict("C64 viruses", "no known virus", false, "", inside)
            : new SourceVerdict("C64 viruses", virus.Name, true, "", inside);
    }

    public static List<SourceVerdict> BootblockVerdicts(VirusChecker? viruses, byte[] boot)
    {
        var list = new List<SourceVerdict>();
        var xvs = viruses?.Xvs;
        if (xvs is not null)
        {
            var result = xvs.CheckBootblock(boot);
            list.Add(new SourceVerdict(
                "xvs", result.Name, result.IsVirus,
                result.Type.ToString()));
        }

        var db = viruses?.AdfWorkshop;
        // Both databases name those bytes: what the ABR believes a virus to be, and
        // what ADF-Workshop's .BootBlocks says is known - a virus, or a boot routine
        // that is not one.
        var abr = db?.Abr;
        if (abr is not null)
        {
            var found = abr.Match(boot);
            list.Add(found.Count == 0
                ? new SourceVerdict("ABR", "Not in the database", false)
                : new SourceVerdict("ABR", string.Join(" · ", found.Select(e => e.Name)),
                    found.Any(e => e.IsVirus), string.Join(" · ", found.Select(e => e.Type))));
        }

        if (db != null && db.Bootblocks.Count > 0)
        {
            var found = db.MatchBootblock(boot);
            list.Add(found.Count == 0
                ? new SourceVerdict("ADF-Workshop", "Not in the database", false)
                : new SourceVerdict("ADF-Workshop", string.Join(" · ", found.Select(x => x.Entry.Name)),
                    found.Any(x => x.Entry.IsVirus), string.Join(" · ", found.Select(x => x.Entry.Category))));
        }

        // BootX's own list of bootblocks, the Brain ones among them.
        var bootx = viruses?.BootX;
        if (bootx is { Patterns.Count: > 0 } or { BrainBootblocks.Count: > 0 })
        {
            var found = bootx.Find(boot);
            list.Add(found is null
                ? new SourceVerdict("BootX", "Not in the database", false)
                : new SourceVerdict("BootX", found.Kind == "Brain" ? found.Name + " (Brain)" : found.Name, found.IsVirus, found.Kind));
        }

        return list;
    }

    /// <summary>The first 1024 bytes of the disk - the bootblock.</summary>
    public byte[] Bootblock1024()
    {
        var result = new byte[1024];
        for (int i = 0; i < 2 && i < Disk.Sectors.Count; i++)
        {
            var block = Disk.Block(i);
            block[..Math.Min(512, block.Length)].CopyTo(result.AsSpan(i * 512));
        }
        return result;
    }

    /// <summary>One mark per track - the grid.</summary>
    public TrackMark[,] Marks { get; } = new TrackMark[GridCylinders, 2];

    /// <summary>
    /// What the image keeps of how the tracks were written and how they measure up to
    /// each other. Null where the image keeps nothing of it.
    /// </summary>
    public WriteSignature? Writes { get; private set; }

    /// <summary>The writes' own considerations, where <see cref="Writes"/> is set.</summary>
    public TrackMark[,]? WriteMarks { get; private set; }

    private void MarkTracks()
    {
        var g = Disk.Geometry;
        bool boot = BootblockIsVirus;
        for (int cyl = 0; cyl < GridCylinders; cyl++)
            for (int head = 0; head < 2; head++)
                Marks[cyl, head] = Disk.IsCommodore ? CbmMark(cyl, head) : Mark(cyl, head, g, boot);

        var writes = Writes;
        if (writes is not null)
        {
            WriteMarks = new TrackMark[GridCylinders, 2];
            for (int cyl = 0; cyl < GridCylinders; cyl++)
                for (int head = 0; head < 2; head++)
                {
                    int track = cyl * 2 + head;
                    WriteMarks[cyl, head] = Disk.Track(cyl, head) is null ? new TrackMark('-', TrackState.NotInImage, "Not in the image")
                        : writes.Deviation(track) is { } offset
                            ? Math.Abs(offset) > 1
                                ? new TrackMark('W', TrackState.Error, $"Written on its own: {offset:+0.00;-0.00} ms from its side")
                                : new TrackMark('0', TrackState.Good, $"Written with the rest: {offset:+0.00;-0.00} ms")
                            : new TrackMark(' ', TrackState.NotRecorded, "–");
                }
        }

        if (Disk.Tracks.Count == 0) return;
        StabilityMarks = new TrackMark[GridCylinders, 2];
        for (int cyl = 0; cyl < GridCylinders; cyl++)
            for (int head = 0; head < 2; head++)
                StabilityMarks[cyl, head] = Stability(cyl, head);
    }

    /// <summary>
    /// The second grid, set where the image carries the tracks as they were read.
    /// Null where it does not.
    /// </summary>
    public TrackMark[,]? StabilityMarks { get; private set; }

    /// <summary>
    /// Whether the reads of one track agree with each other - a track read more than
    /// once whose sectors came back different is unstable.
    /// </summary>
    private TrackMark Stability(int cyl, int head)
    {
        var track = Disk.Track(cyl, head);
        if (track is null) return new TrackMark('-', TrackState.NotInImage, "Not in the image");
        // A Commodore image records one side; a track the drive has no sector on is
        // not recorded.
        if (Disk.IsCommodore)
        {
            if (head == 1 || !Disk.Geometry.Holds(cyl, 0)) return new TrackMark(' ', TrackState.NotRecorded, "–");
        }

        // A track with no sector in it is named by its format where the analysis
        // recognised one.
        if (!track.HasSectors)
        {
            return Named(cyl, head) is { } known ? known : new TrackMark('2', TrackState.Error, "No sync found");
        }

        var geometry = Disk.Geometry;
        if (geometry.Holds(cyl, head))
            for (int s = 0; s < geometry.Sectors(cyl, head); s++)
            {
                var reads = Disk.Sectors[geometry.Block(cyl, head, s)].Reads;
                if (reads.Count > 1 && reads.Any(r => !r.AsSpan().SequenceEqual(reads[0])))
                    return new TrackMark('U', TrackState.Unstable, "Differs between reads");
            }
        return new TrackMark('0', TrackState.Good, "Track good");
    }

    /// <summary>
    /// The format the analysis recognised on a track. Null off the image or where no
    /// format was recognised.
    /// </summary>
    public MediaAnalyzer.Disks.Tracks.TrackFormat? Layout(int cyl, int head)
        => Disk.Track(cyl, head)?.Formats.FirstOrDefault();

    /// <summary>
    /// A track the analysis recognised a complete format on that is not AmigaDOS, marked
    /// with the format's own name - or none where there is no such format.
    /// </summary>
    public TrackMark? Named(int cyl, int head)
        => Layout(cyl, head) is { Complete: true } format && !format.OnAmigaDos
            ? new TrackMark('N', TrackState.NonDos, format.Name)
            : null;

    /// <summary>
    /// Every track marked with a format no file system reads, in disk order.
    /// </summary>
    public IEnumerable<(int Cylinder, int Head)> NamedTracks
        => Enumerable.Range(0, GridCylinders).SelectMany(c => new[] { (c, 0), (c, 1) })
            .Where(t => Marks[t.Item1, t.Item2].State == TrackState.NonDos);

    private TrackMark CbmMark(int cyl, int head)
    {
        var absent = new TrackMark('-', TrackState.NotInImage, "Not in the image");
        if (cyl >= (Disk.Commodore == CommodoreDrive.C1541 ? 42 : Disk.Geometry.Cylinders)) return absent;
        // The image holds one side of the disk; a track the drive has no sector on
        // is marked by what was found on it, if anything.
        if (head == 1 || !Disk.Geometry.Holds(cyl, 0))
        {
            if (Disk.Track(cyl, head) is not { } unrecorded) return absent;
            var sectorTracks = unrecorded.Hits.Where(TrackRead.IsSector).Select(s => s.Track).Distinct().Order().ToList();
            if (sectorTracks.Count > 0) return new TrackMark('S', TrackState.NonDos, "Sectors of track " +
                string.Join(", ", sectorTracks));
            return head == 1
                ? new TrackMark(' ', TrackState.NotRecorded, "Nothing found")
                : new TrackMark('2', TrackState.Error, unrecorded.Syncs == 0 ? "No sync found" : "No sector found");
        }

        if (Disk.IsSideB && Disk.Track(cyl, 0) == null) return absent;

        var g = Disk.Geometry;
        if (Enumerable.Range(0, g.Sectors(cyl, 0)).Any(s => SectorViruses.ContainsKey(g.Block(cyl, 0, s))))
            return new TrackMark('V', TrackState.Virus, "Virus");

        var sectors = Enumerable.Range(0, g.Sectors(cyl, 0)).Select(s => Disk.Sectors[g.Block(cyl, 0, s)]).ToList();
        var states = sectors.Select(s => s.State).ToList();
        if (states.Contains(SectorState.NoSync) || states.All(s => s == SectorState.Missing))
            return new TrackMark('2', TrackState.Error,
                states.Contains(SectorState.NoSync) ? "No sync found · DOS error 21" : "No sector found · DOS error 20");
        if (states.Contains(SectorState.Missing)) return new TrackMark('1', TrackState.Error, "Wrong number of sectors · DOS error 20");
        if (states.Contains(SectorState.HeaderChecksum)) return new TrackMark('4', TrackState.Error, "Header checksum · DOS error 27");
        if (states.Contains(SectorState.DataMissing)) return new TrackMark('D', TrackState.Error, "Data block missing · DOS error 22");
        if (states.Contains(SectorState.DataChecksum)) return new TrackMark('6', TrackState.Error, "Data checksum · DOS error 23");
        if (states.Contains(SectorState.IdMismatch)) return new TrackMark('I', TrackState.Error, "Disk ID differs · DOS error 29");
        if (states.Contains(SectorState.RecordedError))
            return new TrackMark('E', TrackState.Error, "Error the image records: " + string.Join(", ", sectors
                .Where(s => s.State == SectorState.RecordedError)
                .Select(s => s.DosError is { } error
                    ? $"DOS error {error}, {Cbm1541.ErrorText(error)}"
                    : $"error byte {s.ErrorByte:X2}")
                .Distinct()));
        if (states.Contains(SectorState.Unstable)) return new TrackMark('U', TrackState.Unstable, "Differs between reads");
        return new TrackMark('0', TrackState.Good, "Track good");
    }

    private TrackMark Mark(int cyl, int head, DiskGeometry g, bool bootVirus)
    {
        if (Disk.IsHardDisk) return new TrackMark(' ', TrackState.NotRecorded, "–");
        if (!g.Holds(cyl, head))
        {
            // A track the file system does not hold is marked by the format found on
            // it, where one was and nothing decoded.
            var missing = Disk.Track(cyl, head);
            if (missing is null || missing.HasSectors) return new TrackMark('-', TrackState.NotInImage, "Not in the image");
            return Named(cyl, head) is { } known ? known : new TrackMark('2', TrackState.Error, "No sync found");
        }

        // Every sector of the track in the block numbering the file system reads in.
        var states = Enumerable.Range(0, g.Sectors(cyl, head)).Select(s => g.Block(cyl, head, s)).ToList();
        // The bootblock is on the first track.
        bool firstBlock = cyl == 0 && head == 0;
        if (firstBlock && bootVirus || states.Any(SectorViruses.ContainsKey)) return new TrackMark('V', TrackState.Virus, "Virus");

        if (Disk.HasReadResults)
        {
            var track = states.Select(s => Disk.Sectors[s].State).ToList();
            // A format the analysis recognised on the track names it.
            if (track.Any(s => s is SectorState.IdMismatch or SectorState.RecordedError or SectorState.DataMissing)
                && Named(cyl, head) is { } known)
                return known;
            if (track.All(s => s == SectorState.Missing)) return new TrackMark('2', TrackState.Error, "No sync found");
            if (track.Any(s => s == SectorState.Missing)) return new TrackMark('1', TrackState.Error, "Wrong number of sectors");
            if (track.Any(s => s == SectorState.HeaderChecksum)) return new TrackMark('4', TrackState.Error, "Header checksum");
            if (track.Any(s => s == SectorState.DataChecksum)) return new TrackMark('6', TrackState.Error, "Data checksum");
            if (track.Any(s => s == SectorState.Unstable)) return new TrackMark('U', TrackState.Unstable, "Differs between reads");
        }

        // A data block whose own checksum is wrong - what the filesystem makes of
        // it, whether it owns the file or not: an AmigaDOS block is its checksum
        // word, an SFS object's is TD_SUM.
        if (states.Any(b => Volume.Blocks[b].ChecksumOk is false)) return new TrackMark('C', TrackState.BlockChecksum,
            Volume is SfsVolume ? "SFS block checksum wrong" : "AmigaDOS block checksum wrong");
        return new TrackMark('0', TrackState.Good, "Track good");
    }

    /// <summary>Adds one file's checks, whether or not it was unpacked out of another.</summary>
    private static void Check(byte[] file, string? inside, ref XvsLibrary? xvs, ref AdfWorkshopDatabase? db, List<SourceVerdict> sources)
    {
        if (xvs is not null)
        {
            var result = xvs.CheckFile(file);
            sources.Add(new SourceVerdict("xvs", result.Name, result.IsVirus, result.Type.ToString(), inside));
        }

        if (db is not null && db.Files.Count > 0)
        {
            foreach (var entry in db.MatchFile(file))
                sources.Add(new SourceVerdict("ADF-Workshop", entry.Name, entry.IsVirus, entry.Category, inside));
        }
    }
}
