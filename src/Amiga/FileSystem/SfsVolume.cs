using System.Buffers.Binary;
using System.IO;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Amiga.FileSystem;

// The Smart File System. Checksums are stored big endian, whatever the file system's endian
// setting.
//
// A block is checksummed by adding up its 32-bit words as unsigned numbers, the checksum itself
// among them; one more than that total must come to zero. The root block gives the length of the
// file system's blocks, which may span several sectors of the disc.
public sealed class SfsVolume : DiskVolume
{
    const uint IdRoot = 0x53465300; // "SFS\0"
    
    const uint IdObjectContainer = 0x4F424A43; // "OBJC"
    
    const uint IdHashTable = 0x48544142; // "HTAB"

    const uint IdSoftLink = 0x534C4E4B; // "SLNK"

    const uint IdNodeContainer = 0x4E444320; // "NDC "

    const uint IdBNodeContainer = 0x424E4443; // "BNDC"

    const uint IdBitmap = 0x42544D50; // "BTMP"

    const uint IdAdminContainer = 0x41444D43; // "ADMC"

    const uint IdTransactionStorage = 0x54525354; // "TRST"

    const uint IdTransactionFailure = 0x54524641; // "TRFA"

    const uint IdTransactionOk = 0x54524F4B; // "TROK"

    const int StructureVersion = 3;

    const byte OtypeHidden = 0x01;

    const byte OtypeUndeletable = 0x02;

    const byte OtypeQuickDir = 0x04;

    const byte OtypeRingList = 0x08;

    const byte OtypeHardLink = 0x20;

    const byte OtypeLink = 0x40;

    const byte OtypeDir = 0x80;

    const byte RootBitsCaseSensitive = 0x80;

    const byte RootBitsRecycled = 0x40;
    
    const uint RootNode = 1;

    const uint RecycledNode = 2;

    const int ObjectSize = 25;

    const int ContainerHeader = 24;

    const int RootInfoSize = 36;

    static readonly DateTime Epoch = new(1978, 1, 1);

    int blockBytes = 512;

    int sectorsPerBlock = 1;

    byte[] rootBlock = [];

    readonly Dictionary<int, string> roles = new();
    
    readonly Dictionary<uint, uint> nodeBlocks = new();
    
    readonly Dictionary<uint, (uint Block, ushort Hash)> objectNodes = new();
    
    readonly Dictionary<uint, (uint Next, uint Prev, ushort Size)> extents = new();
    
    readonly HashSet<uint> extentsUsed = new();
    
    readonly Dictionary<uint, DiskEntry> byNode = new();

    // Each block is read as a structure only once, so that cross links and loops in a chain of
    // containers come to an end.
    readonly HashSet<long> structures = new();

    readonly HashSet<long> containersRead = new();

    public List<long> UnfinishedBlocks { get; } = [];

    SfsVolume(DiskImage disk) : base(disk) {}

    public override bool HasFileSystem => RootValid;

    public override string FileSystemName => HardDisk.DosTypeText(IdRoot) + " Smart File System";

    public bool RootValid { get; private set; }

    public bool FirstRootOk { get; private set; }

    public bool LastRootOk { get; private set; }

    public int Version { get; private set; }

    public int SequenceNumber { get; private set; }

    public int BlockSize => blockBytes;

    public int SectorsPerBlock => sectorsPerBlock;

    public long TotalBlocks { get; private set; }

    public DateTime? Created { get; private set; }

    public bool CaseSensitive { get; private set; }

    public bool HasRecycled { get; private set; }

    public long BitmapBase { get; private set; }

    public long AdminSpaceContainer { get; private set; }

    public long RootObjectContainer { get; private set; }

    public long ExtentRoot { get; private set; }

    public long ObjectNodeRoot { get; private set; }

    public long FreeRecorded { get; private set; }

    public long FreeCounted { get; private set; }

    public long DeletedFilesRecorded { get; private set; }

    public long DeletedBlocksRecorded { get; private set; }

    // The directory deleted files go to, when the volume keeps them.
    public DiskEntry? Recycled { get; private set; }

    // A write that was left unfinished: SFS will change the blocks it names the next time it mounts.
    public bool UnfinishedWrite { get; private set; }

    public IEnumerable<DiskEntry> RecycledFiles => Recycled?.Descendants().Where(e => e.Type == EntryType.File)
                                                   ?? [];

    public override int UsedBlocks => (int)Math.Min(int.MaxValue, TotalBlocks - FreeCounted);

    public override int FreeBlocks => (int)Math.Min(int.MaxValue, FreeCounted);

    // Whatever the bitmap calls free, but something holds.
    public IEnumerable<int> UsedButMarkedFree =>
        Enumerable.Range(0, Blocks.Length).Where(b =>
        {
            bool free = Blocks[b].BitmapFree ?? false;
            return free && Blocks[b].Kind is not (BlockKind.Orphan or BlockKind.Free or BlockKind.OutsideFileSystem);
        });

    public string? RoleOf(int sector)
    {
        return roles.TryGetValue(sector, out string? r) ? r : null;
    }

    public byte[] BlockAt(int sector)
    {
        return SfsBlock(sector / sectorsPerBlock);
    }

    public int BlockStart(int sector)
    {
        return sector / sectorsPerBlock * sectorsPerBlock;
    }

    public static bool IsSfs(DiskImage disk)
    {
        if (disk.Sectors.Count < 2)
        {
            return false;
        }

        var block = disk.Block(0);

        if (U32(block, 0) != IdRoot)
        {
            return false;
        }

        int length = (int)U32(block, 52);
        int sector = block.Length;
        
        if (length < sector || length % sector != 0 || length > 65536)
        {
            return false;
        }

        byte[] whole = Read(disk, 0, length);
        return ChecksumOk(whole) && U32(whole, 8) == 0;
    }

    public static SfsVolume Analyse(DiskImage disk)
    {
        var volume = new SfsVolume(disk);
        volume.Run();
        return volume;
    }

    static uint U32(ReadOnlySpan<byte> b, int o)
    {
        return BinaryPrimitives.ReadUInt32BigEndian(b[o..]);
    }

    static ushort U16(ReadOnlySpan<byte> b, int o)
    {
        return BinaryPrimitives.ReadUInt16BigEndian(b[o..]);
    }

    public static bool ChecksumOk(ReadOnlySpan<byte> block)
    {
        uint sum = 1; // One more than the words' total must come to zero

        for (int o = 0; o + 4 <= block.Length; o += 4)
        {
            sum += U32(block, o);
        }

        return sum == 0;
    }

    static byte[] Read(DiskImage disk, long sector, int bytes)
    {
        var data = new byte[bytes];
        int sectorSize = disk.Block(0).Length;

        for (int at = 0; at < bytes;)
        {
            long s = sector + at / sectorSize;

            if (s < 0 || s >= disk.Sectors.Count)
            {
                break;
            }

            var sector2 = disk.Block((int)s);
            sector2[..Math.Min(sectorSize, bytes - at)].CopyTo(data.AsSpan(at));
            at += sectorSize;
        }

        return data;
    }

    byte[] SfsBlock(long block)
    {
        return Read(disk, block * sectorsPerBlock, blockBytes);
    }

    bool InVolume(long block)
    {
        return block >= 0 && block < TotalBlocks && block * sectorsPerBlock < disk.Sectors.Count;
    }

    DateTime? Date(uint seconds)
    {
        return seconds == 0 ? null : Epoch.AddSeconds(seconds);
    }

    static string Describe(DiskEntry e)
    {
        return e.Path.Length > 0 ? e.Path : "the root";
    }

    // Who holds a block. A second owner is reported as a cross link, and the block keeps what the
    // first owner made of it.
    void Claim(long block, BlockKind kind, DiskEntry? owner, string? role, bool? checksum = null, int sequence = 0)
    {
        long at = block * sectorsPerBlock;

        for (long s = at; s < at + sectorsPerBlock && s < Blocks.Length; s++)
        {
            int sector = (int)s;

            if (role is not null)
            {
                roles.TryAdd(sector, role);
            }

            var info = Blocks[sector];

            if (owner is not null)
            {
                if (info.Claims.Count > 0 && !info.Claims.Contains(owner))
                {
                    Problem(sector, $"block {block:N0} is claimed by {Describe(info.Claims[0])} and by {Describe(owner)}");
                }

                if (!info.Claims.Contains(owner))
                {
                    info.Claims.Add(owner);
                }
            }

            if (info.Claims.Count <= 1)
            {
                info.Kind = kind;
                info.Owner = owner;
                info.Sequence = sequence;

                if (checksum.HasValue)
                {
                    info.ChecksumOk = checksum;
                }
            }
        }
    }

    // A structure, claimed and checked: the bytes if they begin with the id the block pointer says,
    // null otherwise.
    byte[]? Structure(long block, uint id, string what, BlockKind kind, DiskEntry? owner)
    {
        if (!InVolume(block))
        {
            Problem(null, $"{what} is said to be block {block:N0}, outside the volume");
            return null;
        }

        int sector = (int)(block * sectorsPerBlock);

        if (!structures.Add(block))
        {
            Problem(sector, $"block {block:N0} is reached again as {what}: a loop or a cross link");
            return null;
        }

        byte[] b = SfsBlock(block);
        bool checksum = ChecksumOk(b);

        if (U32(b, 0) != id)
        {
            Problem(sector, $"block {block:N0} should be {what} but is not (its id is {IdText(U32(b, 0))})");
            return null;
        }

        Claim(block, kind, owner, what, checksum);

        if (!checksum)
        {
            Problem(sector, $"{what} (block {block:N0}): checksum wrong");
        }

        if (U32(b, 8) != block)
        {
            Problem(sector, $"{what} (block {block:N0}) says it is block {U32(b, 8):N0}");
        }

        return b;
    }

    // A block's id as four characters, with a dot for each that does not print.
    public static string IdText(uint id)
    {
        return new string([.. Enumerable.Range(0, 4)
            .Select(i => { char c = (char)(byte)(id >> 24 - 8 * i); return c is >= ' ' and < (char)127 ? c : '.'; })]);
    }

    // The hash of a name, as its object node keeps it; letters are folded to upper case unless the
    // volume is case sensitive
    ushort Hash(string name)
    {
        ushort hash = (ushort)name.Length;

        foreach (char ch in name)
        {
            int c = (byte)ch;

            if (!CaseSensitive)
            {
                if (c >= 0xE0 && c <= 0xFE && c != 0xF7 || c >= 'a' && c <= 'z')
                {
                    c -= 0x20;
                }
            }

            hash = (ushort)(hash * 13 + c);
        }

        return hash;
    }

    void Run()
    {
        int sector = disk.Block(0).Length;

        // The root block, from block zero
        rootBlock = Read(disk, 0, (int)U32(disk.Block(0), 52));
        blockBytes = rootBlock.Length;
        sectorsPerBlock = blockBytes / sector;

        Version = U16(rootBlock, 12);
        SequenceNumber = U16(rootBlock, 14);
        Created = Date(U32(rootBlock, 16));
        CaseSensitive = (rootBlock[20] & RootBitsCaseSensitive) != 0;
        HasRecycled = (rootBlock[20] & RootBitsRecycled) != 0;

        TotalBlocks = U32(rootBlock, 48);
        BitmapBase = U32(rootBlock, 96);
        AdminSpaceContainer = U32(rootBlock, 100);
        RootObjectContainer = U32(rootBlock, 104);
        ExtentRoot = U32(rootBlock, 108);
        ObjectNodeRoot = U32(rootBlock, 112);

        long partitionBlocks = disk.PartitionBlocks ?? disk.Sectors.Count;

        for (long b = TotalBlocks * sectorsPerBlock; b < Blocks.Length; b++)
        {
            Blocks[b].Kind = BlockKind.OutsideFileSystem;
        }

        if (TotalBlocks * sectorsPerBlock != partitionBlocks)
        {
            Problem(0, $"the root block says the volume is {TotalBlocks:N0} blocks of {blockBytes} bytes; the partition is {partitionBlocks * sector / blockBytes:N0}");
        }

        if (Version != StructureVersion)
        {
            Problem(0, $"the root block gives block structure version {Version}; this reads version {StructureVersion}, as SFS does");
            return;
        }

        // The partition's first and last byte, as the root block states them
        long first = (long)U32(rootBlock, 32) << 32 | U32(rootBlock, 36);
        long last = (long)U32(rootBlock, 40) << 32 | U32(rootBlock, 44);

        if (last - first != TotalBlocks * blockBytes)
        {
            Problem(0, $"the root block gives the partition as bytes {first:N0}–{last:N0}, which is not {TotalBlocks:N0} blocks");
        }

        FirstRootOk = true;
        Claim(0, BlockKind.Root, null, "root block, at the start", true);

        // The last block is a second root block
        ReadLastRoot();

        // The bitmap, and the admin spaces within it
        RootValid = true;
        ReadBitmap();
        ReadAdminSpaces();

        // The object node tree, the extent tree, the transaction block, and the root itself
        ReadObjectNodes(ObjectNodeRoot, 0);
        ReadExtents(ExtentRoot, 0);
        ReadTransaction();
        ReadRoot();
        CheckExtentsUsed();
        FindUnowned();
        CompareCounts();
    }

    // The last block of the volume is a second copy of the root block, which must check out and
    // agree with the first.
    void ReadLastRoot()
    {
        long block = TotalBlocks - 1;

        if (!InVolume(block))
        {
            Problem(null, $"the root block at the end, block {block:N0}, lies past the image's end");
            return;
        }

        byte[] last = SfsBlock(block);
        bool checksum = ChecksumOk(last);

        Claim(block, BlockKind.Root, null, "root block, at the end", checksum);

        int sector = (int)(block * sectorsPerBlock);

        if (U32(last, 0) != IdRoot || !checksum || U32(last, 8) != block)
        {
            Problem(sector, $"the root block at the end, block {block:N0}, does not check out" +
                            (U32(last, 0) != IdRoot ? $" (its id is {IdText(U32(last, 0))})"
                             : !checksum ? ": checksum wrong" : $": it says it is block {U32(last, 8):N0}"));
            return;
        }

        LastRootOk = true;

        if (U16(last, 14) != SequenceNumber)
        {
            Problem(sector, $"the two root blocks have sequence numbers {SequenceNumber} and {U16(last, 14)}: one was written after the other");
        }

        // Past the header, the two copies should not differ
        for (int o = 16; o < blockBytes; o += 4)
        {
            if (U32(last, o) != U32(rootBlock, o))
            {
                Problem(sector, $"the root block at the end differs from the one at the start at byte {o}");
                break;
            }
        }
    }

    // The bitmap: a bit for each block of the volume, set when the block is free, and each bitmap
    // block with its own checksum
    void ReadBitmap()
    {
        long perBitmap = (blockBytes - 12) * 8L;
        long count = (TotalBlocks + perBitmap - 1) / perBitmap;
        long freeBlocks = 0;

        for (long i = 0; i < count; i++)
        {
            byte[]? b = Structure(BitmapBase + i, IdBitmap, $"bitmap block {i}", BlockKind.Bitmap, null);

            if (b is null)
            {
                continue;
            }

            for (long e = 0; e < perBitmap; e++)
            {
                long block = i * perBitmap + e;

                if (block >= TotalBlocks)
                {
                    break;
                }

                long word = 12 + e / 32 * 4;
                bool free = (U32(b, (int)word) & (0x80000000u >> (int)(e % 32))) != 0;

                if (free)
                {
                    freeBlocks++;
                }

                for (long s = block * sectorsPerBlock; s < (block + 1) * sectorsPerBlock && s < Blocks.Length; s++)
                {
                    Blocks[s].BitmapFree = free;
                }
            }
        }

        FreeCounted = freeBlocks;
    }

    // The admin space containers: each entry names the first of up to 32 blocks and which of them
    // are taken. The bitmap must mark all of these blocks used; within them, the container's own
    // bits say which are free.
    void ReadAdminSpaces()
    {
        long previous = 0;
        long next = AdminSpaceContainer;

        while (next != 0)
        {
            byte[]? b = Structure(next, IdAdminContainer, "admin space container", BlockKind.Allocation, null);

            if (b is null)
            {
                break;
            }

            if (U32(b, 16) != previous)
            {
                Problem((int)(next * sectorsPerBlock), $"admin space container {next:N0} names block {U32(b, 16):N0} as the one before it, not {previous:N0}");
            }

            int bits = b[20] is > 0 and <= 32 ? b[20] : 32;

            for (int n = ContainerHeader; n + 8 <= blockBytes; n += 8)
            {
                long start = U32(b, n);

                if (start == 0)
                {
                    continue;
                }

                uint allocated = U32(b, n + 4);

                for (int bit = 0; bit < bits; bit++)
                {
                    long block = start + bit;

                    if (!InVolume(block))
                    {
                        break;
                    }

                    bool taken = (allocated & (0x80000000u >> bit)) != 0;

                    if (Blocks[block * sectorsPerBlock].BitmapFree == true)
                    {
                        Problem((int)(block * sectorsPerBlock), $"block {block:N0} lies in an admin space but the bitmap calls it free");
                        break;
                    }

                    for (long s = block * sectorsPerBlock; s < (block + 1) * sectorsPerBlock && s < Blocks.Length; s++)
                    {
                        Blocks[s].BitmapFree = !taken;
                    }
                }
            }

            previous = next;
            next = U32(b, 12);
        }
    }

    // The object node tree: a tree of the node container blocks, whose leaves hold the block each
    // node is in, keyed by the node's number
    void ReadObjectNodes(long block, int depth)
    {
        byte[]? b = Structure(block, IdNodeContainer, depth == 0 ? "object node tree root" : "object node container", BlockKind.Allocation, null);

        if (b is null || depth > 16)
        {
            return;
        }

        uint start = U32(b, 12);
        uint leaf = U32(b, 16);
        int blockShift = Log2(blockBytes) - 5;

        if (leaf == 1)
        {
            // Ten bytes to a node: the block its object is in, the next node in its hash chain, and
            // the hash of its name
            for (int o = 20, n = 0; o + 10 <= blockBytes; o += 10, n++)
            {
                uint node = U32(b, o);

                if (node == 0 || node == uint.MaxValue)
                {
                    continue;
                }

                nodeBlocks[start + (uint)n] = node;
                objectNodes[start + (uint)n] = (U32(b, o + 4), U16(b, o + 8));
            }

            return;
        }

        for (int o = 20; o + 4 <= blockBytes; o += 4)
        {
            uint child = U32(b, o);

            if (child != 0)
            {
                ReadObjectNodes(child >> blockShift, depth + 1);
            }
        }
    }

    static int Log2(int n)
    {
        return System.Numerics.BitOperations.Log2((uint)n);
    }

    // The extent tree: its leaves say where each extent starts, the extents after and before it,
    // and how many blocks it is
    void ReadExtents(long block, int depth)
    {
        byte[]? b = Structure(block, IdBNodeContainer, depth == 0 ? "extent tree root" : "extent tree container", BlockKind.Allocation, null);

        if (b is null || depth > 32)
        {
            return;
        }

        int count = U16(b, 12);
        bool leaf = b[14] != 0;
        int size = b[15];

        if (size < 8 || 16 + count * size > blockBytes)
        {
            Problem((int)(block * sectorsPerBlock), $"extent tree container {block:N0} holds {count} nodes of {size} bytes, which do not fit");
            return;
        }

        for (int n = 0; n < count; n++)
        {
            int o = 16 + n * size;

            if (leaf)
            {
                // A leaf is {key, next, prev, size}
                if (size < 14)
                {
                    break;
                }

                extents[U32(b, o)] = (U32(b, o + 4), U32(b, o + 8), U16(b, o + 12));
                continue;
            }

            ReadExtents(U32(b, o + 4), depth + 1);
        }
    }

    // The transaction block: its id says whether the last change went all the way or was left
    // unfinished, and if unfinished, where the stored changes are
    void ReadTransaction()
    {
        long block = RootObjectContainer + 2;

        if (!InVolume(block))
        {
            return;
        }

        byte[] b = SfsBlock(block);
        uint id = U32(b, 0);
        bool checksum = ChecksumOk(b);
        int sector = (int)(block * sectorsPerBlock);

        if (id == IdTransactionOk)
        {
            Claim(block, BlockKind.Allocation, null, "transaction block: no write left unfinished", checksum);
            return;
        }

        if (id != IdTransactionFailure || !checksum || U32(b, 8) != block)
        {
            Claim(block, BlockKind.Allocation, null, "transaction block", checksum);
            Problem(sector, $"the transaction block, block {block:N0}, is neither finished nor unfinished (its id is {IdText(id)})");
            return;
        }

        UnfinishedWrite = true;
        Claim(block, BlockKind.Allocation, null, "transaction block: a write was left unfinished", checksum);

        // The stored changes, in a chain of storage blocks, each naming the next
        var stored = new List<byte>();
        var seen = new HashSet<long>();
        long at = U32(b, 12);

        while (at != 0 && seen.Add(at))
        {
            if (!InVolume(at))
            {
                break;
            }

            byte[] s = SfsBlock(at);

            if (U32(s, 0) != IdTransactionStorage || !ChecksumOk(s))
            {
                break;
            }

            Claim(at, BlockKind.Allocation, null, "the unfinished write's stored changes", true);
            stored.AddRange(s.AsSpan(16).ToArray());
            at = U32(s, 12);
        }

        // Each change: its size, the block it is for, and its data, until a size of zero
        byte[] data = stored.ToArray();

        for (int n = 0; n + 7 <= data.Length;)
        {
            int size = U16(data, n);

            if (size == 0)
            {
                break;
            }

            UnfinishedBlocks.Add(U32(data, n + 2));
            n += (size | 1) + 7;
        }

        Problem(sector, $"SFS left a write unfinished: it would change {UnfinishedBlocks.Count} block{(UnfinishedBlocks.Count == 1 ? "" : "s")} the next time the volume is mounted");
    }

    // The root directory and its deleted files, and the Recycled directory they go to
    void ReadRoot()
    {
        byte[]? block = Structure(RootObjectContainer, IdObjectContainer, "object container of the root", BlockKind.Root, null);

        if (block is null)
        {
            RootValid = false;
            return;
        }

        containersRead.Add(RootObjectContainer);

        // The root information, at the end of the root's object container
        int info = blockBytes - RootInfoSize;

        DeletedBlocksRecorded = U32(block, info);
        DeletedFilesRecorded = U32(block, info + 4);
        FreeRecorded = U32(block, info + 8);
        // info + 12 is the date of formatting, which the root block has too
        if (U32(block, info + 12) != U32(rootBlock, 16))
        {
            Problem((int)(RootObjectContainer * sectorsPerBlock), "the root's counts give another date of formatting than the root block");
        }

        if (U32(block, 28) != RootNode)
        {
            Problem((int)(RootObjectContainer * sectorsPerBlock), $"the root's object container holds node {U32(block, 28)}, not the root, {RootNode}");
            RootValid = false;
            return;
        }

        Name = CString(block, 49, out _);
        Root = new DiskEntry
        {
            Name = "",
            Type = EntryType.Directory,
            HeaderBlock = (int)(RootObjectContainer * sectorsPerBlock),
            HeaderOffset = ContainerHeader,
            Protection = U32(block, 32) ^ 0x0F, // The low four protection bits are stored inverted
            Date = Date(U32(block, 44)),
            HeaderChecksumOk = ChecksumOk(block),
        };

        // The root directory is node 1, and the object container is its head
        Claim(RootObjectContainer, BlockKind.Root, Root, null);
        byNode[RootNode] = Root;
        CheckNode(RootNode, RootObjectContainer, Root);
        WalkDirectory(Root, RootNode, U32(block, 36), U32(block, 40));

        Recycled = HasRecycled && byNode.TryGetValue(RecycledNode, out var recycled) ? recycled : null;

        if (HasRecycled && Recycled is null)
        {
            Problem(null, "the root block says deleted files go to the Recycled directory, but there is none");
        }
    }

    static string CString(byte[] b, int at, out int end)
    {
        int nul = Array.IndexOf(b, (byte)0, at);

        if (nul < 0)
        {
            nul = b.Length;
        }

        end = Math.Min(nul + 1, b.Length);
        return System.Text.Encoding.Latin1.GetString(b, at, nul - at);
    }

    // Whether the object node tree puts a node in the block it was found in
    void CheckNode(uint node, long container, DiskEntry e)
    {
        if (!nodeBlocks.TryGetValue(node, out uint in_))
        {
            e.Problems.Add($"its node {node} is not in the object node tree");
            return;
        }

        if (in_ != container)
        {
            e.Problems.Add($"the object node tree puts node {node} in block {in_:N0}, not {container:N0}");
        }
    }

    // A directory: its chain of object containers, object by object, checked against its hash table
    void WalkDirectory(DiskEntry dir, uint node, long hashTable, long firstContainer)
    {
        var hashed = new HashSet<uint>();

        if (hashTable != 0)
        {
            ReadHashTable(dir, node, hashTable, hashed);
        }

        var listed = new List<uint>();
        long previous = 0;
        long next = firstContainer;

        while (next != 0)
        {
            if (!containersRead.Add(next))
            {
                dir.Problems.Add($"its object containers come back to block {next:N0}");
                break;
            }

            byte[]? b = Structure(next, IdObjectContainer, $"object container of {Describe(dir)}", BlockKind.Directory, dir);

            if (b is null)
            {
                break;
            }

            if (U32(b, 12) != node)
            {
                dir.Problems.Add($"object container {next:N0} names node {U32(b, 12)} as its directory, not {node}");
            }

            if (U32(b, 20) != previous)
            {
                dir.Problems.Add($"object container {next:N0} names block {U32(b, 20):N0} as the one before it, not {previous:N0}");
            }

            int end = blockBytes - ObjectSize - 2 - 1; // An object needs 25 bytes, a name, its null, and to end on a word boundary

            for (int o = ContainerHeader; o < end && b[o + ObjectSize] != 0;) // An empty name where the next object starts ends the block
            {
                DiskEntry? child = ReadObject(b, o, next, dir, out int after);

                if (child is not null)
                {
                    dir.Children.Add(child);
                    listed.Add(U32(b, o + 4));
                }

                o = after;
            }

            previous = next;
            next = U32(b, 16);
        }

        // The hash table and the list should say the same nodes
        if (hashTable != 0)
        {
            foreach (uint missing in listed.Where(n => !hashed.Contains(n)))
            {
                dir.Problems.Add($"node {missing} ({byNode.GetValueOrDefault(missing)?.Name}) is listed but not in the directory's hash table");
            }

            foreach (uint extra in hashed.Where(n => !listed.Contains(n)))
            {
                dir.Problems.Add($"the hash table holds node {extra}, which the directory does not list");
            }
        }

        // The directory's problems, under its name
        foreach (string p in dir.Problems)
        {
            Problem(dir.HeaderBlock, $"{Describe(dir)}: {p}");
        }

        dir.Children.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
    }

    // A directory's hash table: the directory's node, and a chain of nodes for each hash value
    // modulo the number of chains
    void ReadHashTable(DiskEntry dir, uint node, long block, HashSet<uint> hashed)
    {
        byte[]? b = Structure(block, IdHashTable, $"hash table of {Describe(dir)}", BlockKind.Directory, dir);

        if (b is null)
        {
            return;
        }

        if (U32(b, 12) != node)
        {
            dir.Problems.Add($"its hash table names node {U32(b, 12)} as its directory, not {node}");
        }

        int buckets = (blockBytes - 16) / 4; // One chain for each word after the header

        for (int n = 0; n < buckets; n++)
        {
            for (uint at = U32(b, 16 + n * 4), guard = 0; at != 0 && guard++ < 100000; )
            {
                if (!hashed.Add(at) || !objectNodes.TryGetValue(at, out var o))
                {
                    // A node met before ends the chain; one the tree does not hold is a problem
                    if (objectNodes.ContainsKey(at))
                    {
                        break;
                    }

                    dir.Problems.Add($"hash chain {n} names node {at}, which the object node tree does not hold");
                    break;
                }

                if (o.Hash % buckets != n)
                {
                    dir.Problems.Add($"node {at} is in hash chain {n}, but its hash puts it in chain {o.Hash % buckets}");
                }

                at = o.Block;
            }
        }
    }

    // One object of a directory, and under it a file's or a soft link's structure. Next is where
    // the following one starts.
    DiskEntry? ReadObject(byte[] b, int o, long container, DiskEntry dir, out int next)
    {
        uint node = U32(b, o + 4);
        uint protection = U32(b, o + 8) ^ 0x0F;
        uint dataBlock = U32(b, o + 12);
        uint size = U32(b, o + 16);
        uint date = U32(b, o + 20);
        byte type = b[o + ContainerHeader];
        string name = CString(b, o + ObjectSize, out int afterName);
        string comment = CString(b, afterName, out int afterComment);

        next = (afterComment + 1) & ~1;

        EntryType kind = (type & OtypeLink) != 0 ? EntryType.SoftLink
            : (type & OtypeDir) != 0 ? (type & OtypeHardLink) != 0 ? EntryType.HardLinkDirectory : EntryType.Directory
            : (type & OtypeHardLink) != 0 ? EntryType.HardLinkFile : EntryType.File;

        var e = new DiskEntry
        {
            Name = name,
            Type = kind,
            HeaderBlock = (int)(container * sectorsPerBlock),
            HeaderOffset = o,
            Parent = dir,
            Size = kind is EntryType.File or EntryType.SoftLink ? (long)size : 0,
            Protection = protection,
            Date = Date(date),
            Comment = comment,
            HeaderChecksumOk = Blocks[container * sectorsPerBlock].ChecksumOk != false
        };

        if (!byNode.TryAdd(node, e))
        {
            e.Problems.Add($"node {node} is also {Describe(byNode[node])}");
        }

        CheckNode(node, container, e);

        if (objectNodes.TryGetValue(node, out var onode) && onode.Hash != Hash(name))
        {
            e.Problems.Add($"its node's hash is {onode.Hash}, but its name's is {Hash(name)}");
        }

        switch (kind)
        {
            case EntryType.Directory:
                WalkDirectory(e, node, dataBlock, size);
                break;
            case EntryType.File:
                ReadData(e, node, dataBlock, size);
                break;
            case EntryType.SoftLink:
                ReadSoftLink(e, node, dataBlock);
                break;
            default:
                e.Problems.Add("it is marked a hard link, which SFS does not make");
                break;
        }

        foreach (string p in e.Problems.Where(_ => kind != EntryType.Directory))
        {
            Problem(e.HeaderBlock, $"{e.Path}: {p}");
        }

        return e;
    }

    // The blocks of a file: the extent run it names, until the one whose next extent is zero
    void ReadData(DiskEntry e, uint node, uint first, long size)
    {
        if (first == 0)
        {
            if (size != 0)
            {
                e.Problems.Add($"it has no data block for its {size:N0} bytes");
            }

            return;
        }

        uint previous = node | 0x80000000;
        long blocks = 0;
        var walked = new HashSet<uint>();
        uint at = first;

        while (at != 0)
        {
            if (!walked.Add(at))
            {
                e.Problems.Add($"its extents come back to block {at:N0}");
                break;
            }

            if (!extents.TryGetValue(at, out (uint Next, uint Prev, ushort Size) x))
            {
                e.Problems.Add($"no extent starts at block {at:N0}");
                break;
            }

            extentsUsed.Add(at);

            if (x.Prev != previous)
            {
                e.Problems.Add($"the extent at block {at:N0} names {PrevText(x.Prev)} before it, not {PrevText(previous)}");
            }

            if (!InVolume(at) || !InVolume(at + x.Size - 1))
            {
                e.Problems.Add($"the extent at block {at:N0} runs outside the volume");
                break;
            }

            for (long s = at; s < at + x.Size; s++)
            {
                Claim(s, BlockKind.Data, e, null);

                for (long sector = s * sectorsPerBlock; sector < (s + 1) * sectorsPerBlock && sector < Blocks.Length; sector++)
                {
                    e.DataBlocks.Add((int)sector);

                    if (Blocks[sector].Owner == e)
                    {
                        Blocks[sector].Sequence = e.DataBlocks.Count;
                    }
                }
            }

            blocks += x.Size;
            previous = at;
            at = x.Next;
        }

        long needed = (size + blockBytes - 1) / blockBytes;

        if (blocks != needed && !e.Problems.Any(p => p.StartsWith("no extent") || p.Contains("come back")))
        {
            e.Problems.Add($"{blocks:N0} blocks for {size:N0} bytes, where {needed:N0} are needed");
        }
    }

    static string PrevText(uint prev)
    {
        return (prev & 0x80000000) != 0 ? $"node {prev & 0x7FFFFFFF}" : $"block {prev:N0}";
    }

    void ReadSoftLink(DiskEntry e, uint node, uint block)
    {
        byte[]? b = Structure(block, IdSoftLink, $"soft link {e.Name}", BlockKind.SoftLink, e);

        if (b is null)
        {
            return;
        }

        if (U32(b, 12) != node)
        {
            e.Problems.Add($"its link block names node {U32(b, 12)}, not {node}");
        }

        e.LinkTarget = CString(b, ContainerHeader, out _);
        e.DataBlocks.Add((int)(block * sectorsPerBlock));
    }

    // The extents that no file's chain reaches
    void CheckExtentsUsed()
    {
        int unused = extents.Keys.Count(k => !extentsUsed.Contains(k));

        if (unused > 0)
        {
            Problem(null, $"{unused:N0} extent{(unused == 1 ? " belongs" : "s belong")} to no file");
        }
    }

    // A block the bitmap calls used, which nothing holds
    void FindUnowned()
    {
        for (int b = 0; b < Math.Min(Blocks.Length, TotalBlocks * sectorsPerBlock); b++)
        {
            if (Blocks[b].Kind == BlockKind.Free && Blocks[b].BitmapFree == false)
            {
                Blocks[b].Kind = BlockKind.Orphan;
            }
        }
    }

    void CompareCounts()
    {
        if (FreeCounted != FreeRecorded)
        {
            Problem((int)(RootObjectContainer * sectorsPerBlock), $"the root counts {FreeRecorded:N0} free blocks; the bitmap has {FreeCounted:N0}");
        }

        int recycled = RecycledFiles.Count();

        if (Recycled is not null && recycled != DeletedFilesRecorded)
        {
            Problem((int)(RootObjectContainer * sectorsPerBlock), $"the root counts {DeletedFilesRecorded:N0} deleted files; the Recycled directory holds {recycled:N0}");
        }

        // One note for all orphan blocks, counted in blocks of the volume
        int orphans = OrphanBlocks.Count() / sectorsPerBlock;

        if (orphans > 0)
        {
            Problem(null, $"{orphans:N0} block{(orphans == 1 ? " is" : "s are")} marked used but belong to nothing");
        }

        // One note for all blocks in use that the bitmap calls free, counted in blocks of the volume
        int used = UsedButMarkedFree.Count() / sectorsPerBlock;

        if (used > 0)
        {
            Problem(null, $"{used:N0} block{(used == 1 ? " is" : "s are")} in use but marked free: a new file would overwrite them");
        }
    }

    public override byte[] ReadFile(DiskEntry e)
    {
        if (e.Type != EntryType.File)
        {
            return [];
        }

        var stream = new MemoryStream((int)Math.Min(e.Size, 4 * 1024 * 1024));

        foreach (int sector in e.DataBlocks)
        {
            if (stream.Length >= e.Size)
            {
                break;
            }

            var block = disk.Block(sector);
            stream.Write(block[..(int)Math.Min(block.Length, e.Size - stream.Length)]);
        }

        return stream.ToArray();
    }
}
