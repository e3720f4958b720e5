/*
 * Reads an Akai sampler file system from a disk image and labels each of its sectors. Analyse
 * picks one reader by the disk's Akai partition kind, or the floppy reader otherwise; once a
 * reader accepts the layout it sets Kind, Fat, TotalBlocks and SystemBlocks, which IsDataBlock,
 * MarkByFat, Claim and Finish all depend on, so they must be set before those run. A reader then
 * marks the system blocks and marks the rest free or bad by the FAT. It builds volumes, files or
 * takes under Root, and each of these claims its FAT chain sector by sector. Every reader ends
 * with Finish, which turns used but unclaimed blocks into orphans. A block is unit consecutive
 * sectors, and ReadFile reads a file back through the sector list its claim recorded.
 */
using System.Buffers.Binary;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Akai;

/// <summary>The file system of an Akai sampler floppy, a sampler partition, an S900 hard disk or a
/// Direct to Disk (DD) partition: its FAT, its volumes and files, and the blocks they use.</summary>
public sealed class AkaiVolume : DiskVolume
{
    /// <summary>
    /// None is the only kind for which HasFileSystem is false; a reader that rejects the disk
    /// leaves Kind at None and sets NotAkai instead.
    /// </summary>
    public enum Layout { None, Floppy, SamplerPartition, S900HardDisk, DdPartition }

    /// <summary>
    /// Passed to Volume as the type of every S900 hard disk volume, whose 12-byte list entry is
    /// read only for a name and a start block.
    /// </summary>
    public const int S900VolumeType = 0xF9;

    /// <summary>A DD partition's cluster, in blocks.</summary>
    public const int ClusterBlocks = 32;

    /// <summary>
    /// The size of one file entry in a floppy's or a volume's directory; a sampler partition's
    /// volume list uses 16-byte entries and a DD partition's take list 64-byte ones.
    /// </summary>
    private const int EntryBytes = 24;

    // A floppy's FAT entries and a hard disk's.
    private const int FatFree = 0, FatBad = 0x2000, FatSystem = 0x4000, End900 = 0x8000, End1000 = 0xC000;
    /// <summary>
    /// The word an S900 hard disk's FAT holds for each of its first four blocks; ReadS900HardDisk
    /// rejects the disk without it, and FatEntryText shows it as system.
    /// </summary>
    private const int System900Hd = 0xFFFF;

    /// <summary>
    /// DdSystem marks a DD partition's header cluster 0 and DdEnd ends a take's cluster chain; both
    /// are FAT values per cluster, not per block.
    /// </summary>
    private const int DirEnd1000Hd = 0x4000, DirEnd3000 = 0x8000, DirEnd900Hd = 0x8000, DdSystem = 0x8000, DdEnd = 0xFFFF;

    /// <summary>
    /// 7680 FAT words read from byte 0x70A of the three header blocks: 0x70A + 2 × 7680 = 17162
    /// bytes, inside the 24576 read. TotalBlocks is capped at this count.
    /// </summary>
    private const int SamplerFatEntries = 8192 - 512;
    /// <summary>
    /// 8191 words from byte 0x2000 of the four header blocks end at byte 24574, inside the 32768
    /// read.
    /// </summary>
    private const int S900FatEntries = 8192 - 1;
    /// <summary>
    /// 2047 words from byte 0 of the header end at byte 4094, before the take list at 0x2000.
    /// </summary>
    private const int DdFatEntries = 4096 / 2 - 1;

    /// <summary>
    /// Sectors per block, never below 1; every block-to-sector mapping multiplies by it.
    /// </summary>
    private readonly int unit;
    private readonly int sectorBytes;

    /// <summary>
    /// Each volume's load number as its list entry gave it; S900 hard disk volumes get 0. Exposed
    /// through LoadNumbers.
    /// </summary>
    private readonly Dictionary<DiskEntry, int> loadNumbers = new();
    /// <summary>
    /// For each DD take, the byte in its sample sectors where its samples begin, twice its start
    /// word; ReadFile starts there, and at 0 for any entry not in this map.
    /// </summary>
    private readonly Dictionary<DiskEntry, long> takeStarts = new();

    private AkaiVolume(DiskImage disk) : base(disk)
    {
        sectorBytes = disk.Geometry.SectorSize;
        // A disk with no Akai partition kind is read as a floppy with 1024-byte blocks; every
        // partition kind uses 8192-byte ones.
        BlockBytes = disk.Akai == AkaiPartition.None ? 1024 : 0x2000;
        // For 8K blocks on 512-byte sectors unit is 16; a sector as large as a block or larger
        // gives 1.
        unit = Math.Max(1, BlockBytes / sectorBytes);
    }

    public Layout Kind { get; private set; }

    /// <summary>The block: 1024 bytes on a floppy, 8K on a partition.</summary>
    public int BlockBytes { get; }

    /// <summary>The disk's sectors in one block.</summary>
    public int SectorsPerBlock => unit;
    public string Family { get; private set; }                // S900, S1000 or S3000
    public bool HighDensity { get; private set; }
    public int TotalBlocks { get; private set; }
    public int SystemBlocks { get; private set; }
    /// <summary>
    /// FreeCount and BadCount are in blocks, on a DD partition 32 per free or bad cluster, so
    /// UsedBlocks can subtract them from TotalBlocks.
    /// </summary>
    public int FreeCount { get; private set; }
    public int BadCount { get; private set; }
    /// <summary>
    /// Set only on S1000 and S3000 floppies, from the word 14 bytes after the floppy's volume name.
    /// </summary>
    public int? OsVersion { get; private set; }
    public bool? HeaderChecksumOk { get; private set; }       // a sampler partition's
    /// <summary>
    /// The 26 tag names of a sampler partition whose header has "TAGS" at 0x4600; empty otherwise.
    /// </summary>
    public IReadOnlyList<string> Tags { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// The FAT words as read, one per block, or one per cluster on a DD partition; Claim, Finish
    /// and FatEntryText index it directly.
    /// </summary>
    public IReadOnlyList<int> Fat { get; private set; } = Array.Empty<int>();

    /// <summary>A DD partition's clusters.</summary>
    public int Clusters { get; private set; }
    /// <summary>
    /// Why a reader rejected the disk; FileSystemName shows it when Kind is None.
    /// </summary>
    public string? NotAkai { get; private set; }

    public override bool HasFileSystem => Kind != Layout.None;

    public override string FileSystemName => Kind switch
    {
        Layout.Floppy => $"Akai {Family}, {(HighDensity ? "high" : "low")}-density floppy",
        Layout.SamplerPartition => "Akai S1000/S3000 sampler partition",
        Layout.S900HardDisk => "Akai S900 hard disk",
        Layout.DdPartition => "Akai DD partition",
        _ => NotAkai ?? "not an Akai disk",
    };

    /// <summary>
    /// System blocks count as used, since only free and bad ones are subtracted: a low-density
    /// floppy with 700 free blocks and none bad has 100 used.
    /// </summary>
    public override int UsedBlocks => HasFileSystem ? TotalBlocks - FreeCount - BadCount : 0;
    public override int FreeBlocks => HasFileSystem ? FreeCount : 0;

    /// <summary>Whether the disk is an Akai one: a partition of an Akai hard disk, or a floppy with an Akai FAT.</summary>
    public static bool IsAkai(DiskImage disk) => disk.Akai != AkaiPartition.None || FloppyHeader(disk) != null;

    /// <summary>
    /// The constructor is private, so a volume is built here and its reader runs right after
    /// construction.
    /// </summary>
    public static AkaiVolume Analyse(DiskImage disk)
    {
        var volume = new AkaiVolume(disk);
        switch (disk.Akai)
        {
            case AkaiPartition.Sampler: volume.ReadSamplerPartition(); break;
            case AkaiPartition.S900: volume.ReadS900HardDisk(); break;
            case AkaiPartition.DirectToDisk: volume.ReadDdPartition(); break;
            default: volume.ReadFloppy(); break;
        }
        // If the reader rejected the disk, every sector is reset to Unknown, so none keeps a kind
        // set before the reader gave up.
        if (!volume.HasFileSystem)
            foreach (var b in volume.Blocks) b.Kind = BlockKind.Unknown;
        return volume;
    }

    public IReadOnlyDictionary<DiskEntry, int> LoadNumbers => loadNumbers;

    /// <summary>One Akai block: <see cref="unit"/> consecutive sectors. Zeros past the disk's end.</summary>
    public byte[] ReadBlock(int block)
    {
        var bytes = new byte[BlockBytes];
        // Each sector's bytes go at i × sectorBytes, so block 3 with 16 sectors of 512 bytes is
        // sectors 48–63; sectors past the disk's last leave their part zero.
        for (int i = 0; i < unit; i++)
        {
            // Computed in long so the product does not overflow int before it is compared with the
            // sector count.
            long s = (long)block * unit + i;
            if (s >= disk.Sectors.Count) break;
            var sector = disk.Block((int)s);
            sector[..Math.Min(sector.Length, sectorBytes)]
                .CopyTo(((Span<byte>)bytes).Slice(i * sectorBytes));
        }
        return bytes;
    }

    private byte[] ReadBlocks(int first, int count)
    {
        var bytes = new byte[count * BlockBytes];
        // Blocks first to first + count − 1, joined in order into one buffer of count × BlockBytes
        // bytes.
        for (int i = 0; i < count; i++)
            ReadBlock(first + i).CopyTo(((Span<byte>)bytes).Slice(i * BlockBytes));
        return bytes;
    }

    /// <summary>The disk's sectors one Akai block holds.</summary>
    private IEnumerable<int> SectorsOf(int block)
    {
        // Clipped at Blocks.Length, so a block that runs past the disk yields only the sectors it
        // has and one wholly past it yields none; Mark and the claims then touch nothing there.
        long first = (long)block * unit;
        for (long s = first; s < first + unit && s < Blocks.Length; s++)
            yield return (int)s;
    }

    public int BlockOf(int sector) => sector / unit;

    /// <summary>Where a byte of a block is: the disk's sector and the offset in that.</summary>
    private (int sector, int offset) Place(int block, int offset)
        => (block * unit + offset / sectorBytes, offset % sectorBytes);

    private void Mark(int block, BlockKind kind)
    {
        foreach (int s in SectorsOf(block)) Blocks[s].Kind = kind;
    }

    /// <summary>
    /// Data blocks run from SystemBlocks to TotalBlocks − 1; a chain or directory start outside
    /// that range stops a walk or skips a volume.
    /// </summary>
    private bool IsDataBlock(int b) => b >= SystemBlocks && b < TotalBlocks;

    private static int U16(ReadOnlySpan<byte> b, int at)
        => BinaryPrimitives.ReadUInt16LittleEndian(b[at..]);

    // ─── The floppy ──────────────────────────────────────────────────────

    /// <summary>Recognises an Akai floppy by its FAT at byte 1536: whether it is high density, how many
    /// blocks the system takes, and whether the FAT leaves the system blocks free rather than marking
    /// them, in which case the directory and the FAT are checked too.</summary>
    private static (bool high, int system, bool floppySampler)? FloppyHeader(DiskImage disk)
    {
        var geometry = disk.Geometry;
        // A floppy needs 1024-byte sectors on a disk that is neither a hard disk nor a Commodore
        // one.
        if (disk.IsHardDisk || disk.IsCommodore || geometry.SectorSize != 1024)
            return null;
        // Counts the leading 1024-byte sectors: at least 800 is a low-density floppy, 1600 or more
        // high density.
        int size = 0;
        while (size < disk.Sectors.Count && geometry.SizeOf(size) == 1024) size++;
        if (size < 800) return null;

        // The first five 1024-byte sectors, enough for a high-density floppy's system blocks; an
        // all-zero head is rejected.
        var head = new byte[5120];
        for (int b = 0; b < 5; b++)
            disk.Block(b)[..Math.Min(1024, disk.Block(b).Length)]
                .CopyTo(((Span<byte>)head).Slice(b * 1024));
        if (head.AsSpan().IndexOfAnyExcept((byte)0) < 0) return null;

        // The system blocks the FAT marks as such.
        int system = 0;
        while (system < 17 && W(system) == FatSystem) system++;
        // A FAT that marks the system blocks must mark 4 or 16 on low density and 5 or 17 on high;
        // any other count rejects the disk. 16 and 17 are the system blocks plus the 12 that
        // ReadFloppy takes as an S3000 directory.
        if (system > 0)
        {
            if (size < 1600 && (system == 4 || system == 16)) return (false, system, false);
            if (size >= 1600 && (system == 5 || system == 17)) return (true, system, false);
            return null;
        }

        // Otherwise the system blocks' FAT entries are free.
        int first = 0;
        while (first < 5 && W(first) == FatFree) first++;
        // Otherwise the leading free entries, counted to at most 5, must cover the system: at
        // least 4 on low density, exactly 5 on high.
        if (size < 1600 && first < 4) return null;
        if (size >= 1600 && first != 5) return null;

        int total = size >= 1600 ? 1600 : 800;
        int reserved = size >= 1600 ? 5 : 4;
        var fat = ReadFloppyFat(disk, total);
        // With nothing in the FAT to go on, the first 64 directory entries are checked: an entry
        // in use must have a status from 'A' to 'Z' and a first block past the system's and inside
        // the disk.
        for (int i = 0; i < 64; i++)
        {
            var entry = head.AsSpan(i * EntryBytes, EntryBytes);
            int status = entry[16];
            if (status == 0) continue;
            int start = U16(entry, 20);
            if (status < 'A' || status > 'Z' || start < reserved || start >= total) return null;
        }
        // Every FAT entry after the system must be free, bad, End900 or a block number in range;
        // an End1000 entry rejects the floppy here.
        for (int b = reserved; b < total; b++)
        {
            int entry = fat[b];
            if (entry is FatFree or FatBad or End900) continue;
            if (entry < reserved || entry >= total) return null;
        }
        // A true third item means the FAT left the system blocks free; ReadFloppy then takes the
        // system length from the density alone.
        return (size >= 1600, reserved, true);

        // Word i of the FAT, at byte 1536 + 2i of the head.
        int W(int i) => U16(head, 1536 + 2 * i);
    }

    /// <summary>A floppy's whole FAT: <c>size</c> words a block, low byte first, from 1536.</summary>
    private static int[] ReadFloppyFat(DiskImage disk, int size)
    {
        // Rounded up to whole 1024-byte blocks: 800 entries end at byte 3136, read as 4096; 1600
        // end at 4736, read as 5120, matching the system block counts 4 and 5.
        var bytes = new byte[(1536 + 2 * size + 1023) / 1024 * 1024];
        // Stops at the disk's end, so any FAT word past it reads as zero, free.
        for (int b = 0; b * 1024 < bytes.Length && b < disk.Sectors.Count; b++)
            disk.Block(b)[..Math.Min(1024, disk.Block(b).Length)].CopyTo(((Span<byte>)bytes).Slice(b * 1024));
        var fat = new int[size];
        for (int i = 0; i < size; i++) fat[i] = U16(bytes, 1536 + 2 * i);
        return fat;
    }

    private void ReadFloppy()
    {
        var header = FloppyHeader(disk);
        if (header is not { } found) { NotAkai = "not an Akai floppy"; return; }
        // s900 is the header's third item, true when the FAT left the system blocks free.
        var (high, first, s900) = found;

        Kind = Layout.Floppy;
        HighDensity = high;
        TotalBlocks = high ? 1600 : 800;
        int system = high ? 5 : 4;
        // With system blocks marked in the FAT, SystemBlocks is the marked count, such as 16 on a
        // low-density S3000 floppy; otherwise it is the density's 4 or 5.
        SystemBlocks = s900 ? system : first;
        var super = ReadBlocks(0, system);

        var fat = Fat = ReadFloppyFat(disk, TotalBlocks);

        // The volume's 12-byte name and, 14 bytes on, its OS version word follow the FAT: byte
        // 3136 on low density, 4736 on high.
        int rootOffset = 1536 + 2 * TotalBlocks;
        int version = U16(super, rootOffset + 14);
        // Byte 16 is the status byte of the first directory entry; 0xFF there makes the floppy an
        // S3000 one.
        bool sampler3 = super[16] == 0xFF;
        // The order matters: the S3000 mark wins over a free-system FAT, and a zero version word
        // also makes the floppy S900.
        Family = sampler3 ? "S3000" : s900 ? "S900" : version == 0 ? "S900" : "S1000";
        if (Family != "S900")
        {
            OsVersion = version;
            Name = AkaiText.Name(super.AsSpan(rootOffset, 12));
        }

        // An S3000 floppy's directory is the 12 blocks after the system's; the others' is in the system blocks.
        var directoryBlocks = sampler3 ? Enumerable.Range(system, 12).ToList() : Enumerable.Range(0, system).ToList();
        for (int b = 0; b < system; b++) Mark(b, BlockKind.Root);
        if (sampler3)
        {
            foreach (int b in directoryBlocks) Mark(b, BlockKind.Directory);
            // The FAT's marked count should cover the system and exactly the 12 directory blocks,
            // e.g. 16 on low density.
            if (SystemBlocks != system + 12)
                Problem(0, $"an S3000 floppy's directory is blocks {system}–{system + 11}, "
                    + $"but the FAT keeps {SystemBlocks} blocks for the system, not {system + 12}");
        }

        // Free and bad marking starts after both the FAT's system count and the directory, so the
        // directory blocks keep their kind even when the FAT does not reserve them.
        MarkByFat(fat, Math.Max(SystemBlocks, sampler3 ? system + 12 : system));
        for (int s = TotalBlocks * unit; s < Blocks.Length; s++)
            Blocks[s].Kind = BlockKind.OutsideFileSystem;

        // 510 entries of 24 bytes take 12240 of the S3000 directory's 12288 bytes; 64 entries take
        // 1536, ending where the FAT starts.
        int entries = sampler3 ? 510 : 64;
        var directory = sampler3 ? ReadBlocks(system, 12) : super;
        // S900 entries carry 10-character names and chains ending with 0x8000; S1000 and S3000
        // ones end with 0xC000.
        ReadEntries(Root, directory, directoryBlocks, entries, Family == "S900",
            Family == "S900" ? End900 : End1000);

        Finish();
    }

    /// <summary>Counts the free and bad blocks from <paramref name="from"/> on by the FAT and marks each
    /// block bad or free; the files' claims mark their blocks afterwards.</summary>
    private void MarkByFat(IReadOnlyList<int> fat, int from)
    {
        // Both bounds matter: a sampler partition's FAT holds 7680 words even when the partition
        // has fewer blocks.
        for (int b = from; b < TotalBlocks && b < fat.Count; b++)
        {
            int entry = fat[b];
            // Each call adds to FreeCount and BadCount, so it runs once per volume.
            if (entry == FatFree) FreeCount++;
            if (entry == FatBad) BadCount++;
            foreach (int s in SectorsOf(b))
            {
                Blocks[s].BitmapFree = entry == FatFree;
                // Blocks the FAT has in use are marked Free here too; a claim then makes them
                // Data, and Finish turns those still Free and unclaimed, yet not free in the FAT,
                // into orphans.
                Blocks[s].Kind = entry == FatBad ? BlockKind.Bad : BlockKind.Free;
            }
        }
    }

    /// <summary>A directory's 24-byte entries: the name at 0, the status at 16, the size at 17–19, the
    /// first block at 20 and a word at 22. Each file in use is added to <paramref name="parent"/> and
    /// claims its chain.</summary>
    private void ReadEntries(DiskEntry parent, byte[] dir, IReadOnlyList<int> dirBlocks,
        int count, bool s900, int endCode)
    {
        // Stops at count entries or at the buffer's end, whichever comes first.
        for (int index = 0; index < count && (index + 1) * EntryBytes <= dir.Length; index++)
        {
            var entry = dir.AsSpan(index * EntryBytes, EntryBytes);
            int status = entry[16];
            if (status == 0) continue;                 // not in use

            // A 24-bit little-endian size: bytes 0x10, 0x27, 0x00 give 10000.
            int size = entry[17] | entry[18] << 8 | entry[19] << 16;
            int start = U16(entry, 20);
            int end = U16(entry, 22);
            string name = s900 ? AkaiText.Name900(entry[..10]) : AkaiText.Name(entry[..12]);
            if (name.Length == 0) name = $"entry {index + 1}";

            // Finds the directory block holding the entry and its place there: entry 400 starts at
            // byte 9600, in dirBlocks[1] at 1408, which with 512-byte sectors is that block's
            // third sector at offset 384.
            var (headerBlock, headerOffsetInBlock) = Place(dirBlocks[index * EntryBytes / BlockBytes], index * EntryBytes % BlockBytes);
            var file = new DiskEntry
            {
                Name = name,
                Type = EntryType.File,
                HeaderBlock = headerBlock,
                HeaderOffset = headerOffsetInBlock,
                Parent = parent,
                Size = size,
                Protection = (uint)status,
                TypeText = AkaiText.TypeName((byte)status, s900 && status == 0x53 && end != 0),
                AkaiStart = start,
                HeaderChecksumOk = true,
            };
            parent.Children.Add(file);
            // The blocks needed are the size rounded up: 2500 bytes on a floppy need 3.
            Claim(file, start, (size + BlockBytes - 1) / BlockBytes, endCode);
        }
    }

    /// <summary>Follows a file's FAT chain from its start to <paramref name="endCode"/>, gives its blocks
    /// to the file and reports a chain that breaks off, loops, or doesn't fit the file's size.</summary>
    private void Claim(DiskEntry entry, int start, int needed, int endCode)
    {
        var fat = Fat;
        var blocks = new List<int>();
        var seen = new HashSet<int>();
        string? stop = null;
        int previous = -1;
        // Walks from start until the end code, a block outside the data blocks, or a block seen
        // before; the seen set catches a loop of any length.
        for (int b = start; ;)
        {
            if (!IsDataBlock(b))
            {
                // A file of size 0 whose start is not a data block, such as 0, claims nothing and
                // raises no problem.
                if (needed == 0 && previous < 0) break;
                // previous is the last data block reached and b the FAT value it held, which
                // Stopped puts in words.
                stop = previous < 0 ? $"it starts at block {b}, which is not a data block" : Stopped(previous, b, endCode);
                break;
            }
            if (!seen.Add(b)) { stop = $"its chain loops back to block {b}"; break; }
            blocks.Add(b);
            int next = fat[b];
            // The end code is tested only after the block is added, so the block holding it
            // belongs to the file.
            if (next == endCode) break;
            previous = b; b = next;
        }

        // Each sector records every claimant; the first owns it and numbers it by the file's
        // sector count so far, so its sectors run 1, 2, 3 along the chain.
        foreach (int b in blocks)
        {
            bool straddled = false;
            foreach (int s in SectorsOf(b))
            {
                var info = Blocks[s];
                info.Claims.Add(entry);
                if (info.Claims.Count == 1)
                {
                    info.Owner = entry;
                    info.Kind = BlockKind.Data;
                    info.Sequence = entry.DataBlocks.Count + 1;
                }
                else straddled = true;
                entry.DataBlocks.Add(s);
            }
            // A file gets at most one such note however many of its blocks are shared.
            if (straddled && !entry.Problems.Any(p => p.Contains("another file", StringComparison.Ordinal)))
                entry.Problems.Add($"block {b} is claimed by another file too");
        }

        string where = entry.Path;
        // With a size needing 3 and a chain 10 → 11 → 0, the reason reads "its chain runs into
        // block 11, whose FAT entry is 0, free, after 2 of the 3 blocks its size needs". Only a
        // short chain is also added to the file's own problems.
        if (blocks.Count < needed)
        {
            string why = stop ?? $"its chain is {BlockCount(blocks.Count)}; its size needs {needed}";
            if (stop is not null && blocks.Count > 0)
                why += $", after {blocks.Count} of the {needed} blocks its size needs";
            entry.Problems.Add(why);
            Problem(entry.HeaderBlock, where + ": " + why);
        }
        else if (blocks.Count > needed)
            Problem(entry.HeaderBlock, $"{where}: its chain is {BlockCount(blocks.Count)}; its size needs {needed}");
        else if (stop is not null)
            Problem(entry.HeaderBlock, where + ": " + stop);
    }

    /// <summary>
    /// N0 groups thousands with the current culture's separator.
    /// </summary>
    private static string BlockCount(int n) => n == 1 ? "1 block" : $"{n:N0} blocks";

    /// <summary>
    /// Cases are tried in order: 0 and 0x2000 get their own wording, a value at or past
    /// TotalBlocks, such as 0xC000 in an S900 chain, is an end code of the wrong kind, and what is
    /// left lies below SystemBlocks.
    /// </summary>
    private string Stopped(int previous, int b, int endCode) => b switch
    {
        FatFree => $"its chain runs into block {previous}, whose FAT entry is 0, free",
        FatBad => $"its chain runs into block {previous}, which the FAT marks bad",
        _ when b >= TotalBlocks => $"its chain ends at block {previous} with {b:X4}, where a file's chain ends with {endCode:X4}",
        _ => $"its chain points to block {b}, one of the system's",
    };

    /// <summary>Marks the blocks or clusters the FAT has in use but nothing claims as orphans, and reports
    /// them and the cross-linked blocks.</summary>
    private void Finish()
    {
        // On a DD partition the FAT is per cluster, so the scan steps 32 blocks and starts after
        // cluster 0, the header's; elsewhere it starts after the system blocks.
        bool onTake = Kind == Layout.DdPartition;
        int per = onTake ? ClusterBlocks : 1;
        var orphan = new List<int>();
        for (int c = onTake ? 1 : SystemBlocks; c < Fat.Count && c * per < TotalBlocks; c++)
        {
            int entry = Fat[c];
            if (entry == FatFree || entry == FatBad) continue;
            var block = new List<int>();
            foreach (int s in Enumerable.Range(c * per, per).SelectMany(SectorsOf)) block.Add(s);
            // A block or cluster is an orphan only if every sector is unclaimed and still Free
            // from the FAT marking; one claimed sector, or no sector on the disk, spares it.
            if (block.Count > 0 && block.All(s => Blocks[s].Claims.Count == 0 && Blocks[s].Kind == BlockKind.Free))
            {
                orphan.Add(c);
                foreach (int s in block) Blocks[s].Kind = BlockKind.Orphan;
            }
        }
        string what = onTake ? "cluster" : "block";
        if (orphan.Count > 0)
            Problem(SectorsOf(orphan[0] * per).First(),
                $"{orphan.Count} {what}{(orphan.Count == 1 ? " is" : "s are")} marked used in the FAT but "
                + $"belong{(orphan.Count == 1 ? "s" : "")} to no {(onTake ? "take" : "file")}");
        // CrossLinkedBlocks holds sectors; counting their distinct blocks reports 16 shared
        // sectors of one 8K block as 1 block.
        int crossed = CrossLinkedBlocks.Select(BlockOf).Distinct().Count();
        if (crossed > 0)
            Problem(CrossLinkedBlocks.First(),
                $"{crossed} block{(crossed == 1 ? " is" : "s are")} claimed by more than one file");
    }

    // ─── A sampler partition ─────────────────────────────────────────────

    private void ReadSamplerPartition()
    {
        // The header is the first three 8K blocks: the size word at 0, 98 magic words, a checksum
        // at 0xC6, 100 volume entries from 0xCA ending at 0x70A, and the FAT from 0x70A.
        var head = ReadBlocks(0, 3);
        int minimum = U16(head, 0);
        uint sum = (uint)minimum;
        // Word i + 1 must be i × 3333 mod 65536: 0, 3333, 6666 and on, the 21st wrapping from
        // 66660 to 1124. Any mismatch rejects the partition.
        for (int i = 0; i < 98; i++)
        {
            int word = U16(head, 2 + 2 * i);
            if (word != i * 3333 % 65536)
            {
                NotAkai = "not an Akai sampler partition: its header's magic words are wrong";
                return;
            }
            sum += (uint)word;
        }

        Kind = Layout.SamplerPartition;
        // The stored 32-bit checksum follows the magic words; the sum is the size word plus all 98
        // magic words, wrapping in uint.
        uint stored = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(0xC6));
        HeaderChecksumOk = stored == sum;
        if (!HeaderChecksumOk.Value)
            Problem(0, $"the partition header's checksum is {stored:X8}; its size and magic words add to {sum:X8}");

        // The size word is the block count; above 7680 it is capped, and sectors past the cap
        // become OutsideFileSystem.
        TotalBlocks = minimum;
        if (minimum > SamplerFatEntries)
        {
            Problem(0, $"the header gives {minimum:N0} blocks; a sampler partition's FAT has "
                + $"{SamplerFatEntries:N0} entries, so {SamplerFatEntries:N0} are read");
            TotalBlocks = SamplerFatEntries;
        }
        SystemBlocks = 3;

        var fat = new int[SamplerFatEntries];
        for (int i = 0; i < fat.Length; i++) fat[i] = U16(head, 0x70A + 2 * i);
        Fat = fat;
        // Blocks 0–2 are the header's and should each hold FatSystem in the FAT.
        for (int b = 0; b < 3; b++)
        {
            Mark(b, BlockKind.Root);
            if (fat[b] != FatSystem)
                Problem(SectorsOf(b).FirstOrDefault(), $"block {b} is the header's, but its FAT entry is {fat[b]:X4}, not {FatSystem:X4}");
        }

        if (head.AsSpan(0x4600, 4).SequenceEqual("TAGS"u8))
        {
            var tags = new List<string>();
            for (int i = 0; i < 26; i++) tags.Add(AkaiText.Name(head.AsSpan(0x4604 + 12 * i, 12)));
            Tags = tags;
        }

        MarkByFat(fat, 3);
        for (long s = (long)TotalBlocks * unit; s < Blocks.Length; s++)
            Blocks[s].Kind = BlockKind.OutsideFileSystem;

        // Volume entries are 16 bytes: a 12-byte name, the type at 12, the load number at 13 and
        // the directory's first block at 14; type 0 means unused.
        for (int i = 0; i < 100; i++)
        {
            int at = 0xCA + 16 * i;
            var entry = head.AsSpan(at, 16);
            int volType = entry[12];
            if (volType == 0) continue;
            int load = entry[13];
            int start = U16(entry, 14);
            string name = AkaiText.Name(entry[..12]);
            // With 512-byte sectors, entry 40 at byte 842 is in sector 1 at offset 330.
            var (volumeSector, volumeOffset) = Place(0, at);
            var volume = Volume(name.Length > 0 ? name : $"volume {i + 1}",
                volumeSector, volumeOffset, volType, start, load);

            // Types 1, 3 and 7 are read; any other is listed but its directory is left unread.
            if (volType is 1 or 3 or 7)
            {
                if (!IsDataBlock(start))
                {
                    Problem(volumeSector, $"{volume.Name}: its directory is at block {start}, which is not a data block; it is not read");
                    continue;
                }
                var dirBlocks = new List<int> { start };
                int entries = 126;
                // A type 1 volume's directory is one block of 126 entries whose FAT entry is
                // 0x4000; types 3 and 7 use two blocks of 510, the second found through the
                // first's FAT entry and ending with 0x8000.
                if (volType == 1)
                {
                    if (fat[start] != 0x4000)
                        Problem(volumeSector, $"{volume.Name}: its directory block {start}'s FAT entry is {fat[start]:X4}, "
                            + $"where an S1000 volume's is {0x4000:X4}");
                }
                else if (IsDataBlock(fat[start]))
                {
                    // fat[fat[start]] stays in range, since IsDataBlock keeps fat[start] below
                    // TotalBlocks, at most 7680.
                    dirBlocks.Add(fat[start]);
                    entries = 510;
                    if (fat[fat[start]] != 0x8000)
                        Problem(volumeSector, $"{volume.Name}: its directory's second block {fat[start]}'s FAT entry is "
                            + $"{fat[fat[start]]:X4}, where it ends with {0x8000:X4}");
                }
                else
                    Problem(volumeSector, $"{volume.Name}: an S3000 volume's directory is two blocks, but block {start}'s FAT entry is {fat[start]:X4}; "
                        + "read as one block of 126 entries, as an S1000 volume's");
                // Directory blocks are claimed before the files, so a file chain through them
                // shows as a cross-link rather than taking them over.
                ClaimDirectory(volume, dirBlocks);
                ReadEntries(volume, ReadBlocksList(dirBlocks), dirBlocks, entries, false, End1000);
                continue;
            }
            Problem(volumeSector, $"{volume.Name}: volume type {volType:X2}, which no Akai sampler writes; its directory is not read");
        }
        Finish();
    }

    /// <summary>
    /// Each volume becomes a directory under Root, located at its list entry, and keeps its load
    /// number both in the type text, when above 0, and in loadNumbers.
    /// </summary>
    private DiskEntry Volume(string name, int sector, int offset, int type, int start, int load)
    {
        var volume = new DiskEntry
        {
            Name = name,
            Type = EntryType.Directory,
            HeaderBlock = sector,
            HeaderOffset = offset,
            Parent = Root,
            Protection = (uint)type,
            TypeText = AkaiText.VolumeTypeName(type) + (load > 0 ? $", load {load}" : ""),
            AkaiStart = start,
            HeaderChecksumOk = true,
        };
        Root.Children.Add(volume);
        loadNumbers[volume] = load;
        return volume;
    }

    private byte[] ReadBlocksList(IReadOnlyList<int> blocks)
    {
        // Unlike ReadBlocks, the blocks need not be consecutive; they are joined in list order, so
        // a two-block directory reads as one buffer.
        var bytes = new byte[blocks.Count * BlockBytes];
        for (int i = 0; i < blocks.Count; i++)
            ReadBlock(blocks[i]).CopyTo(((Span<byte>)bytes).Slice(i * BlockBytes));
        return bytes;
    }

    /// <summary>Gives a volume's directory blocks to the volume, numbered from 1 in their order.</summary>
    private void ClaimDirectory(DiskEntry volume, IReadOnlyList<int> dirBlocks)
    {
        // n counts blocks from 1, and every sector of block n gets Sequence n; directory sectors
        // go into no DataBlocks list.
        int n = 0;
        foreach (int b in dirBlocks)
        {
            n++;
            foreach (int s in SectorsOf(b))
            {
                var info = Blocks[s];
                info.Claims.Add(volume);
                if (info.Claims.Count == 1)
                {
                    info.Owner = volume;
                    info.Kind = BlockKind.Directory;
                    info.Sequence = n;
                }
            }
        }
    }

    // ─── An S900 hard disk ───────────────────────────────────────────────

    private void ReadS900HardDisk()
    {
        // Four 8K blocks: 128 volume entries from 0, the size word at 1536 with a flag at 1538, a
        // FAT copy from 1540 and the FAT from 0x2000.
        var bytes = ReadBlocks(0, 4);

        var fat = new int[S900FatEntries];
        for (int i = 0; i < fat.Length; i++) fat[i] = U16(bytes, 0x2000 + 2 * i);
        if (fat.Take(4).Any(e => e != System900Hd))
        {
            NotAkai = "not an Akai S900 hard disk: the FAT does not mark its first 4 blocks FFFF";
            return;
        }

        Kind = Layout.S900HardDisk;
        Fat = fat;
        SystemBlocks = 4;
        int fatSize = U16(bytes, 1536);
        // The size word counts only when byte 1538 is 0xFF, capped at 8191; otherwise 2500 blocks
        // are assumed.
        TotalBlocks = bytes[1538] == 0xFF ? Math.Min(fatSize, S900FatEntries) : 2500;

        // The header holds a copy of the FAT's first entries.
        int copied = 0, firstCopied = -1;
        // 3326 words from 1540 end at byte 8192, where the FAT starts; each that differs from its
        // FAT entry is counted, and the first such index is reported.
        for (int i = 0; i < 3326; i++)
            if (U16(bytes, 1540 + 2 * i) != fat[i])
            {
                copied++; if (firstCopied < 0) firstCopied = i;
            }
        if (copied > 0)
            Problem(0, $"the header's copy of the FAT's first entries differs from the FAT in {copied:N0}, from block {firstCopied}");

        for (int b = 0; b < 4; b++) Mark(b, BlockKind.Root);
        MarkByFat(fat, 4);
        for (long s = (long)TotalBlocks * unit; s < Blocks.Length; s++)
            Blocks[s].Kind = BlockKind.OutsideFileSystem;

        // 12-byte entries: a 10-character name and the directory's block at 10, where 0 means
        // unused; 128 entries fill the 1536 bytes before the size word.
        for (int i = 0; i < 128; i++)
        {
            int at = 12 * i;
            int start = U16(bytes, at + 10);
            if (start == 0) continue;
            string name = AkaiText.Name900(bytes.AsSpan(at, 10));
            var (volumeSector, volumeOffset) = Place(0, at);
            var volume = Volume(name.Length > 0 ? name : $"volume {i + 1}", volumeSector, volumeOffset, S900VolumeType, start, 0);

            if (!IsDataBlock(start))
            {
                Problem(volumeSector, $"{volume.Name}: its directory is at block {start}, which is not a data block; it is not read");
                continue;
            }
            // An S900 volume's directory block should end its own chain with 0x8000.
            if (fat[start] != End900)
                Problem(volumeSector, $"{volume.Name}: its directory block {start}'s FAT entry is {fat[start]:X4}, where an S900 volume's is {End900:X4}");
            ClaimDirectory(volume, new[] { start });
            // One block holds the directory's 128 entries of 24 bytes, 3072 bytes.
            ReadEntries(volume, ReadBlock(start), new[] { start }, 128, true, End900);
        }
        Finish();
    }

    // ─── A DD partition ──────────────────────────────────────────────────

    private void ReadDdPartition()
    {
        // A DD partition is never rejected: Kind is set before anything is checked.
        Kind = Layout.DdPartition;
        // Whole clusters only: 100000 sectors of 512 bytes are 6250 blocks, 195 clusters, 6240
        // blocks, and the last 10 blocks' sectors become OutsideFileSystem.
        TotalBlocks = Blocks.Length / unit / ClusterBlocks * ClusterBlocks;
        Clusters = TotalBlocks / ClusterBlocks;
        SystemBlocks = ClusterBlocks;                      // the header's cluster

        var head = ReadBlocks(0, 3);
        // With more than 2047 clusters only 2047 FAT entries are read, and clusters past them are
        // neither counted free or bad nor marked here.
        int entries = Math.Min(DdFatEntries, Clusters);
        var fat = new int[entries];
        for (int i = 0; i < fat.Length; i++) fat[i] = U16(head, 2 * i);
        Fat = fat;
        if (Clusters > DdFatEntries)
            Problem(0, $"the partition holds {Clusters:N0} clusters; its FAT has {DdFatEntries:N0} entries");
        if (fat.Length > 0 && fat[0] != DdSystem)
            Problem(0, $"cluster 0 holds the header, but its FAT entry is {fat[0]:X4}, not {DdSystem:X4}");
        // The header cluster's 32 blocks are Root, though only the first three are read.
        for (int b = 0; b < ClusterBlocks; b++) Mark(b, BlockKind.Root);

        // The free and bad are the FAT's.
        for (int c = 1; c < fat.Length; c++)
        {
            // Each free or bad cluster adds 32 to its count, keeping the counts in blocks; used
            // clusters are marked Free until a take claims them.
            int e = fat[c];
            if (e == 0) FreeCount += ClusterBlocks;
            else if (e == 0x2000) BadCount += ClusterBlocks;
            for (int b = c * ClusterBlocks; b < (c + 1) * ClusterBlocks; b++)
                foreach (int s in SectorsOf(b))
                {
                    Blocks[s].BitmapFree = e == 0;
                    Blocks[s].Kind = e == 0x2000 ? BlockKind.Bad : BlockKind.Free;
                }
        }
        for (long s = (long)TotalBlocks * unit; s < Blocks.Length; s++)
            Blocks[s].Kind = BlockKind.OutsideFileSystem;

        // 256 take entries of 64 bytes from 0x2000 reach 0x6000, the end of the three blocks read.
        for (int i = 0; i < 256; i++)
        {
            int at = 0x2000 + 64 * i;
            var e = head.AsSpan(at, 64);
            // Byte 28 is the status: 0 skips the entry, and anything but 01 is reported yet still
            // read.
            if (e[28] == 0) continue;
            string name = AkaiText.Name(e[..12]);
            // periphery, at 12, is the first cluster of the take's sample chain, and startCluster,
            // at 14, the first of an envelope chain claimed without data.
            int periphery = U16(e, 12);
            int startCluster = U16(e, 14);
            // Both are word counts: the size is 2 × (rateWord − endWord) bytes from byte 2 ×
            // endWord, so 1000 and 45100 give 88200 bytes from byte 2000. With no sample chain, or
            // rateWord below endWord, the size is 0.
            uint endWord = BinaryPrimitives.ReadUInt32LittleEndian(e[16..]);
            uint rateWord = BinaryPrimitives.ReadUInt32LittleEndian(e[20..]);
            int sampleRate = U16(e, 30);
            var (sector, offset) = Place(0, at);
            var take = new DiskEntry
            {
                Name = name.Length > 0 ? name : $"take {i + 1}",
                Type = EntryType.File,
                HeaderBlock = sector,
                HeaderOffset = offset,
                Parent = Root,
                Size = periphery == 0 || rateWord < endWord ? 0 : 2L * (rateWord - endWord),
                Protection = e[28],
                TypeText = $"DD take, {(e[29] == 0 ? "mono" : "stereo")}, {sampleRate:N0} Hz",
                AkaiStart = periphery,
                HeaderChecksumOk = true,
            };
            Root.Children.Add(take);
            if (e[28] != 0x01)
                Problem(sector, $"{take.Name}: its entry's status is {e[28]:X2}, where a take's is 01");
            if (rateWord < endWord)
            {
                take.Problems.Add($"its end word {rateWord:N0} is before its start word {endWord:N0}");
                Problem(sector, $"{take.Name}: its end word {rateWord:N0} is before its start word {endWord:N0}");
            }
            takeStarts[take] = 2L * endWord;
            int clusters = periphery != 0 ? ClaimClusters(take, periphery, true) : 0;
            // Each cluster holds 32 × 8192 = 262144 bytes; a take whose end byte passes what its
            // chain holds is reported.
            long capacity = clusters * ClusterBlocks * (long)BlockBytes;
            if (periphery != 0 && 2L * rateWord > capacity)
            {
                string why = $"its samples run to byte {2L * rateWord:N0}; its chain of {clusters} clusters holds {capacity:N0}";
                take.Problems.Add(why);
                Problem(sector, $"{take.Name}: {why}");
            }
            if (startCluster != 0) ClaimClusters(take, startCluster, false);
        }
        Finish();
    }

    /// <summary>A cluster chain by the FAT, to 0xFFFF, a free or bad cluster, or the system's one. The
    /// take's blocks are its samples' in order; the envelopes' aren't in any list.</summary>
    private int ClaimClusters(DiskEntry take, int first, bool data)
    {
        // Walks cluster numbers through Fat until DdEnd; a number outside 1 to Fat.Count − 1, a
        // repeat, or a free, bad or system entry stops it with a problem on the take.
        var seen = new HashSet<int>();
        int c = first, count = 0;
        string what = data ? "sample" : "envelope";
        while (true)
        {
            string? stop;
            if (c <= 0 || c >= Fat.Count)
            {
                stop = count == 0 ? $"its {what} starts at cluster {c}, which is not a data cluster"
                                  : $"its {what}'s chain points to cluster {c}, past the partition's {Fat.Count:N0}";
                take.Problems.Add(stop);
                Problem(take.HeaderBlock, take.Name + ": " + stop);
                break;
            }
            if (!seen.Add(c))
            {
                stop = $"its {what}'s chain loops back to cluster {c}";
                take.Problems.Add(stop);
                Problem(take.HeaderBlock, $"{take.Name}: {stop}");
                break;
            }
            count++;
            // Every sector of the cluster's 32 blocks is claimed; sample sectors are numbered and
            // listed in chain order, envelope ones get Sequence 0.
            for (int b = c * ClusterBlocks; b < (c + 1) * ClusterBlocks; b++)
                foreach (int s in SectorsOf(b))
                {
                    var info = Blocks[s];
                    info.Claims.Add(take);
                    if (info.Claims.Count == 1)
                    {
                        info.Owner = take;
                        info.Kind = BlockKind.Data;
                        info.Sequence = data ? take.DataBlocks.Count + 1 : 0;
                    }
                    if (data) take.DataBlocks.Add(s);
                }

            // The next cluster is read after the current one is claimed, so the cluster holding
            // DdEnd belongs to the take; a next past the FAT is caught at the loop's top.
            int next = Fat[c];
            if (next == DdEnd) break;
            if (next == FatFree || next == FatBad || next == DdSystem)
            {
                stop = $"its {what}'s chain runs into cluster {c}, whose FAT entry is {next:X4}";
                take.Problems.Add(stop);
                Problem(take.HeaderBlock, take.Name + ": " + stop);
                break;
            }
            c = next;
        }
        return count;
    }

    /// <summary>A file's bytes: its data sectors in order, from a take's start on, up to its size.</summary>
    public override byte[] ReadFile(DiskEntry e)
    {
        // start is 0 for files and volumes; only takes have one.
        long start = takeStarts.GetValueOrDefault(e);
        long available = (long)e.DataBlocks.Count * sectorBytes;
        // The size, cut to what the sectors after start hold and never below 0: 176 sectors of 512
        // bytes from byte 2000 give at most 88112.
        long length = Math.Max(0, Math.Min(e.Size, available - start));
        var file = new byte[length];
        long read = 0;
        while (read < length)
        {
            long at = start + read;
            // DataBlocks[sector] indexes the file's own sector list, not the disk: byte 2000 is in
            // its fourth sector at offset 464, so the first chunk is 48 bytes and each copy ends
            // at a sector's end.
            int sector = (int)(at / sectorBytes);
            int offset = (int)(at % sectorBytes);
            int chunk = (int)Math.Min(sectorBytes - offset, length - read);
            disk.Block(e.DataBlocks[sector]).Slice(offset, chunk).CopyTo(((Span<byte>)file).Slice((int)read));
            read += chunk;
        }
        return file;
    }

    /// <summary>A block's FAT entry in words; on a DD partition, that of the block's cluster.</summary>
    public string FatEntryText(int block)
    {
        // A DD partition's FAT is per cluster, so block 70 shows cluster 2's entry, and a cluster
        // past the FAT shows "–".
        if (Kind == Layout.DdPartition)
        {
            int c = block / ClusterBlocks;
            return c >= Fat.Count ? "–" : Fat[c] switch
            {
                FatFree => "free",
                FatBad => "bad",
                DdSystem => "system",
                DdEnd => "end of a chain",
                int next => $"next cluster {next}",
            };
        }
        // Blocks past the FAT or past TotalBlocks show "–".
        if (block >= Fat.Count || block >= TotalBlocks) return "–";
        int b = Fat[block];
        // A system block may hold 0x4000, 0 on floppies whose FAT leaves the system free, or
        // 0xFFFF on an S900 hard disk; anything else is shown in hex.
        if (block < SystemBlocks)
            return b switch
            {
                FatSystem => "system",
                FatFree => "0, system (as an S900 marks it)",
                System900Hd => "system",
                _ => $"{b:X4}",
            };
        // In a data block 0x8000 ends an S900 file but elsewhere the second block of an S3000
        // directory, and on a sampler partition 0x4000 ends an S1000 volume's one-block directory,
        // as ReadSamplerPartition checks.
        return b switch
        {
            FatFree => "free",
            FatBad => "bad",
            End1000 => "end of a file",
            End900 => Kind == Layout.S900HardDisk || Family == "S900" ? "end of a file" : "end of an S3000 volume's directory",
            FatSystem => Kind == Layout.SamplerPartition ? "end of an S1000 volume's directory" : "system",
            _ when b < TotalBlocks => $"next block {b}",
            _ => $"{b:X4}, no block",
        };
    }
}
