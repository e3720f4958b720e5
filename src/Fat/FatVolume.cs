/*
 * Reads a disk image as FAT12. Analyse builds the volume: the constructor parses the boot sector,
 * then Run labels every sector's role, decodes each FAT copy and walks the root directory. Claim
 * and ReadDirectory call each other to walk every subdirectory, recording on each sector which
 * entries claim it. After the walk, clusters the FAT marks used but no entry claims are reported
 * as lost, and sectors claimed more than once as crossed. Chains and free counts come from FAT
 * copy 0 alone, and deleted files are recovered by assuming their clusters run on contiguously.
 */
using System.Buffers.Binary;
using System.Text;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Fat;

/// <summary>
/// The same disk read by the FAT that the PC and later the Atari kept using:
/// its boot sector, its copies of the table of clusters, lost clusters, and
/// the names with their date, time and attributes.
/// </summary>
public sealed class FatVolume : DiskVolume
{
    /// <summary>
    /// Every sector offset and FAT buffer here assumes 512-byte sectors, so a directory sector
    /// holds 16 entries of 32 bytes.
    /// </summary>
    private const int SectorSize = 512;
    /// <summary>
    /// Claim also reuses this value as the directory nesting limit of 32.
    /// </summary>
    private const int EntrySize = 32;

    private static readonly Encoding Dos;

    static FatVolume()
    {
        // Code page 437 is not built into .NET, so the provider must be registered before
        // GetEncoding(437) is called, or that call throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Dos = Encoding.GetEncoding(437);
    }

    /// <summary>
    /// Bits of byte 11 of a directory entry.
    /// </summary>
    private const byte AttrReadOnly = 0x01, AttrHidden = 0x02, AttrSystem = 0x04;
    private const byte AttrVolume = 0x08, AttrDirectory = 0x10, AttrArchive = 0x20;
    /// <summary>
    /// Read-only, hidden, system and volume together. ReadDirectory treats only an exact match as a
    /// long-name part, and it tests this before the volume bit.
    /// </summary>
    private const byte AttrLongName = 0x0F;

    public FatBootSector? Boot { get; }
    public DateTime? LabelDate { get; private set; }
    public bool IsAtari { get; }

    /// <summary>
    /// With no boot sector this falls back to one 512-byte sector per cluster.
    /// </summary>
    public int ClusterBytes => (Boot?.SectorsPerCluster ?? 1) * SectorSize;
    public int Clusters => Boot?.Clusters ?? 0;
    public int FreeClusters { get; private set; }
    public int BadClusters { get; private set; }

    /// <summary>
    /// Only FAT12 is read. Other FAT widths still get a Boot but are left as unknown blocks.
    /// </summary>
    public override bool HasFileSystem => Boot is { FatBits: 12 };

    public override string FileSystemName => Boot switch
    {
        null => "not a FAT disk",
        { FatBits: 12 } => "FAT12",
        var b => $"FAT{b.FatBits}, not read"
    };

    /// <summary>
    /// Counted in sectors: all sectors the boot sector gives, minus those in free clusters. Boot,
    /// FAT and root sectors therefore count as used.
    /// </summary>
    public override int UsedBlocks => HasFileSystem ? Boot!.TotalSectors - FreeBlocks : 0;

    public override int FreeBlocks => HasFileSystem ? FreeClusters * Boot!.SectorsPerCluster : 0;

    /// <summary>The FAT copies, as 12-bit cluster numbers (index 0 and 1 are the first two).</summary>
    public IReadOnlyList<int[]> Fats { get; private set; } = [];

    /// <summary>
    /// FatDifferences holds cluster indexes where some copy's decoded entry differs from copy 0.
    /// FatCopiesSame compares the raw bytes, including any past the last cluster's entry.
    /// </summary>
    public IReadOnlyList<int> FatDifferences { get; private set; } = [];
    public bool FatCopiesSame { get; private set; } = true;

    /// <summary>Cluster numbers used in the FAT that no file claims.</summary>
    public IReadOnlyList<int> LostClusters { get; private set; } = [];

    /// <summary>
    /// Boot stays null for an empty image or when the first sector does not parse. IsAtari holds
    /// for an Atari ST image format or an Atari-bootable boot sector.
    /// </summary>
    private FatVolume(DiskImage disk) : base(disk)
    {
        if (disk.Sectors.Count > 0) Boot = FatBootSector.Read(disk.Block(0));
        IsAtari = disk.Format == "Atari ST image" || Boot?.AtariBootable == true;
    }

    public static FatVolume Analyse(DiskImage disk)
    {
        // Run must follow construction, since sector kinds, FATs and the directory tree are filled
        // only there.
        var v = new FatVolume(disk);
        v.Run();
        return v;
    }

    /// <summary>True when the image's first sector is a FAT boot sector.</summary>
    public static bool IsFat(DiskImage disk)
        => disk.Sectors.Count > 0 && FatBootSector.Read(disk.Block(0)) != null;

    /// <summary>
    /// The order matters. Kinds are set first so bad, directory and data marks can overwrite them,
    /// and the orphan scan runs only after the directory walk has filled every sector's Claims.
    /// </summary>
    private void Run()
    {
        if (!HasFileSystem)
        {
            foreach (BlockInfo b in Blocks) b.Kind = BlockKind.Unknown;
            return;
        }
        FatBootSector boot = Boot!;
        // A too-large sector count is reported but reading goes on. Sector reads past the image
        // are skipped or clipped further on.
        if (boot.TotalSectors > disk.Sectors.Count)
            Problem(null, $"the boot sector gives {boot.TotalSectors:N0} sectors; the disk has {disk.Sectors.Count:N0}");

        // For example, with FirstFatSector 1, FirstRootSector 19 and FirstDataSector 33, sector 0
        // is Boot, 1–18 Fat, 19–32 Root, 33 up to TotalSectors−1 Free, and anything beyond is
        // outside the file system.
        for (int s = 0; s < Blocks.Length; s++)
            Blocks[s].Kind = s < boot.FirstFatSector ? BlockKind.Boot
                : s < boot.FirstRootSector ? BlockKind.Fat
                : s < boot.FirstDataSector ? BlockKind.Root
                : s < boot.TotalSectors ? BlockKind.Free : BlockKind.OutsideFileSystem;

        ReadFats();
        int[] fat = Fats[0];

        // Clusters are numbered from 2, so indexes 2 to Clusters+1 are walked, matching the
        // Clusters+2 entries ReadFats decodes. The value 0x0FF7 is the FAT12 bad-cluster mark.
        for (int c = 2; c < Clusters + 2; c++)
        {
            bool free = fat[c] == 0;
            foreach (int s in ClusterSectors(c)) Blocks[s].BitmapFree = free;
            if (fat[c] == 0x0FF7) { BadClusters++; foreach (int s in ClusterSectors(c)) Blocks[s].Kind = BlockKind.Bad; }
            if (free) FreeClusters++;
        }

        ReadDirectory(Root, RootSectors(), isRoot: true, depth: 0);

        var orphans = new List<int>();
        for (int c = 2; c < Clusters + 2; c++)
        {
            if (fat[c] == 0 || fat[c] == 0x0FF7) continue;
            var sectors = ClusterSectors(c).ToList();
            // A used cluster is lost only when none of its sectors is claimed. A cluster lying
            // wholly past the image yields no sectors and is not counted.
            if (sectors.Count > 0 && sectors.All(s => Blocks[s].Claims.Count == 0))
            {
                orphans.Add(c);
                foreach (int s in sectors) Blocks[s].Kind = BlockKind.Orphan;
            }
        }
        LostClusters = orphans;
        if (orphans.Count > 0)
            Problem(ClusterSectors(orphans[0]).First(),
                $"{orphans.Count} cluster{(orphans.Count == 1 ? " is" : "s are")} marked used in the FAT but belong to no file");

        int crossed = CrossLinkedBlocks.Count();
        if (crossed > 0)
            Problem(CrossLinkedBlocks.First(), $"{crossed} sector{(crossed == 1 ? " is" : "s are")} claimed by more than one file");

        // The boot sector's label stands in when the root directory holds none
        if (Name.Length == 0 && boot.Label is { } l && l != "NO NAME") Name = l;
    }

    private void ReadFats()
    {
        FatBootSector boot = Boot!;
        // Entries 0 and 1 are reserved, so Clusters+2 entries cover every cluster number.
        int entry = Clusters + 2;
        var fats = new List<int[]>();
        var raw = new List<byte[]>();
        for (int c = 0; c < boot.FatCount; c++)
        {
            var bytes = new byte[boot.SectorsPerFat * SectorSize];
            for (int i = 0; i < boot.SectorsPerFat; i++)
            {
                int s = boot.FirstFatSector + c * boot.SectorsPerFat + i;
                // FAT sectors missing from the image stay zero, so their entries decode as free.
                if (s < disk.Sectors.Count) disk.Block(s).CopyTo(bytes.AsSpan(i * SectorSize));
            }
            var fat = new int[entry];
            for (int i = 0; i < entry; i++)
            {
                // FAT12 packs two entries into three bytes, so entry i starts at byte i*3/2. Entry
                // 2 reads bytes 3–4 and keeps the low 12 bits; entry 3 reads bytes 4–5 and shifts
                // right 4. A word running past the buffer decodes as 0.
                int o = i + (i / 2);
                int word = o + 1 < bytes.Length ? bytes[o] | (bytes[o + 1] << 8) : 0;
                fat[i] = (i & 1) == 0 ? word & 0x0FFF : word >> 4;
            }
            fats.Add(fat);
            raw.Add(bytes);
        }
        Fats = fats;

        var diff = new List<int>();
        for (int i = 0; i < entry; i++)
            if (fats.Any(f => f[i] != fats[0][i])) diff.Add(i);
        FatDifferences = diff;
        FatCopiesSame = raw.All(r => r.AsSpan().SequenceEqual(raw[0]));
        if (diff.Count > 0)
            Problem(boot.FirstFatSector + boot.SectorsPerFat,
                $"the FAT copies differ in {diff.Count} entr{(diff.Count == 1 ? "y" : "ies")}, from cluster {diff[0]}");
        else if (!FatCopiesSame)
            Problem(boot.FirstFatSector + boot.SectorsPerFat,
                "the FAT copies differ past the last cluster's entry");

        // Entry 0's low byte should repeat the boot sector's media descriptor.
        if ((fats[0][0] & 0xFF) != boot.Media)
            Problem(boot.FirstFatSector,
                $"the FAT starts with {fats[0][0] & 0xFF:X2}, where the boot sector's media byte is {boot.Media:X2}");
    }

    /// <summary>
    /// The root directory is a fixed run of sectors, not a cluster chain.
    /// </summary>
    private IEnumerable<int> RootSectors()
        => Enumerable.Range(Boot!.FirstRootSector, Boot.RootDirectorySectors);

    /// <summary>The sectors a cluster covers, clipped to the disk.</summary>
    private IEnumerable<int> ClusterSectors(int cluster)
    {
        int first = Boot!.ClusterSector(cluster);
        // Sectors past the image are dropped, so a cluster may yield fewer sectors or none.
        for (int s = first; s < first + Boot.SectorsPerCluster; s++) if (s < Blocks.Length) yield return s;
    }

    /// <summary>The clusters a file's chain gives, with a reason when it gives up.</summary>
    private (List<int> Clusters, string? Incomplete) Chain(int first)
    {
        // Follows FAT copy 0 from the first cluster and always returns the clusters gathered so
        // far. For example, with fat[5]=6 and fat[6]=0xFFF, Chain(5) gives [5,6] and no reason. An
        // out-of-range link, a loop, or a free or bad cluster stops it with a reason; a link of 1
        // fails the range check.
        int[] fat = Fats[0];
        var chain = new List<int>();
        var seen = new HashSet<int>();
        int c = first;
        while (true)
        {
            if (c < 2 || c >= Clusters + 2)
                return (chain, $"its chain points to cluster {c}, past the disk's {Clusters + 1}");
            if (!seen.Add(c)) return (chain, $"its chain loops back to cluster {c}");
            chain.Add(c);
            int n = fat[c];
            if (n >= 0x0FF8) return (chain, null);
            if (n == 0) return (chain, $"its chain runs into cluster {c}, which the FAT marks free");
            if (n == 0x0FF7) return (chain, $"its chain runs into cluster {c}, which the FAT marks bad");
            c = n;
        }
    }

    private void ReadDirectory(DiskEntry directory, IEnumerable<int> sectors, bool isRoot, int depth)
    {
        // Long-name parts gather here in disk order until the short entry they precede consumes
        // them. Deleted, label and dot entries discard them so they are not attached to the wrong
        // file.
        var parts = new List<(int Ord, byte Sum, string Name)>();
        foreach (int s in sectors)
        {
            // Both this and the zero first byte below end the whole directory, not just the
            // current sector.
            if (s >= disk.Sectors.Count) return;
            ReadOnlySpan<byte> sector = disk.Block(s);
            for (int o = 0; o < SectorSize; o += EntrySize)
            {
                ReadOnlySpan<byte> e = sector.Slice(o, EntrySize);
                if (e[0] == 0) return;                     // no entry after this one
                byte attr = e[11];
                if (attr == AttrLongName)
                {
                    // Deleted long-name parts are dropped. Byte 0 is the ordinal and byte 13 the
                    // short-name checksum.
                    if (e[0] != 0xE5) parts.Add((e[0], e[13], LongNamePart(e)));
                }
                else if (e[0] == 0xE5)
                {
                    parts.Clear();
                    if ((attr & AttrVolume) == 0) Deleted(directory, e, s, o);
                }
                else if ((attr & AttrVolume) != 0)
                {
                    parts.Clear();
                    // Only the first label entry in the root is taken, and only while no name has
                    // been set.
                    if (isRoot && Name.Length == 0)
                    {
                        Name = Dos.GetString(e[..11]).TrimEnd(' ');
                        LabelDate = DateOf(BinaryPrimitives.ReadUInt16LittleEndian(e[24..]),
                                           BinaryPrimitives.ReadUInt16LittleEndian(e[22..]));
                    }
                }
                else
                {
                    string shortName = ShortName(e);
                    // "." and ".." are checked but not added as children, since claiming them
                    // would walk back into the same directory or its parent.
                    if (shortName == ".." || shortName == ".")
                    {
                        parts.Clear();
                        CheckDot(directory, shortName, BinaryPrimitives.ReadUInt16LittleEndian(e[26..]), s);
                        continue;
                    }
                    // Without a valid long name, the short name is shown with the case bits of
                    // byte 12 applied.
                    string name = TakeLongName(parts, e, shortName, directory) ?? CaseOf(shortName, e[12]);
                    DiskEntry entry = Entry(directory, e, name, shortName, s, o, deleted: false);
                    directory.Children.Add(entry);
                    // For a directory, Claim recurses into ReadDirectory with depth+1.
                    Claim(entry, depth);
                }
            }
        }
    }

    private static string ShortName(ReadOnlySpan<byte> e)
    {
        byte[] name = e[..11].ToArray();
        // FAT stores a real leading 0xE5 as 0x05, since 0xE5 marks a deleted entry.
        if (name[0] == 0x05) name[0] = 0xE5;     // a name that really starts such
        string baseName = Dos.GetString(name, 0, 8).TrimEnd(' ');
        string ext = Dos.GetString(name, 8, 3).TrimEnd(' ');
        return ext.Length > 0 ? baseName + "." + ext : baseName;
    }

    /// <summary>Put back the lower case that byte 12 of the entry gives the name's two halves.</summary>
    private static string CaseOf(string shortName, byte nt)
    {
        int dot = shortName.IndexOf('.');
        var (b, x) = dot < 0 ? (shortName, "") : (shortName[..dot], shortName[(dot + 1)..]);
        // For example, "README.TXT" with byte 0x18 becomes "readme.txt"; with 0x08 alone it
        // becomes "readme.TXT".
        if ((nt & 0x08) != 0) b = b.ToLowerInvariant();
        if ((nt & 0x10) != 0) x = x.ToLowerInvariant();
        return x.Length > 0 ? b + "." + x : b;
    }

    /// <summary>The 13 characters a long-name entry carries: 1–10, 14–25, 28–31.</summary>
    private static string LongNamePart(ReadOnlySpan<byte> e)
    {
        var units = new List<char>(13);
        // Each part holds 13 UTF-16 units, read little-endian from offsets 1, 14 and 28 in runs of
        // 5, 6 and 2.
        foreach (var (start, count) in new[] { (1, 5), (14, 6), (28, 2) })
            for (int i = 0; i < count; i++)
                units.Add((char)BinaryPrimitives.ReadUInt16LittleEndian(e[(start + 2 * i)..]));
        // The name ends at the first NUL; the padding after it is cut off with it.
        int end = units.IndexOf('\0');
        return new string((end < 0 ? units : units.Take(end)).ToArray());
    }

    /// <summary>Sum of the 11 name bytes, rotated, as a long-name entry carries it.</summary>
    public static byte ShortNameChecksum(ReadOnlySpan<byte> name11)
    {
        byte sum = 0;
        // Rotates the running sum right by one bit, then adds the next byte, modulo 256.
        foreach (byte b in name11) sum = (byte)(((sum & 1) << 7) + (sum >> 1) + b);
        return sum;
    }

    private string? TakeLongName(List<(int Ord, byte Sum, string Name)> parts, ReadOnlySpan<byte> e,
                                 string shortName, DiskEntry directory)
    {
        if (parts.Count == 0) return null;
        var applied = parts.ToList();
        parts.Clear();
        byte sum = ShortNameChecksum(e[..11]);
        // Parts sit on disk last part first. The first seen must carry the 0x40 flag with an
        // ordinal equal to the part count, the ordinals must fall by one down to 1, and every
        // checksum must match the short name's. For example, three parts need ordinals 0x43, 2, 1.
        bool ok = (applied[0].Ord & 0x40) != 0 && applied.Count == (applied[0].Ord & 0x3F)
            && applied.Select((p, i) => (p.Ord & 0x3F) == applied.Count - i).All(x => x)
            && applied.All(p => p.Sum == sum);
        if (!ok)
        {
            Problem(null, (directory.Path.Length > 0 ? directory.Path + "/" : "") + shortName +
                ": its long name does not belong to it (parts or checksum wrong); the short name is used");
            return null;
        }
        // Reversing puts part 1 first, so the pieces join in name order.
        return string.Concat(applied.AsEnumerable().Reverse().Select(p => p.Name));
    }

    /// <summary>Every directory's own "." and parent its ".." must name it right.</summary>
    private void CheckDot(DiskEntry directory, string name, int cluster, int sector)
    {
        // When there is no parent, ".." is expected to give cluster 0.
        int expect = name == "." ? directory.FirstCluster : directory.Parent?.FirstCluster ?? 0;
        if (cluster != expect)
            Problem(sector, $"{directory.Path}: its \"{name}\" entry gives cluster {cluster}, where it should be {expect}");
    }

    private DiskEntry Entry(DiskEntry directory, ReadOnlySpan<byte> e, string name, string shortName,
                            int sector, int off, bool deleted)
    {
        byte attr = e[11];
        // Offsets 22 and 24 hold the modified time and date, 14 and 16 the created time and date,
        // and 18 the access date.
        var date = DateOf(BinaryPrimitives.ReadUInt16LittleEndian(e[24..]),
                          BinaryPrimitives.ReadUInt16LittleEndian(e[22..]));
        var made = DateOf(BinaryPrimitives.ReadUInt16LittleEndian(e[16..]),
                          BinaryPrimitives.ReadUInt16LittleEndian(e[14..]));
        // Byte 13 adds 10 ms units to the created time; values of 200 or more are ignored.
        if (made is { } m && e[13] is > 0 and < 200) made = m.AddMilliseconds(e[13] * 10);

        var entry = new DiskEntry
        {
            Name = name, ShortName = shortName,
            Type = (attr & AttrDirectory) != 0 ? EntryType.Directory : EntryType.File,
            HeaderBlock = sector, HeaderOffset = off, Parent = directory,
            Size = (attr & AttrDirectory) != 0 ? 0 : BinaryPrimitives.ReadUInt32LittleEndian(e[28..]),
            Protection = attr, Fat = true, Date = date, Created = made,
            Accessed = BinaryPrimitives.ReadUInt16LittleEndian(e[18..]) is { } d && d != 0
                ? DateOf(d, 0) is { } dt ? DateOnly.FromDateTime(dt) : null : null,
            FirstCluster = BinaryPrimitives.ReadUInt16LittleEndian(e[26..]),
            Deleted = deleted,
            HeaderChecksumOk = true
        };
        return entry;
    }

    /// <summary>The DOS date and time, or <c>null</c> when the date is unset or impossible.</summary>
    private static DateTime? DateOf(ushort date, ushort time)
    {
        if (date == 0) return null;
        // Bits 0–4 hold the day, 5–8 the month and 9–15 the years since 1980. The time holds
        // seconds/2 in bits 0–4, minutes in 5–10 and hours in 11–15; for example, time 0x6E2F
        // gives 13:49:30.
        int d = date & 0x1F, m = (date >> 5) & 0xF, y = 1980 + (date >> 9);
        int s = (time & 0x1F) * 2, mi = (time >> 5) & 0x3F, h = time >> 11;
        // An impossible field returns null rather than letting the DateTime constructor throw.
        if (m < 1 || m > 12 || d < 1 || d > DateTime.DaysInMonth(y, m) || h > 23 || mi > 59 || s > 59) return null;
        return new DateTime(y, m, d, h, mi, s);
    }

    /// <summary>Walk a file's clusters and claim its sectors.</summary>
    private void Claim(DiskEntry entry, int depth)
    {
        string path = entry.Path;
        // Cluster 0 means no data. That is fine for an empty file, but a directory or a file with
        // a nonzero size is reported.
        if (entry.FirstCluster == 0)
        {
            if (entry.IsDirectory)
                Problem(entry.HeaderBlock, $"{path}: a directory with no cluster");
            else if (entry.Size > 0)
                Problem(entry.HeaderBlock, $"{path}: {entry.Size:N0} bytes, but no cluster");
            if (entry.Size > 0 || entry.IsDirectory) entry.Problems.Add("no cluster");
            return;
        }
        var (seq, why) = Chain(entry.FirstCluster);
        if (why is not null)
        {
            entry.Problems.Add(why);
            Problem(entry.HeaderBlock, $"{path}: {why}");
        }
        int n = 0;
        foreach (int c in seq)
            foreach (int s in ClusterSectors(c))
            {
                var b = Blocks[s];
                b.Claims.Add(entry);
                // Only the first claimant becomes owner and sets the kind and sequence. Later
                // claimants only add to Claims, which is how crossed sectors show.
                if (b.Claims.Count == 1) { b.Owner = entry; b.Kind = entry.IsDirectory ? BlockKind.Directory : BlockKind.Data; b.Sequence = ++n; }
                entry.DataBlocks.Add(s);
            }
        if (entry.IsDirectory)
        {
            // A walk that goes too deep is cut off, so a directory chain that loops through
            // subdirectories cannot recurse without end.
            if (depth >= EntrySize) { Problem(entry.HeaderBlock, path + ": directories nested deeper than 32; not read further"); return; }
            // A copy of DataBlocks is passed to ReadDirectory.
            ReadDirectory(entry, entry.DataBlocks.ToList(), isRoot: false, depth: depth + 1);
            return;
        }
        // Clusters the size needs, rounded up: with 1024-byte clusters, 1500 bytes need 2.
        long needed = (entry.Size + ClusterBytes - 1) / ClusterBytes;
        // A short chain is reported only when the chain ended properly, since a broken chain has
        // already given its reason. An overlong chain is reported either way.
        if (why is null && seq.Count < needed)
        {
            entry.Problems.Add($"its chain is {seq.Count} clusters; its size needs {needed}");
            Problem(entry.HeaderBlock, $"{path}: its chain is {seq.Count} clusters; its size needs {needed}");
        }
        else if (seq.Count > needed)
        {
            entry.Problems.Add($"its chain is {seq.Count} clusters; its size needs {needed}");
            Problem(entry.HeaderBlock, $"{path}: its chain is {seq.Count} clusters; its size needs {needed}");
        }
        // Only the first shared sector is noted on the entry.
        foreach (int s in entry.DataBlocks.Where(s => Blocks[s].Claims.Count > 1).Take(1))
            entry.Problems.Add($"sector {s} is claimed by another file too");
    }

    /// <summary>A deleted entry keeps its name's first letter gone, its cluster, its size; so do many directories.</summary>
    private void Deleted(DiskEntry directory, ReadOnlySpan<byte> e, int sector, int off)
    {
        // Deletion overwrote the first byte with 0xE5, so that character is shown as "?".
        string full = ShortName(e);
        var d = Entry(directory, e, "?" + full[1..], "?" + full[1..], sector, off, deleted: true);
        DeletedFiles.Add(d);
        // Deleted directories, and entries with no cluster or no size, get no data recovered.
        if (d.IsDirectory || d.FirstCluster < 2 || d.Size == 0) return;
        long needed = (d.Size + ClusterBytes - 1) / ClusterBytes;
        int[] fat = Fats[0];
        // Assumes the file lay in contiguous clusters from its first one. Recovery stops at the
        // first cluster the FAT marks used, that is claimed, or whose sectors are neither free nor
        // already deleted.
        for (int c = d.FirstCluster; c < d.FirstCluster + needed; c++)
        {
            if (c >= Clusters + 2) { d.Problems.Add($"it runs past the disk at cluster {c}"); return; }
            var sectors = ClusterSectors(c).ToList();
            if (fat[c] != 0 || sectors.Any(s => Blocks[s].Claims.Count > 0 ||
                    Blocks[s].Kind is not (BlockKind.Deleted or BlockKind.Free)))
            { d.Problems.Add($"cluster {c} is in use again: read as far as cluster {c - 1}"); return; }
            foreach (int s in sectors)
            {
                Blocks[s].Kind = BlockKind.Deleted;
                d.DataBlocks.Add(s);
                // An earlier deleted entry keeps its ownership where two deleted entries overlap.
                if (Blocks[s].Owner == null) { Blocks[s].Owner = d; Blocks[s].Sequence = d.DataBlocks.Count; }
            }
        }
    }

    public override byte[] ReadFile(DiskEntry e)
    {
        // The file is cut to the sectors gathered, so a broken chain gives a short file. With size
        // 1300, two full sectors are copied, then 276 bytes.
        long size = Math.Min(e.Size, (long)e.DataBlocks.Count * SectorSize);
        var bytes = new byte[size];
        for (int i = 0; (long)i * SectorSize < size; i++)
        {
            int got = (int)Math.Min(SectorSize, size - (long)i * SectorSize);
            disk.Block(e.DataBlocks[i])[..got].CopyTo(bytes.AsSpan(i * SectorSize));
        }
        return bytes;
    }

    /// <summary>The cluster a data sector belongs to, or <c>null</c> for any other sector.</summary>
    public int? ClusterOf(int block)
    {
        // Maps a data sector back to its cluster. For example, with FirstDataSector 33 and 2
        // sectors per cluster, block 37 gives (37−33)/2+2 = 4.
        if (!HasFileSystem || block < Boot!.FirstDataSector ||
            block >= Boot.FirstDataSector + Clusters * Boot.SectorsPerCluster) return null;
        return (block - Boot.FirstDataSector) / Boot.SectorsPerCluster + 2;
    }

    /// <summary>
    /// Reads copy 0 and shows "–" when there is no FAT or the cluster lies beyond the decoded
    /// entries.
    /// </summary>
    public string FatEntryText(int cluster) => Fats.Count > 0 && cluster < Fats[0].Length
        ? Fats[0][cluster] switch { >= 0x0FF8 => "end of chain", 0 => "free", 0x0FF7 => "bad", 1 => "1, not a cluster", var n => $"next cluster {n}" }
        : "–";

    /// <summary>
    /// PC is chosen only when the boot sector has both the boot mark and the PC jump; otherwise the
    /// disk stays ambiguous unless it is known to be Atari.
    /// </summary>
    public string MadeFor => IsAtari ? "Atari ST" : Boot?.HasBootMark == true && Boot.HasPcJump ? "PC" : "PC or Atari ST";

    /// <summary>
    /// The high 16 bits come first: 0x1234ABCD gives "1234-ABCD".
    /// </summary>
    public string? SerialText => Boot?.Serial is { } s ? $"{s >> 16:X4}-{s & 0xFFFF:X4}" : null;

    /// <summary>
    /// The directory and volume bits are not named here.
    /// </summary>
    public static string AttributeWords(uint attr)
    {
        var words = new List<string>();
        if ((attr & AttrReadOnly) != 0) words.Add("read-only");
        if ((attr & AttrHidden) != 0) words.Add("hidden");
        if ((attr & AttrSystem) != 0) words.Add("system");
        if ((attr & AttrArchive) != 0) words.Add("archive");
        return words.Count > 0 ? string.Join(", ", words) : "none";
    }
}
