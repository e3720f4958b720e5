/*
 * Analyses an Amiga DOS disk image block by block. Analyse builds the volume and runs one pass
 * over it. The pass labels reserved and out-of-range blocks, checks the bootblock's type and
 * checksum, and finds the root at the middle of the partition. It then reads the bitmap, walks the
 * directory tree from the root, looks for deleted file headers and orphan blocks, and finally
 * compares block usage with the bitmap. Each block's kind, owner and sequence number are recorded
 * through Claim, which also reports a block that two entries claim.
 */
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Amiga.FileSystem;

/// <summary>
/// An Amiga DOS volume: the bootblock, the root and bitmap blocks and the directory tree, checked block
/// by block. Every pointer is checked against the file system's bounds before it is followed.
/// </summary>
public sealed class AmigaVolume : Volumes.DiskVolume
{
    /// <summary>
    /// Every block checksum and every offset below assumes 512-byte blocks.
    /// </summary>
    private const int BlockSize = 512;
    /// <summary>
    /// The number of longwords in a directory's hash table. It is also the number of data block
    /// pointers that a file header or an extension block can list.
    /// </summary>
    private const int HashSize = 72;
    /// <summary>
    /// Primary types, read at offset 0, for header blocks (root, directories, files, links), OFS
    /// data blocks, file extension blocks and directory cache blocks.
    /// </summary>
    private const uint THeader = 2u;
    private const uint TData = 8u;
    private const uint TList = 16u;
    private const uint TDirCache = 33u;
    /// <summary>
    /// Secondary types, read as a signed longword at offset 508; the negative values mark files and
    /// file hard links.
    /// </summary>
    private const int StRoot = 1;
    private const int StUserDir = 2;
    private const int StSoftLink = 3;
    private const int StLinkDir = 4;
    private const int StFile = -3;
    private const int StLinkFile = -4;

    /// <summary>
    /// Header blocks the tree walk has already reached, shared by every directory. A block reached
    /// a second time, whether through a loop in a hash chain or from another directory, is reported
    /// and not walked again.
    /// </summary>
    private readonly HashSet<int> visited = new();

    /// <summary>
    /// The low byte of the bootblock tag, 0 to 7 for the known variants; it stays -1 when the
    /// bootblock is not a DOS one.
    /// </summary>
    public int DosType { get; private set; } = -1;
    public bool IsDos { get; private set; }

    /// <summary>The bootblock's first longword: the disk type tag.</summary>
    public uint BootDiskType { get; private set; }
    /// <summary>
    /// True when the stored checksum at longword 1 equals BootChecksum over the whole 1,024 bytes.
    /// </summary>
    public bool BootChecksumOk { get; private set; }

    /// <summary>
    /// Odd DOS types are FFS and even ones OFS; the type decides the data block layout used in
    /// ReadFileBlocks and ReadFile.
    /// </summary>
    public bool IsFfs => DosType is 1 or 3 or 5 or 7;
    public bool IsInternational => DosType >= 2;
    /// <summary>
    /// Only DOS4 and DOS5 make WalkDirectory follow a directory's cache block chain.
    /// </summary>
    public bool HasDirectoryCache => DosType is 4 or 5;

    public int RootBlock { get; private set; }
    public bool RootValid { get; private set; }
    public System.DateTime? Created { get; private set; }
    public System.DateTime? Altered { get; private set; }
    public System.DateTime? RootAltered { get; private set; }

    /// <summary>
    /// Set only when the root's bitmap flag longword is exactly all ones.
    /// </summary>
    public bool BitmapValidFlag { get; private set; }
    /// <summary>
    /// Bitmap block numbers in the order the root and its extension chain list them; each block's
    /// position decides which range of blocks it covers.
    /// </summary>
    public List<int> BitmapBlocks { get; } = [];

    /// <summary>Blocks from here on are outside the file system.</summary>
    public int FileSystemBlocks { get; private set; }

    private AmigaVolume(Disks.DiskImage disk) : base(disk) { }

    public override bool HasFileSystem => IsDos;
    public override string FileSystemName => DosTypeName;

    /// <summary>
    /// A DOS tag with a type above 7 prints as its number, and a non-DOS tag is named by
    /// OtherFileSystem.
    /// </summary>
    public string DosTypeName => DosType switch
    {
        0 => "DOS0 OFS",
        1 => "DOS1 FFS",
        2 => "DOS2 OFS international",
        3 => "DOS3 FFS international",
        4 => "DOS4 OFS directory cache",
        5 => "DOS5 FFS directory cache",
        6 => "DOS6 OFS long names",
        7 => "DOS7 FFS long names",
        _ => IsDos ? $"DOS{DosType}" : OtherFileSystem(BootDiskType),
    };

    /// <summary>The partition's own file system, named by the tag in its bootblock.</summary>
    private static string OtherFileSystem(uint type) => (type & ~0xFFu) switch
    {
        0x50465300 => $"{Disks.HardDisk.DosTypeText(type)} Professional File System",      // "PFS"
        0x50445300 => $"{Disks.HardDisk.DosTypeText(type)} Professional File System, direct SCSI", // "PDS"
        0x53465300 => $"{Disks.HardDisk.DosTypeText(type)} Smart File System",             // "SFS"
        _ => "not a DOS disk",
    };

    // Counted over the file system's blocks only, the reserved boot blocks as used.
    public override int UsedBlocks => Blocks.Take(FileSystemBlocks).Count(b => b.BitmapFree == false) + Math.Min(disk.Reserved, FileSystemBlocks);
    /// <summary>
    /// Blocks the bitmap does not cover keep BitmapFree null and count as neither used nor free
    /// here.
    /// </summary>
    public override int FreeBlocks => Blocks.Take(FileSystemBlocks).Count(b => b.BitmapFree == true);

    /// <summary>Blocks that hold data of a file but that the bitmap lists as free.</summary>
    public IEnumerable<int> UsedButMarkedFree =>
        System.Linq.Enumerable.Range(2, Math.Max(0, FileSystemBlocks - 2))
              .Where(b => Blocks[b].BitmapFree == true && Blocks[b].Kind is not (BlockKind.Free or BlockKind.Deleted or BlockKind.Orphan));

    /// <summary>
    /// The entries dated more than a second after the volume's most recent change, which AmigaDOS keeps
    /// in the root block's date fields.
    /// </summary>
    public IEnumerable<DiskEntry> EntriesAfterLastChange
    {
        get
        {
            // Without a readable change date in the root there is nothing to compare against. The
            // one-second margin leaves out entries from the same second: with Altered at 12:00:00,
            // an entry at 12:00:01 is left out and one at 12:00:01.02 is listed.
            if (Altered is not { } since)
                return [];
            return AllEntries.Where(e => e.Date is { } d && d > since.AddSeconds(1));
        }
    }

    /// <summary>
    /// The constructor is private, so this is the only way to get a volume; the scan runs here
    /// once, and every property is set when it returns.
    /// </summary>
    public static AmigaVolume Analyse(Disks.DiskImage disk)
    {
        var v = new AmigaVolume(disk);
        v.Run();
        return v;
    }

    // ----- Low level access ---------------------------------------------------------------------------

    private ReadOnlySpan<byte> Block(int n) => disk.Block(n);
    /// <summary>
    /// Longwords are big endian, and the offset is a byte position within the block.
    /// </summary>
    private uint U32(int block, int offset) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(Block(block)[offset..]);
    /// <summary>
    /// Block pointers are read signed, so a corrupt very large pointer comes out negative and fails
    /// InFileSystem.
    /// </summary>
    private int S32(int block, int offset) => unchecked((int)U32(block, offset));

    /// <summary>
    /// A pointer must fall in this range before it is followed: past the reserved boot blocks and
    /// before the end of the file system.
    /// </summary>
    private bool InFileSystem(int block) => block >= disk.Reserved && block < FileSystemBlocks;

    /// <summary>
    /// True when the longwords of the block, read big endian, sum to zero.
    /// </summary>
    public static bool NormalChecksumOk(ReadOnlySpan<byte> block)
    {
        // The addition wraps modulo 2^32, so the block passes when its checksum longword cancels
        // the sum of the other 127.
        uint sum = 0;
        for (int i = 0; i < BlockSize; i += 4)
            sum += System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(block[i..]);
        return sum == 0;
    }

    /// <summary>
    /// The boot sum: the 1,024 bytes of the bootblock added as unsigned 32-bit words, with longword 1
    /// taken as zero and every carry added back in, then inverted.
    /// </summary>
    public static uint BootChecksum(ReadOnlySpan<byte> bootblock)
    {
        uint sum = 0;
        for (int i = 0; i < 1024; i += 4)
        {
            // Longword 1 holds the stored checksum, so it is left out of its own sum.
            uint word = i == 4 ? 0 : System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bootblock[i..]);
            uint before = sum;
            sum += word;
            // An unsigned wrap shows as a result smaller than before, and adding one puts the lost
            // carry back; for example, 0xFFFFFFFF plus 2 wraps to 1, which then becomes 2.
            if (sum < before)
                sum++;
        }
        return unchecked(~sum);
    }

    /// <summary>A BSTR: one length byte, then the name (at most <paramref name="max"/> characters).</summary>
    private string Bstr(int block, int offset, int max)
    {
        var span = Block(block);
        // The length byte is capped at max, so a damaged length cannot read past the name field;
        // the bytes are decoded as Latin-1.
        int length = Math.Min(span[offset], max);
        return System.Text.Encoding.Latin1.GetString(span.Slice(offset + 1, length));
    }

    private static readonly System.DateTime Epoch = new(1978, 1, 1);

    /// <summary>Days since 1 Jan 1978, minutes since midnight, and ticks (1/50 s); null for an unset date.</summary>
    private System.DateTime? Date(int block, int offset)
    {
        // The three longwords combine into one date: days 1, minutes 60 and ticks 150 give 2 Jan
        // 1978 01:00:03.
        uint days = U32(block, offset), minutes = U32(block, offset + 4), ticks = U32(block, offset + 8);
        if (days == 0 && minutes == 0 && ticks == 0)
            return null;
        // Minutes of a full day or more, ticks of a full minute or more, or more than 200,000 days
        // also give null, so a damaged field never reaches the DateTime arithmetic.
        if (days > 200000 || minutes >= 1440 || ticks >= 3000)
            return null;
        return Epoch.AddDays(days).AddMinutes(minutes).AddSeconds(ticks / 50.0);
    }

    /// <summary>
    /// Records that the owner uses the block, with an optional checksum result. Block numbers
    /// outside the image are ignored. A call with no owner sets the kind without adding a claim.
    /// </summary>
    private void Claim(int block, BlockKind kind, DiskEntry? owner, int sequence = 0, bool? checksum = null)
    {
        if (block < 0 || block >= Blocks.Length)
            return;
        var b = Blocks[block];
        if (owner != null)
        {
            // A second, different owner is reported against the first owner listed, and both
            // owners stay in Claims.
            if (b.Claims.Count > 0 && !b.Claims.Contains(owner))
                Problem(block, $"block {block} is claimed by {Describe(b.Claims[0])} and by {Describe(owner)}");
            if (!b.Claims.Contains(owner))
                b.Claims.Add(owner);
        }
        // Kind, owner and sequence follow the latest call only while at most one owner holds the
        // block. Once two owners do, the labels set before the conflict stay, while a repeat claim
        // by the same owner still overwrites them.
        if (b.Claims.Count <= 1)
        {
            b.Kind = kind;
            b.Owner = owner;
            b.Sequence = sequence;
            if (checksum.HasValue)
                b.ChecksumOk = checksum;
        }
    }

    private static string Describe(DiskEntry e) => e.Path.Length > 0 ? e.Path : "the root";

    // ----- Scanning -----------------------------------------------------------------------------------

    private void Run()
    {
        // A floppy's file system covers at most 160 tracks.
        int sectors = disk.Geometry.SectorsPerTrack;
        // With 11 sectors per track, a floppy gets at most 1,760 blocks; a hard disk partition
        // uses every sector in the image.
        FileSystemBlocks = disk.IsHardDisk ? disk.Sectors.Count : Math.Min(disk.Sectors.Count, 160 * sectors);
        for (int n = FileSystemBlocks; n < Blocks.Length; n++)
            Blocks[n].Kind = BlockKind.OutsideFileSystem;
        // Reserved blocks are labelled after the out-of-range ones, so Boot wins where the two
        // ranges overlap.
        for (int n = 0; n < Math.Min(disk.Reserved, Blocks.Length); n++)
            Blocks[n].Kind = BlockKind.Boot;

        // The bootblock: the first two blocks.
        var bootblock = new byte[1024];
        // The bootblock spans blocks 0 and 1; on a one-block image its second half stays zero.
        Block(0).CopyTo(bootblock);
        if (Blocks.Length > 1)
            Block(1).CopyTo(bootblock.AsSpan(BlockSize));
        BootDiskType = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bootblock);
        uint sum = BootChecksum(bootblock);
        BootChecksumOk = sum == System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bootblock.AsSpan(4));

        // Only the top three bytes are compared, so any low byte passes here and becomes DosType.
        if ((BootDiskType & ~0xFFu) != 0x444F5300u)   // "DOS"
        {
            IsDos = false;
            // Without a DOS file system no later block can be read, so the root, bitmap, tree and
            // orphan passes are all skipped by the return below.
            for (int n = 2; n < FileSystemBlocks; n++)
                Blocks[n].Kind = BlockKind.Unknown;
            // A partition typed for another file system with nothing past block 0 was never formatted.
            if (disk.IsHardDisk && OtherFileSystem(BootDiskType) != "not a DOS disk"
                && Enumerable.Range(1, FileSystemBlocks - 1).All(b => Block(b).IndexOfAnyExcept((byte)0) < 0))
                Problem(0, "only block 0 holds anything: the partition has its type ("
                    + Disks.HardDisk.DosTypeText(BootDiskType) + ") but was never formatted");
            return;
        }

        IsDos = true;
        DosType = (int)BootDiskType & 0xFF;
        if (DosType > 7)
            Problem(0, $"DOS type {DosType} is not one AmigaDOS defines");

        // The root sits in the middle of the partition: with 2 reserved blocks and 1,760 blocks it
        // is (2 + 1760 - 1) / 2 = 880. PartitionBlocks, when given, is the partition's full size,
        // which a truncated image can fall short of.
        RootBlock = (int)((disk.Reserved + (disk.PartitionBlocks ?? FileSystemBlocks) - 1) / 2);
        if (RootBlock >= FileSystemBlocks)
        {
            // An image that stops before the root cannot be walked at all, so nothing further is
            // read.
            Problem(null, $"the root, block {RootBlock:N0}, lies past the image's end: the image holds {FileSystemBlocks:N0} of the partition's {disk.PartitionBlocks:N0} blocks");
            return;
        }

        // ReadRoot comes first: it sets RootValid, which ReadBitmap and the walk test, and creates
        // Root, which claims the bitmap blocks. FindUnowned needs both the walk's claims and the
        // bitmap's BitmapFree values. CompareBitmap counts the orphans that FindUnowned labels.
        ReadRoot();
        ReadBitmap();

        if (RootValid)
        {
            // The root is marked visited before the walk, so a chain that points back at it is
            // reported as a loop.
            visited.Add(RootBlock);
            WalkDirectory(RootBlock, Root);
        }

        FindUnowned();
        CompareBitmap();
    }

    /// <summary>
    /// Reads the root block: the volume's name, its dates and the bitmap flag.
    /// </summary>
    private void ReadRoot()
    {
        int b = RootBlock;
        bool sum = NormalChecksumOk(Block(b));
        // The root entry is created and claimed even when the block proves not to be a root, so
        // the block still gets a label; RootValid stays false in that case.
        Root = new DiskEntry { Name = "", Type = EntryType.Directory, HeaderBlock = b, HeaderChecksumOk = sum };
        Claim(b, BlockKind.Root, Root, 0, sum);

        // A root carries primary type 2 at offset 0 and secondary type 1 at offset 508.
        if (U32(b, 0) != 2 || S32(b, 508) != 1)
        {
            Problem(b, $"block {b} is not a root block (type {U32(b, 0)}, secondary type {S32(b, 508)})");
            return;
        }
        RootValid = true;
        if (!sum)
            Problem(b, "the root block's checksum is wrong");
        if (U32(b, 12) != HashSize)
            Problem(b, $"the root's hash table size is {U32(b, 12)}, not {HashSize}");

        Name = Bstr(b, 432, 30);
        RootAltered = Date(b, 420);
        Altered = Date(b, 472);
        Created = Date(b, 484);
        BitmapValidFlag = U32(b, 312) == 0xFFFFFFFF;
        if (!BitmapValidFlag)
            Problem(b, "the root says the bitmap is not valid: the disk was not validated after its last write");
    }

    // ----- The bitmap ---------------------------------------------------------------------------------

    private void ReadBitmap()
    {
        if (!RootValid)
            return;
        // 25 pointers in the root block, another 127 per extension block
        for (int i = 0; i < 25; i++)
        {
            // Root offsets 316 to 412 hold the 25 bitmap pointers. A zero slot is skipped rather
            // than ending the list, and an out-of-range pointer is reported and skipped.
            int b = S32(RootBlock, 316 + i * 4);
            if (b != 0)
            {
                if (!InFileSystem(b)) { Problem(RootBlock, $"bitmap pointer {i} is block {b}, outside the disk"); continue; }
                BitmapBlocks.Add(b);
                bool sum = NormalChecksumOk(Block(b));
                Claim(b, BlockKind.Bitmap, Root, 0, sum);
                if (!sum)
                    Problem(b, $"bitmap block {b}'s checksum is wrong");
            }
        }

        var seen = new HashSet<int>();
        // The extension chain starts at root offset 416 and continues through each block's last
        // longword; the seen set stops a chain that loops back on itself.
        for (int nb = S32(RootBlock, 416); nb != 0; nb = S32(nb, 508))
        {
            if (!InFileSystem(nb) || !seen.Add(nb))
            {
                Problem(RootBlock, $"bitmap extension block {nb} is outside the disk or seen before");
                break;
            }
            Claim(nb, BlockKind.Bitmap, Root);
            // Each extension block's first 127 longwords are further bitmap pointers, numbered on
            // from 25 in the messages.
            for (int i = 0; i < 127; i++)
            {
                int b = S32(nb, i * 4);
                if (b != 0)
                {
                    if (!InFileSystem(b)) { Problem(nb, $"bitmap pointer {25 + i} is block {b}, outside the disk"); continue; }
                    BitmapBlocks.Add(b);
                    bool sum = NormalChecksumOk(Block(b));
                    Claim(b, BlockKind.Bitmap, Root, 0, sum);
                    if (!sum)
                        Problem(b, $"bitmap block {b}'s checksum is wrong");
                }
            }
        }
        if (BitmapBlocks.Count == 0)
        {
            Problem(RootBlock, "the root points to no bitmap block");
            return;
        }

        int reserved = disk.Reserved;
        // Each bitmap block holds 127 longwords after its checksum, which is 4,064 bits, one per
        // block counted from the first non-reserved block. With 2 reserved blocks, block 4,070 is
        // index 4,068, which gives set 1, n 4, the longword at offset 4 and bit 4. Blocks past the
        // listed bitmap blocks keep BitmapFree unset.
        for (int lb = reserved; lb < FileSystemBlocks; lb++)
        {
            int i = lb - reserved;
            int set = i / 4064;
            if (set >= BitmapBlocks.Count)
                break;
            int n = i % 4064;
            uint words = U32(BitmapBlocks[set], 4 + (n / 32) * 4);
            Blocks[lb].BitmapFree = (words & (1u << (n % 32))) != 0;   // a set bit means free
        }
    }

    // ----- The tree -----------------------------------------------------------------------------------

    /// <summary>Reads a directory's hash chains, then its directory cache blocks.</summary>
    private void WalkDirectory(int dirBlock, DiskEntry dir)
    {
        // the hash table: 72 longwords at offset 24
        for (int slot = 0; slot < HashSize; slot++)
        {
            // Each slot heads a chain of headers that share a hash value, linked through offset
            // 496 of each header.
            int b = S32(dirBlock, 24 + slot * 4);
            // The guard caps a chain at FileSystemBlocks steps, as a second stop besides the
            // visited set.
            int guard = 0;
            while (b != 0)
            {
                if (!InFileSystem(b))
                {
                    Problem(dirBlock, $"{DescribeDir(dir)} points to block {b}, outside the disk");
                    break;
                }
                if (!visited.Add(b))
                {
                    Problem(b, $"block {b} is reached twice from {DescribeDir(dir)}: a loop or a cross link");
                    break;
                }
                // ReadEntry recurses into subdirectories before it returns. A null result ends
                // this chain, because the bad block's next pointer is not read.
                var entry = ReadEntry(b, dir);
                if (entry == null)
                    break;
                dir.Children.Add(entry);
                b = S32(b, 496);
                if (++guard > FileSystemBlocks)
                    break;
            }
        }
        // Sorting runs once all 72 chains are read, so children are listed by case-insensitive
        // name rather than in hash order.
        dir.Children.Sort((a, c) => string.Compare(a.Name, c.Name, StringComparison.OrdinalIgnoreCase));

        if (HasDirectoryCache)
        {
            // The cache chain starts at header offset 504 and links through offset 16. It stops at
            // zero, at a pointer outside the file system, after 1,000 blocks, or at the first
            // block of the wrong type, which is claimed before its type is tested.
            int nc = S32(dirBlock, 504), guard = 0;
            for (; nc != 0 && InFileSystem(nc) && guard++ < 1000; nc = S32(nc, 16))
            {
                bool sum = NormalChecksumOk(Block(nc));
                Claim(nc, BlockKind.DirectoryCache, dir, 0, sum);
                if (U32(nc, 0) != TDirCache) { Problem(nc, $"block {nc} should be a directory cache block"); break; }
                if (!sum)
                    Problem(nc, $"directory cache block {nc}'s checksum is wrong");
            }
        }
    }

    private static string DescribeDir(DiskEntry dir) => dir.Path.Length > 0 ? dir.Path : "the root";

    private DiskEntry? ReadEntry(int block, DiskEntry parent)
    {
        bool sum = NormalChecksumOk(Block(block));
        // A header must carry type 2 and its own block number at offset 4. Anything else is
        // labelled Orphan under the parent and ends the chain.
        if (U32(block, 0) != THeader || S32(block, 4) != block)
        {
            Problem(block, $"{DescribeDir(parent)} points to block {block}, which is not a header block");
            Claim(block, BlockKind.Orphan, parent);
            return null;
        }
        int type = S32(block, 508);
        var entryType = type switch
        {
            StFile => EntryType.File,
            StUserDir => EntryType.Directory,
            StSoftLink => EntryType.SoftLink,
            StLinkDir => EntryType.HardLinkDirectory,
            StLinkFile => EntryType.HardLinkFile,
            _ => (EntryType?)null,
        };
        if (entryType == null)
        {
            // An unknown secondary type returns without claiming the block, so the block keeps
            // whatever label it had.
            Problem(block, $"block {block} has the unknown secondary type {type}");
            return null;
        }
        // Soft links keep their target path as a zero-terminated string at offset 24. Hard links
        // keep only the target's block number from offset 468, which is not followed.
        string? linkTarget = entryType switch
        {
            EntryType.SoftLink => ReadCString(block, 24, 288),
            EntryType.HardLinkFile or EntryType.HardLinkDirectory => $"block {S32(block, 468)}",
            _ => null,
        };

        // Only files take a size from offset 324; directories and links get 0.
        var e = new DiskEntry
        {
            Name = Bstr(block, 432, 30),
            Type = entryType.Value,
            HeaderBlock = block,
            Parent = parent,
            Size = entryType == EntryType.File ? (uint)U32(block, 324) : 0,
            Protection = U32(block, 320),
            Date = Date(block, 420),
            Comment = Bstr(block, 328, 79),
            LinkTarget = linkTarget,
            HeaderChecksumOk = sum,
        };
        if (!sum)
            e.Problems.Add("header checksum wrong");
        // Offset 500 should point back to the directory in which the entry was found.
        if (S32(block, 500) != parent.HeaderBlock)
            e.Problems.Add($"its parent field says {S32(block, 500)}, not {parent.HeaderBlock}");

        // Directories recurse at once, so the whole subtree is read and claimed before this
        // entry's own problems are reported below.
        switch (entryType)
        {
            case EntryType.Directory:
                Claim(block, BlockKind.Directory, e, 0, sum);
                WalkDirectory(block, e);
                break;
            case EntryType.File:
                Claim(block, BlockKind.FileHeader, e, 0, sum);
                ReadFileBlocks(e, claim: true);
                break;
            case EntryType.SoftLink:
                Claim(block, BlockKind.SoftLink, e, 0, sum);
                break;
            default:
                Claim(block, BlockKind.HardLink, e, 0, sum);
                break;
        }
        // Problems collected on the entry, including those from ReadFileBlocks, are also reported
        // against its header block.
        foreach (var p in e.Problems)
            Problem(block, $"{e.Path}: {p}");
        return e;
    }

    private string ReadCString(int block, int offset, int max)
    {
        // The search for the terminator is limited to max bytes; if none is found, the whole field
        // is taken.
        var span = Block(block).Slice(offset, max);
        int end = span.IndexOf((byte)0);
        return System.Text.Encoding.Latin1.GetString(end < 0 ? span : span[..end]);
    }

    /// <summary>The header's own data block pointers, then each extension's.</summary>
    private void ReadFileBlocks(DiskEntry e, bool claim)
    {
        // FindUnowned passes claim false for deleted files. Their blocks are then only labelled
        // Deleted where no live entry claims them, so a deleted file never takes over a live
        // file's block.
        int header = e.HeaderBlock, block = header;
        int guard = 0;
        var badHeaders = new List<int>();     // extension blocks' header pointers that are wrong
        var badExtensions = new List<int>();  // data blocks naming another block as their header
        var extensionsAgree = new List<int>();// data blocks naming their own extension as their header
        var extensionOf = new List<int>();    // the block that lists each data block

        while (true)
        {
            // Offset 8 holds how many pointers this block uses; a negative count, or one above 72,
            // stops the walk.
            int count = S32(block, 8);
            if (count < 0 || count > HashSize)
            {
                e.Problems.Add($"block {block} lists {count} data blocks, more than fit");
                break;
            }
            for (int i = 0; i < count; i++)
            {
                // Pointers fill the table from its end: the first data block is at offset 24 + 71
                // * 4 = 308, the second at 304. Only in-range pointers are added, so DataBlocks
                // and extensionOf stay aligned index by index.
                int b = S32(block, 24 + (HashSize - 1 - i) * 4);   // backwards from the end of the table
                if (!InFileSystem(b))
                    e.Problems.Add($"data block pointer {e.DataBlocks.Count + 1} is {b}, outside the disk");
                else
                {
                    e.DataBlocks.Add(b);
                    extensionOf.Add(block);
                }
            }
            int next = S32(block, 504);
            if (next == 0)
                break;
            // The guard bounds an extension chain that loops, as well as one that leaves the file
            // system.
            if (!InFileSystem(next) || ++guard > FileSystemBlocks)
            {
                e.Problems.Add($"extension pointer {next} is outside the disk");
                break;
            }
            bool sum = NormalChecksumOk(Block(next));
            if (claim)
                Claim(next, BlockKind.FileExtension, e, 0, sum);
            else if (Blocks[next].Claims.Count == 0)
            {
                Blocks[next].Kind = BlockKind.Deleted;
            }
            // The extension is recorded before its type is checked, so a wrong block still shows
            // in ExtensionBlocks.
            e.ExtensionBlocks.Add(next);
            if (U32(next, 0) != TList || S32(next, 4) != next)
            {
                e.Problems.Add($"block {next} is not an extension block (type {U32(next, 0)})");
                break;
            }
            // Offset 500 of an extension should name the file header; wrong values are collected
            // and summarised once per distinct value.
            int back = S32(next, 500);
            if (back != header)
                badHeaders.Add(back);
            if (!sum)
                e.Problems.Add($"extension block {next}'s checksum is wrong");
            block = next;
        }

        // OFS data blocks carry 488 bytes after a 24-byte header, FFS ones a full 512. For
        // example, 1,000 bytes need 3 OFS blocks or 2 FFS blocks, and an empty file needs none.
        long expected = IsFfs ? (e.Size + 511) / 512 : (e.Size + 487) / 488;
        if (e.DataBlocks.Count != expected)
            e.Problems.Add($"{e.DataBlocks.Count} data blocks for {e.Size:N0} bytes, where {expected} are needed");

        // Data blocks: on OFS each carries its type, its header, its sequence number and the next block.
        for (int i = 0; i < e.DataBlocks.Count; i++)
        {
            int b = e.DataBlocks[i];
            bool? sum = null;
            // FFS data blocks hold raw data with no block header to check
            if (!IsFfs)
            {
                sum = NormalChecksumOk(Block(b));
                if (U32(b, 0) != TData)
                    e.Problems.Add($"data block {i + 1} (block {b}) is not a data block (type {U32(b, 0)})");
                else
                {
                // An OFS data block names its file header at offset 4. A value equal to the
                // extension that lists the block is counted apart from other wrong values.
                int back = S32(b, 4);
                if (back != header)
                {
                    if (back == extensionOf[i])
                        extensionsAgree.Add(back);
                    else
                        badExtensions.Add(back);
                }
                // Offset 8 is the block's 1-based sequence number within the file.
                if (S32(b, 8) != i + 1)
                    e.Problems.Add($"data block {i + 1} (block {b}) says it is number {S32(b, 8)}");
                if (!sum.Value)
                    e.Problems.Add($"data block {i + 1} (block {b})'s checksum is wrong");
                }
                // On OFS each data block links to the next through offset 16, and the last one
                // holds 0; the list gathered from the pointer tables is the reference.
                int expectedNext = i + 1 < e.DataBlocks.Count ? e.DataBlocks[i + 1] : 0;
                int listedNext = S32(b, 16);
                if (listedNext != expectedNext)
                    e.Problems.Add($"data block {i + 1} (block {b}) says the next is {listedNext}, the list says {expectedNext}");
            }
            // The claim records the sequence number; on FFS the checksum stays null because no
            // block header is checked.
            if (claim)
                Claim(b, BlockKind.Data, e, i + 1, sum);
            else if (Blocks[b].Claims.Count == 0)
            {
                Blocks[b].Kind = BlockKind.Deleted;
                Blocks[b].Owner = e;
                Blocks[b].Sequence = i + 1;
            }
        }

        Summarise(e, badHeaders, e.ExtensionBlocks.Count, "extension block", "as their file", "not as AmigaDOS writes it");
        Summarise(e, badExtensions, e.DataBlocks.Count, "data block", "as their header", "not the header the data was written with");
        // This case is reported as a single count rather than once per value.
        if (extensionsAgree.Count > 0)
            e.Problems.Add($"{extensionsAgree.Count} of {e.DataBlocks.Count} data blocks name the extension block that lists them as their header, not the file header: not as AmigaDOS writes it");
    }

    /// <summary>One problem per distinct value, not one per block, for a condition that affects whole groups of blocks.</summary>
    private void Summarise(DiskEntry e, List<int> values, int total, string what, string role, string meaning)
    {
        if (values.Count == 0)
            return;
        // One message is made for each distinct wrong value. With 5 data blocks that all name
        // block 900, it reads "all 5 data blocks name block 900"; if only 3 of them do, it reads
        // "3 of 5 data blocks".
        foreach (var group in values.GroupBy(v => v))
        {
            int n = group.Count();
            string count = n == total ? $"all {n} {what}s" : $"{n} of {total} {what}s";
            e.Problems.Add($"{count} name block {group.Key} {role}, not {e.HeaderBlock}: {meaning}");
        }
    }

    /// <summary>
    /// File header blocks that nothing in the tree names are taken as deleted files; then blocks the
    /// bitmap marks used that belong to nothing become orphans.
    /// </summary>
    private void FindUnowned()
    {
        if (!RootValid)
            return;
        // Blocks 0 and 1 are skipped. A candidate must be unclaimed, still labelled Free and a
        // file header that points to itself, with a correct checksum; the checksum test comes
        // last, so it only runs for blocks that pass the cheaper tests.
        for (int n = 2; n < FileSystemBlocks; n++)
        {
            var block = Block(n);
            if (Blocks[n].Claims.Count > 0 || Blocks[n].Kind != BlockKind.Free || U32(n, 0) != THeader || S32(n, 4) != n || S32(n, 508) != StFile || !NormalChecksumOk(block))
                continue;
            {
                var e = new DiskEntry
                {
                    Name = Bstr(n, 432, 30),
                    Type = EntryType.File,
                    HeaderBlock = n,
                    Size = U32(n, 324),
                    Protection = U32(n, 320),
                    Date = Date(n, 420),
                    Comment = Bstr(n, 328, 79),
                    Deleted = true,
                    HeaderChecksumOk = true,
                };
                // The entry has no Parent and goes only to DeletedFiles, not into the tree.
                Blocks[n].Kind = BlockKind.Deleted;
                Blocks[n].Owner = e;
                ReadFileBlocks(e, claim: false);
                DeletedFiles.Add(e);
            }
        }
        // This runs after every deleted file has labelled its blocks, so only blocks the bitmap
        // marks used that no live or deleted file reached become orphans. Blocks with no bitmap
        // bit stay Free.
        for (int n = 2; n < FileSystemBlocks; n++)
            if (Blocks[n].Kind == BlockKind.Free && Blocks[n].BitmapFree == false)
                Blocks[n].Kind = BlockKind.Orphan;
    }

    private void CompareBitmap()
    {
        int orphans = OrphanBlocks.Count();
        // Both counts are reported once for the whole volume, with no block attached.
        if (orphans > 0)
            Problem(null, $"{orphans} block{(orphans == 1 ? " is" : "s are")} marked used but belong to nothing");
        int stolen = UsedButMarkedFree.Count();
        if (stolen > 0)
            Problem(null, $"{stolen} block{(stolen == 1 ? " is" : "s are")} in use but marked free: a new file would overwrite them");
    }

    /// <summary>A file's contents: whole data blocks in order, each truncated to its byte count on OFS.</summary>
    public override byte[] ReadFile(DiskEntry e)
    {
        // The starting capacity is the size capped at 4 MiB; the stream still grows past that if
        // the blocks hold more.
        var ms = new System.IO.MemoryStream((int)Math.Min(e.Size, 4 * 1024 * 1024));
        foreach (int b in e.DataBlocks)
        {
            var block = Block(b);
            // FFS blocks are copied whole, while OFS blocks give their byte count at offset 12,
            // capped at 488, and their data starts at offset 24.
            if (IsFfs)
                ms.Write(block);
            else
            {
                int n = (int)Math.Min(System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(block[12..]), 488);
                ms.Write(block.Slice(24, n));
            }
            // the file ends at its declared length
            if (ms.Length >= e.Size)
                break;
        }
        var data = ms.ToArray();
        // The last block usually overshoots, so the array is cut to Size; a file whose blocks hold
        // less data than Size comes back shorter.
        return data.Length <= e.Size ? data : data[..(int)e.Size];
    }

    /// <summary>The bootblock proper: all 1,024 bytes when the disk has a second sector.</summary>
    public byte[] Bootblock()
    {
        // A disk with a single sector leaves the second 512 bytes zero.
        var b = new byte[1024];
        Block(0).CopyTo(b);
        if (disk.Sectors.Count > 1)
            Block(1).CopyTo(b.AsSpan(BlockSize));
        return b;
    }
}
