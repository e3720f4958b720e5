using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Amiga.FileSystem;

/// <summary>
/// Writes changes to an OFS or FFS volume: adds, replaces, renames and deletes entries.
/// Only the simple disks are written: no directory cache, no other file systems.
///
/// The image is changed in a copy of the disk's bytes. Free blocks are found from the
/// disk's bitmap. Every block taken and every block given back is entered in a list, and
/// the bitmap is written from those lists at the end.
/// </summary>
public sealed class AmigaDosWriter
{
    const int BlockSize = 512;
    const int HashSize = 72;      // block pointers in a header or an extension block
    const int OfsData = 488;      // data bytes in an OFS data block

    // The Amiga epoch: 1 January 1978, where dates are counted from.
    internal static readonly DateTime Epoch = new(1978, 1, 1);

    readonly byte[] image;
    readonly AmigaVolume volume;
    readonly bool[] free;                     // true = the bitmap marks the block free
    readonly List<int> allocated = [], released = [];
    int searchFrom;
    readonly DateTime now = DateTime.Now;
    ReplaceCounts counts;

    AmigaDosWriter(DiskImage disk, AmigaVolume volume)
    {
        this.volume = volume;
        image = disk.ToAdf();
        free = new bool[disk.Sectors.Count];
        for (int b = 2; b < volume.FileSystemBlocks; b++)
            free[b] = volume.Blocks[b].BitmapFree == true;      // only what the bitmap itself says
        searchFrom = volume.RootBlock + 1;
    }

    static void CheckWritable(AmigaVolume volume)
    {
        if (!volume.IsDos || !volume.RootValid)
            throw new WriterException("This is not a readable AmigaDOS disk.");
        if (volume.HasDirectoryCache)
            throw new WriterException("Directory-cache disks (DOS4, DOS5) are not written: their caches would need rewriting too.");
        if (volume.DosType > 5)
            throw new WriterException(volume.DosTypeName + " disks are not written.");
        if (volume.BitmapBlocks.Count == 0)
            throw new WriterException("The disk's bitmap cannot be read, so free blocks cannot be found.");
    }

    /// <summary>Writes the items into a directory and gives back the new disk's bytes.</summary>
    public static byte[] AddFiles(DiskImage disk, AmigaVolume volume, DiskEntry directory,
                                  IReadOnlyList<AddItem> items, ReplaceCounts? counts = null)
    {
        CheckWritable(volume);
        if (!directory.IsDirectory) throw new WriterException(directory.Path + " is not a directory.");
        var w = new AmigaDosWriter(disk, volume) { counts = counts };
        var existing = directory.Children.Select(c => c.Name).ToList();
        foreach (var item in items)
        {
            w.Add(item, directory.HeaderBlock, existing);
            existing.Add(item.Name);
        }
        w.Touch(directory.HeaderBlock);
        w.WriteBitmap();
        return w.image;
    }

    /// <summary>Renames an entry in the directory it is in.</summary>
    public static byte[] Rename(DiskImage disk, AmigaVolume volume, DiskEntry entry, string name)
    {
        CheckWritable(volume);
        var parent = entry.Parent ?? throw new WriterException("The root directory is not renamed here.");
        var w = new AmigaDosWriter(disk, volume);
        AmigaName(name, 30);
        if (parent.Children.Any(c => !ReferenceEquals(c, entry) && w.Key(c.Name) == w.Key(name)))
            throw new WriterException("\"" + name + "\" is already in that directory.");
        int header = entry.HeaderBlock;

        // The entry is taken out of its chain (under its old name) and put into the new one.
        w.Unlink(parent.HeaderBlock, header, entry.Name);
        w.W32(header, 496, 0);
        var b = w.Block(header);
        b.Slice(432, 31).Clear();
        w.WriteName(header, name);
        w.Checksum(header, 20);
        w.Link(parent.HeaderBlock, header, name);
        w.Touch(parent.HeaderBlock);
        return w.image;
    }

    /// <summary>Deletes entries (and their contents) from the disk.</summary>
    public static byte[] Delete(DiskImage disk, AmigaVolume volume, IReadOnlyList<DiskEntry> entries)
    {
        CheckWritable(volume);
        var w = new AmigaDosWriter(disk, volume);
        var all = entries.SelectMany(e => e.Descendants().Prepend(e)).Distinct().ToList();
        foreach (var e in all)
        {
            if (e.Type is not (EntryType.File or EntryType.Directory))
                throw new WriterException(e.Path + " is a link; links are not deleted.");
            if (w.U32(e.HeaderBlock, 472) != 0)
                throw new WriterException(e.Path + " has hard links to it; it is not deleted.");
            foreach (int b in Owned(e))
                if (b < volume.Blocks.Length && volume.Blocks[b].Claims.Count > 1)
                    throw new WriterException($"Block {b} of {e.Path} is claimed by another entry too; freeing it would break that one.");
        }
        foreach (var e in entries)
        {
            if (e.Parent is null) throw new WriterException("The root directory is not deleted.");
            w.Unlink(e.Parent.HeaderBlock, e.HeaderBlock, e.Name);
        }
        foreach (var e in all)
            w.released.AddRange(Owned(e));
        // The date of each directory the entries left is touched.
        foreach (var p in entries.Select(e => e.Parent).Distinct()) w.Touch(p!.HeaderBlock);
        w.WriteBitmap();
        return w.image;
    }

    static IEnumerable<int> Owned(DiskEntry e) =>
        e.ExtensionBlocks.Concat(e.DataBlocks).Prepend(e.HeaderBlock);

    /// <summary>One whole block (512 bytes) of the disk, for changing.</summary>
    Span<byte> Block(int n) => image.AsSpan(n * BlockSize, BlockSize);

    // --- Reading and writing numbers ---------------------------------------

    uint U32(int block, int offset) => BinaryPrimitives.ReadUInt32BigEndian(Block(block).Slice(offset));
    void W32(int block, int offset, uint value) => BinaryPrimitives.WriteUInt32BigEndian(Block(block).Slice(offset), value);
    void W32(int block, int offset, int value) => W32(block, offset, (uint)value);

    /// <summary>
    /// The checksum of a block: the block's longwords added up, with the longword at the
    /// given offset set to 0 while doing it, and the negated sum put there.
    /// </summary>
    void Checksum(int block, int at = 20)
    {
        W32(block, at, 0);
        uint sum = 0;
        for (int o = 0; o < BlockSize; o += 4) sum += U32(block, o);
        W32(block, at, 0u - sum);
    }

    // --- Free blocks ---------------------------------------------------------

    int Allocate()
    {
        int n = volume.FileSystemBlocks;
        for (int i = 0; i < n; i++)
        {
            int b = searchFrom + i;
            if (b >= n) b -= n - 2;
            if (b < 2 || b >= n || !free[b]) continue;
            free[b] = false;
            allocated.Add(b);
            searchFrom = b + 1;
            Block(b).Clear();
            return b;
        }
        throw new WriterException("The disk is full.");
    }

    // --- Dates ---------------------------------------------------------------

    // An AmigaDOS date: longwords for days since 1 January 1978, minutes and 1/50 seconds
    void WriteDate(int block, int offset, DateTime when)
    {
        var d = when - Epoch;
        if (d < TimeSpan.Zero) d = TimeSpan.Zero;
        W32(block, offset, d.Days);
        W32(block, offset + 4, d.Hours * 60 + d.Minutes);
        W32(block, offset + 8, d.Seconds * 50 + d.Milliseconds / 20);
    }

    // --- Names ---------------------------------------------------------------

    static byte[] AmigaName(string name, int max)
    {
        var b = Encoding.Latin1.GetBytes(name);
        if (b.Length > max) throw new WriterException($"\"{name}\" is longer than the {max} characters AmigaDOS allows.");
        if (name.IndexOfAny([':', '/']) >= 0)
            throw new WriterException("\"" + name + "\" has a : or /, which AmigaDOS does not allow in a name.");
        return b;
    }

    void WriteName(int block, string name)
    {
        var b = AmigaName(name, 30);
        var s = Block(block);
        s[432] = (byte)b.Length;
        b.CopyTo(s.Slice(433));
    }

    void WriteProtectionAndComment(int block, AddItem item)
    {
        W32(block, 320, item.FromFat ? 0u : item.Protection);   // from a FAT disk, its bits are none of ours
        var c = Encoding.Latin1.GetBytes(item.Comment);
        if (c.Length > 79) throw new WriterException("The comment of \"" + item.Name + "\" is longer than the 79 characters AmigaDOS allows.");
        var s = Block(block);
        s[328] = (byte)c.Length;
        c.CopyTo(s.Slice(329));
    }

    // --- Where an entry goes in a chain of names ------------------------------

    // AmigaDOS keeps the entries of a directory in the chains of its header's hash table:
    // an entry's name adds up to a number, and the entry is on that number's chain.
    int Hash(string name)
    {
        var s = Encoding.Latin1.GetBytes(name);
        uint h = (uint)s.Length;
        foreach (byte b in s) h = (h * 13 + Upper(b)) & 0x7ff;
        return (int)(h % HashSize);
    }

    uint Upper(byte c)
    {
        if (volume.IsInternational)
        {
            bool letter = c is >= 224 and <= 254 or >= (byte)'a' and <= (byte)'z';
            return letter && c != 247 ? c - 32u : c;
        }
        return c is >= (byte)'a' and <= (byte)'z' ? c - 32u : c;
    }

    string Key(string name) => new(Encoding.Latin1.GetBytes(name).Select(b => (char)Upper(b)).ToArray());

    // --- New entries ------------------------------------------------------------

    void Add(AddItem item, int parent, IEnumerable<string> existing)
    {
        // Put in place of an existing file: the new contents are written to the old entry's
        // header block, so the entry keeps its place in its chain and its folder.
        if (item.Replaces is { } old) { Replace(old, item); return; }

        // Into a folder of the disk itself
        if (item.Into is { } destination)
        {
            if (!destination.IsDirectory) throw new WriterException(destination.Path + " is not a directory.");
            var names = destination.Children.Select(c => c.Name).ToList();
            foreach (var child in item.Children)
            {
                Add(child, destination.HeaderBlock, names);
                names.Add(child.Name);
            }
            Touch(destination.HeaderBlock);
            return;
        }

        if (existing.Any(n => Key(n) == Key(item.Name)))
            throw new WriterException("\"" + item.Name + "\" is already in that directory.");
        int header = item.IsFolder ? AddFolder(item, parent) : AddFile(item, parent);
        Link(parent, header, item.Name);
    }

    // Data blocks needed: this file system's own size of data block (OFS 488, FFS 512)
    int DataBlocksFor(int length)
    {
        int per = volume.IsFfs ? BlockSize : OfsData;
        return (length + per - 1) / per;
    }

    /// <summary>Extension blocks needed for a given number of data blocks (one header holds 72).</summary>
    static int ExtensionsFor(int count) => Math.Max(0, (count - HashSize + HashSize - 1) / HashSize);

    // --- Files ---------------------------------------------------------------------

    int AddFile(AddItem item, int parent)
    {
        byte[] data = item.Data ?? [];
        // The file's own blocks: its header, its data blocks, its extension blocks
        int dataBlocks = DataBlocksFor(data.Length);
        int header = Allocate();
        var d = new int[dataBlocks];
        for (int i = 0; i < dataBlocks; i++) d[i] = Allocate();
        var e = new int[ExtensionsFor(dataBlocks)];
        for (int i = 0; i < e.Length; i++) e[i] = Allocate();
        WriteFile(header, d, e, item, data);
        WriteName(header, item.Name);
        W32(header, 500, parent);      // the parent directory
        Checksum(header, 20);
        return header;
    }

    // --- Replacing a file in place ---------------------------------

    // The new contents are written to the old file's header block, so that everything that
    // pointed at the old entry points at the new one. The old file's data and extension
    // blocks are used again; free blocks are taken for what the new one needs beyond them,
    // and the blocks it no longer fills are given back.
    void Replace(DiskEntry old, AddItem item)
    {
        if (old.Type != EntryType.File)
            throw new WriterException(old.Path + " is not a file; it is not replaced.");
        if (item.IsFolder)
            throw new WriterException(item.Name + " is a directory; it does not replace the file " + old.Path + ".");
        int header = old.HeaderBlock;
        if (!ValidBlock(header))
            throw new WriterException(old.Path + " has no header block of its own; it is not replaced.");

        foreach (int k in Owned(old).Where(ValidBlock))
            if (volume.Blocks[k].Claims.Any(c => !ReferenceEquals(c, old)))
                throw new WriterException($"Block {k} of {old.Path} is claimed by another entry too; writing over it would change that one.");

        // Only the old file's blocks that lie in the file system and are not its header are used again.
        var oldData = old.DataBlocks.Where(b => ValidBlock(b) && b != header).Distinct().ToList();
        var oldExt = old.ExtensionBlocks.Where(b => ValidBlock(b) && b != header).Distinct().Except(oldData).ToList();
        byte[] data = item.Data ?? [];
        int needed = DataBlocksFor(data.Length);
        var dataBlocks = new int[needed];
        var ext = new int[ExtensionsFor(needed)];
        for (int i = 0; i < needed; i++) dataBlocks[i] = i < oldData.Count ? Reuse(oldData[i]) : Taken();
        for (int i = 0; i < ext.Length; i++) ext[i] = i < oldExt.Count ? Reuse(oldExt[i]) : Taken();
        // What is left over of the old blocks goes back to the disk's free blocks
        var spare = oldData.Skip(needed).Concat(oldExt.Skip(ext.Length)).ToList();
        released.AddRange(spare);
        if (counts is not null) counts.Freed += spare.Count;

        // The old header's name and navigation fields (next hash, parent) are kept, so that
        // the chains stay as they are; the old comment is none of the new file's.
        var b = Block(header);
        b.Slice(0, 24).Clear();
        b.Slice(328, 80).Clear();
        WriteFile(header, dataBlocks, ext, item, data);
        Checksum(header, 20);
    }

    /// <summary>A block of the old file, used again for the new one.</summary>
    int Reuse(int b) { allocated.Add(b); if (counts is not null) counts.InPlace++; return b; }

    /// <summary>A free block, taken for a part the new file needs and the old one did not have.</summary>
    int Taken() { int b = Allocate(); if (counts is not null) counts.Taken++; return b; }

    bool ValidBlock(int b) => b >= 2 && b < volume.FileSystemBlocks && b != volume.RootBlock
        && !volume.BitmapBlocks.Contains(b);

    /// <summary>
    /// Writes a file's header, its data blocks and its extension blocks (when it has more
    /// than 72 data blocks) to the blocks given. The header holds the first 72 pointers and
    /// the contents' length; each extension block holds 72 more and points back at the header.
    /// </summary>
    void WriteFile(int header, int[] blocks, int[] ext, AddItem item, byte[] data)
    {
        bool ffs = volume.IsFfs;
        int each = ffs ? BlockSize : OfsData;
        int count = blocks.Length;

        // A table of data block pointers, the first pointer at the highest offset, and the
        // number of pointers in it at offset 8
        void Table(int block, int from)
        {
            var b = Block(block);
            b.Slice(24, HashSize * 4).Clear();
            int n = Math.Min(HashSize, count - from);
            W32(block, 8, Math.Max(0, n));
            for (int i = 0; i < n; i++)
                W32(block, 24 + (HashSize - 1 - i) * 4, blocks[from + i]);
        }

        // The data, one data block at a time
        for (int i = 0; i < count; i++)
        {
            int block = blocks[i];
            int at = i * each;
            int size = Math.Min(each, data.Length - at);
            if (ffs)
            {
                data.AsSpan(at, size).CopyTo(Block(block));
                continue;
            }
            // An OFS data block: type 8 (DATA), the header's address, the block's number in
            // the file's contents, how many bytes it has, and the next data block (0 after
            // the last); the contents begin at 24
            W32(block, 0, 8);
            W32(block, 4, header);
            W32(block, 8, i + 1);
            W32(block, 12, size);
            W32(block, 16, i + 1 < count ? blocks[i + 1] : 0);
            data.AsSpan(at, size).CopyTo(Block(block).Slice(24));
            Checksum(block, 20);
        }

        // The file header
        W32(header, 0, 2);
        W32(header, 4, header);
        Table(header, 0);
        W32(header, 16, count > 0 ? blocks[0] : 0);          // first data block
        WriteProtectionAndComment(header, item);
        W32(header, 324, data.Length);                       // length in bytes
        WriteDate(header, 420, item.Date);
        W32(header, 504, ext.Length > 0 ? ext[0] : 0);       // first extension block
        W32(header, 508, -3);                                // st_file
        for (int i = 0; i < ext.Length; i++)
        {
            // An extension block
            int block = ext[i];
            var b = Block(block);
            b.Slice(0, 24).Clear();
            b.Slice(312).Clear();
            W32(block, 0, 16);
            W32(block, 4, block);
            Table(block, (i + 1) * HashSize);
            W32(block, 500, header);
            W32(block, 504, i + 1 < ext.Length ? ext[i + 1] : 0);
            W32(block, 508, -3);
            Checksum(block, 20);
        }
    }

    // --- New folders --------------------------------------------------------------

    // A folder is a header block whose hash table holds its children: type 2, the block's
    // own address, then 72 pointers.
    int AddFolder(AddItem item, int parent)
    {
        int header = Allocate();
        W32(header, 0, 2);
        W32(header, 4, header);
        WriteProtectionAndComment(header, item);
        WriteDate(header, 420, item.Date);
        WriteName(header, item.Name);
        W32(header, 500, parent);
        W32(header, 508, 2);                  // st_dir
        Checksum(header, 20);

        var existing = new List<string>();
        foreach (var child in item.Children)
        {
            Add(child, header, existing);
            existing.Add(child.Name);
        }
        return header;
    }

    // --- Chains and bitmap -----------------------------------------------------------

    /// <summary>Takes an entry out of its directory's chain of names.</summary>
    void Unlink(int directory, int entry, string name)
    {
        int slot = 24 + Hash(name) * 4;
        uint next = U32(entry, 496);
        var first = (int)U32(directory, slot);
        if (first == entry)
        {
            W32(directory, slot, next);
            Checksum(directory, 20);
            return;
        }
        for (int b = first, guard = 0; b > 0 && b < volume.FileSystemBlocks && guard < volume.FileSystemBlocks;)
        {
            int n = (int)U32(b, 496);
            if (n == entry)
            {
                W32(b, 496, next);
                Checksum(b, 20);
                return;
            }
            b = n; guard++;
        }
        throw new WriterException("\"" + name + "\" is not in its directory's hash chain, so it cannot be taken out.");
    }

    /// <summary>Puts an entry at the end of its chain of names.</summary>
    void Link(int directory, int entry, string name)
    {
        int slot = 24 + Hash(name) * 4;
        var first = (int)U32(directory, slot);
        if (first == 0)
        {
            W32(directory, slot, entry);
            Checksum(directory, 20);
            return;
        }
        int b = first, guard = 0;
        while (true)
        {
            uint next = U32(b, 496);
            if (next == 0) break;
            if (guard++ >= volume.FileSystemBlocks) break;
            b = (int)next;
        }
        W32(b, 496, entry);
        Checksum(b, 20);
    }

    void Touch(int directory)
    {
        int root = volume.RootBlock;
        WriteDate(directory, 420, now);
        if (directory != root) Checksum(directory, 20);
        WriteDate(root, 472, now);     // the volume's date of last change
        Checksum(root, 20);
    }

    /// <summary>Marks blocks used or free in the bitmap and gives the bitmap blocks their checksum.</summary>
    void WriteBitmap()
    {
        void Bit(int b, bool isFree)
        {
            int i = b - 2;                         // the bitmap begins at block 2
            int blockNo = i / 4064;
            if (i < 0 || blockNo >= volume.BitmapBlocks.Count)
                throw new WriterException($"Block {b} is beyond the bitmap.");
            int bit = i % 4064;
            int block = volume.BitmapBlocks[blockNo];
            int at = 4 + bit / 32 * 4;
            uint mask = 1u << bit % 32;
            W32(block, at, isFree ? U32(block, at) | mask : U32(block, at) & ~mask);
        }
        foreach (int b in released) Bit(b, true);
        foreach (int b in allocated) Bit(b, false);
        // The bitmap blocks' checksum is computed and put in (at longword 0)
        foreach (int n in volume.BitmapBlocks) Checksum(n, at: 0);
    }
}
