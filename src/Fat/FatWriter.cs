using System.Buffers.Binary;
using System.Text;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Fat;

/// <summary>
/// Writes to a FAT12 disk image. It adds files and folders, renames and deletes
/// entries, or replaces a file's contents in its own clusters. It works on a copy
/// of the image and returns the changed bytes.
///
/// Every FAT copy is written from the first one. For that reason the copies must
/// agree before anything is written.
///
/// A name that DOS takes as it is gets stored as an 8.3 name, with its case kept
/// in the entry's case byte. Any other name gets an 8.3 name, with a tilde number
/// where needed, and VFAT long-name entries placed before it. An Atari disk keeps
/// 8.3 names only.
///
/// A subdirectory that runs out of free slots grows by one cluster. The root
/// directory has a fixed size.
/// </summary>
public sealed class FatWriter
{
    private const int SectorSize = 512, EntrySize = 32;
    private const byte AttrDirectory = 0x10, AttrArchive = 0x20, AttrLongName = 0x0f, AttrVolume = 0x08;
    private const int EndOfChain = 0xfff;

    private static readonly Encoding Dos;
    static FatWriter()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Dos = Encoding.GetEncoding(437, EncoderFallback.ExceptionFallback,
                                        DecoderFallback.ReplacementFallback);
    }

    private readonly FatVolume volume;
    private readonly FatBootSector boot;
    private readonly byte[] image;
    private readonly int[] fat;
    private ReplaceCounts? counts;

    private readonly Dictionary<DiskEntry, Directory> open = new();
    private readonly HashSet<DiskEntry> freed = [];
    private readonly Dictionary<Directory, List<string>> added = new();
    private readonly Dictionary<Directory, HashSet<string>> addedShort = new();

    private FatWriter(DiskImage disk, FatVolume volume)
    { this.volume = volume; boot = volume.Boot; image = disk.ToAdf(); fat = (int[])volume.Fats[0].Clone(); }

    private static void CheckWritable(FatVolume volume)
    {
        if (!volume.HasFileSystem)
            throw new Amiga.FileSystem.WriterException("This is not a readable FAT12 disk.");
        if (volume.FatDifferences.Count > 0 || !volume.FatCopiesSame)
            throw new Amiga.FileSystem.WriterException(
                "The disk's FAT copies differ; a write would make them one, so it is not written.");
        if (volume.Boot.TotalSectors > volume.Blocks.Length)
            throw new Amiga.FileSystem.WriterException("The boot sector gives more sectors than the disk has.");
    }

    public static byte[] AddFiles(DiskImage disk, FatVolume volume, DiskEntry directory,
                                  IReadOnlyList<AddItem> items, ReplaceCounts? counts = null)
    {
        CheckWritable(volume);
        if (!directory.IsDirectory)
            throw new Amiga.FileSystem.WriterException(directory.Path + " is not a directory.");
        var writer = new FatWriter(disk, volume) { counts = counts };
        var dir = writer.Open(directory);
        foreach (var item in items) writer.Add(dir, item);
        writer.WriteFats();
        return writer.image;
    }

    public static byte[] Rename(DiskImage disk, FatVolume volume, DiskEntry entry, string name)
    {
        CheckWritable(volume);
        var parent = entry.Parent
            ?? throw new Amiga.FileSystem.WriterException("The root directory is not renamed here.");
        var writer = new FatWriter(disk, volume);
        var dir = writer.Open(parent);
        var slot = writer.Slot(entry).ToArray();
        dir.Free(entry);
        if (dir.Has(name, entry))
            throw new Amiga.FileSystem.WriterException($"\"{name}\" is already in that directory.");
        writer.WriteEntry(dir, name, slot, slot[11],
            BinaryPrimitives.ReadUInt16LittleEndian(slot.AsSpan(26)),
            BinaryPrimitives.ReadUInt32LittleEndian(slot.AsSpan(28)));
        writer.WriteFats();
        return writer.image;
    }

    public static byte[] Delete(DiskImage disk, FatVolume volume, IReadOnlyList<DiskEntry> entries)
    {
        CheckWritable(volume);
        var writer = new FatWriter(disk, volume);
        var all = entries.SelectMany(e => e.Descendants().Prepend(e)).Distinct().ToList();

        foreach (var e in all)
        {
            if (e.Problems.Count > 0)
                throw new Amiga.FileSystem.WriterException(e.Path + ": " + e.Problems[0] + "; it is not deleted.");
            foreach (var s in e.DataBlocks)
                if (volume.Blocks[s].Claims.Count > 1)
                    throw new Amiga.FileSystem.WriterException(
                        $"Sector {s} of {e.Path} is claimed by another entry too; freeing it would break that one.");
        }
        foreach (var e in entries)
            if (e.Parent == null) throw new Amiga.FileSystem.WriterException("The root directory is not deleted.");

        foreach (var e in all)
        {
            writer.Open(e.Parent!).Free(e);
            var c = e.FirstCluster;
            var seen = new HashSet<int>();
            while (c >= 2 && c < volume.Clusters + 2 && seen.Add(c))
            {
                var next = writer.fat[c];
                writer.fat[c] = 0;
                if (next >= 0xff8 || next == 0) break;
                c = next;
            }
        }
        writer.WriteFats();
        return writer.image;
    }

    private Directory Open(DiskEntry entry)
    {
        if (open.TryGetValue(entry, out var d)) return d;
        var sectors = entry.Parent == null
            ? Enumerable.Range(boot.FirstRootSector, boot.RootDirectorySectors).ToList()
            : entry.DataBlocks.ToList();
        return open[entry] = new(this, entry, sectors);
    }

    private Span<byte> Slot(DiskEntry e) => image.AsSpan(e.HeaderBlock * SectorSize + e.HeaderOffset, EntrySize);

    /// <summary>
    /// Another cluster onto the end of the directory's chain: a subdirectory is
    /// a file like any other, and outgrows the cluster it was made with.
    /// </summary>
    private void Grow(Directory dir)
    {
        var c = Allocate();
        var last = LastCluster(dir.Cluster);
        fat[last] = c;
        dir.Sectors.AddRange(ClusterSectors(c));
    }

    private int LastCluster(int first)
    {
        var c = first;
        while (fat[c] is >= 2 and < 0xff7) c = fat[c];
        return c;
    }

    private IEnumerable<int> ClusterSectors(int c) =>
        Enumerable.Range(boot.ClusterSector(c), boot.SectorsPerCluster);

    private int Allocate()
    {
        for (int c = 2; c < volume.Clusters + 2; c++)
        {
            if (fat[c] != 0) continue;
            fat[c] = EndOfChain;
            foreach (var s in ClusterSectors(c))
                image.AsSpan(s * SectorSize, SectorSize).Clear();
            return c;
        }
        throw new Amiga.FileSystem.WriterException("The disk is full.");
    }

    /// <summary>Writes data into free clusters; returns the first one.</summary>
    private int WriteData(byte[] data)
    {
        int sector = boot.SectorsPerCluster * SectorSize;
        int needed = (data.Length + sector - 1) / sector;
        int free = fat.Skip(2).Take(volume.Clusters).Count(x => x == 0);
        if (needed > free)
            throw new Amiga.FileSystem.WriterException("The disk is full.");

        int first = 0, previous = 0;
        for (int i = 0; i < needed; i++)
        {
            int c = Allocate();
            if (first == 0) first = c; else fat[previous] = c;
            previous = c;
            int at = boot.ClusterSector(c) * SectorSize;
            int chunk = Math.Min(sector, data.Length - i * sector);
            data.AsSpan(i * sector, chunk).CopyTo(image.AsSpan(at));
        }
        return first;
    }

    private void WriteFats()
    {
        var region = new byte[boot.SectorsPerFat * SectorSize];
        int start = boot.FirstFatSector * SectorSize;
        image.AsSpan(start, region.Length).CopyTo(region);
        for (int c = 0; c < fat.Length; c++)
        {
            int at = c + c / 2;
            if (at + 1 >= region.Length) break;
            int v = region[at] | region[at + 1] << 8;
            v = c % 2 == 0 ? (v & 0xf000) | fat[c] : (v & 0x000f) | fat[c] << 4;
            region[at] = (byte)v;
            region[at + 1] = (byte)(v >> 8);
        }
        for (int copy = 0; copy < boot.FatCount; copy++)
            region.CopyTo(image.AsSpan(start + copy * region.Length));
    }

    private void Add(Directory dir, AddItem item)
    {
        var replaces = item.Replaces;
        if (replaces != null) { Replace(replaces, item); return; }
        var into = item.Into;
        if (into != null)
        {
            if (!into.IsDirectory) throw new Amiga.FileSystem.WriterException(into.Path + " is not a directory.");
            var sub = Open(into);
            foreach (var child in item.Children) Add(sub, child);
            return;
        }
        if (dir.Has(item.Name)) throw new Amiga.FileSystem.WriterException(
            $"\"{item.Name}\" is already in {(dir.IsRoot ? "the root directory" : dir.Entry.Path)}.");
        byte attr = item.IsFolder ? AttrDirectory : AttrArchive;
        // An entry copied from a FAT disk keeps its read-only, hidden, system and
        // archive bits; the directory bit follows what the item is.
        if (item.FromFat) attr = (byte)((item.Protection & 0b100111) | (item.IsFolder ? AttrDirectory : 0));
        var stamp = new byte[EntrySize];
        WriteTime(stamp, item.Date);

        if (!item.IsFolder)
        {
            int cluster = WriteData(item.Data ?? System.Array.Empty<byte>());
            WriteEntry(dir, item.Name, stamp, attr, cluster, (uint)(item.Data?.Length ?? 0));
            return;
        }

        int c = Allocate();
        var written = WriteEntry(dir, item.Name, stamp, attr, c, 0);
        // A subdirectory's dates, on both entries that speak of it.
        var sub2 = new byte[EntrySize];
        var inStamp = stamp.AsSpan(13, 13);
        inStamp.CopyTo(sub2.AsSpan(13));
        int at = boot.ClusterSector(c) * SectorSize;
        WriteRaw(image.AsSpan(at, EntrySize), ".          "u8,
                 AttrDirectory, sub2, cluster: c, size: 0);
        WriteRaw(image.AsSpan(at + EntrySize, EntrySize), "..         "u8,
                 AttrDirectory, sub2, cluster: dir.IsRoot ? 0 : dir.Cluster, size: 0);
        var folder = new DiskEntry
        {
            Name = written, Type = EntryType.Directory, HeaderBlock = -1,
            FirstCluster = c, Parent = dir.Entry, Fat = true,
        };
        folder.DataBlocks.AddRange(ClusterSectors(c));
        var created = new Directory(this, folder, ClusterSectors(c).ToList());
        foreach (var child in item.Children) Add(created, child);
    }

    /// <summary>
    /// Writes new contents into a stored file's own clusters. A shorter file frees
    /// the clusters it no longer needs; a longer one takes free clusters from the disk.
    /// The entry gets the new attribute, time, date, first cluster and length; its
    /// name stays.
    /// </summary>
    private void Replace(DiskEntry old, AddItem item)
    {
        if (old.Type != EntryType.File)
            throw new Amiga.FileSystem.WriterException(old.Path + " is not a file; it is not replaced.");
        if (item.IsFolder)
            throw new Amiga.FileSystem.WriterException(
                item.Name + " is a directory; it does not replace the file " + old.Path + ".");
        // A sector that another entry also claims is not written over.
        foreach (int s in old.DataBlocks)
            if (volume.Blocks[s].Claims.Any(c => c != old))
                throw new Amiga.FileSystem.WriterException(
                    $"Sector {s} of {old.Path} is claimed by another entry too; writing over it would change that one.");

        var owned = old.DataBlocks.Select(volume.ClusterOf).OfType<int>()
                              .Where(c => c >= 2 && c < volume.Clusters + 2).Distinct().ToList();
        var data = item.Data ?? System.Array.Empty<byte>();
        int size = boot.SectorsPerCluster * SectorSize;
        int need = (data.Length + size - 1) / size;
        if (Math.Max(0, need - owned.Count) > fat.Skip(2).Take(volume.Clusters).Count(x => x == 0))
            throw new Amiga.FileSystem.WriterException("The disk is full.");

        var chain = new int[need];
        for (int i = 0; i < need; i++)
            if (i < owned.Count) { chain[i] = owned[i]; if (counts != null) counts.InPlace += boot.SectorsPerCluster; }
            else { chain[i] = Allocate(); if (counts != null) counts.Taken += boot.SectorsPerCluster; }
        foreach (int c in owned.Skip(need)) { fat[c] = 0; if (counts != null) counts.Freed += boot.SectorsPerCluster; }

        for (int i = 0; i < need; i++)
        {
            fat[chain[i]] = i + 1 < need ? chain[i + 1] : EndOfChain;
            int chunk = Math.Min(size, data.Length - i * size);
            data.AsSpan(i * size, chunk).CopyTo(image.AsSpan(boot.ClusterSector(chain[i]) * SectorSize));
        }

        // The attribute and the modification time and date are set anew.
        var span = Slot(old);
        byte attr = AttrArchive;
        if (item.FromFat) attr = (byte)(item.Protection & 0b100111);
        span[11] = attr;
        var stamp = new byte[EntrySize];
        WriteTime(stamp, item.Date);
        stamp.AsSpan(22, 4).CopyTo(span.Slice(22));
        span[20] = span[21] = 0;
        // The first cluster and the new length.
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(26), (ushort)(need > 0 ? chain[0] : 0));
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(28), (uint)data.Length);
    }

    /// <summary>
    /// Writes an entry for the given name. Long-name entries come first, where they
    /// are needed, and the 8.3 entry follows them. The 8.3 entry takes bytes 13 to 25
    /// of the stamp, the case byte, the attribute, the first cluster and the length.
    /// Returns the name.
    /// </summary>
    private string WriteEntry(Directory dir, string name, ReadOnlySpan<byte> stamp, byte attr, int cluster, uint size)
    {
        var (shortName, sorting, ok) = ShortNameFor(dir, name);
        var parts = ok ? LongNameParts(name) : new List<char[]>();

        int first = dir.FreeRun(parts.Count + 1);
        byte check = FatVolume.ShortNameChecksum(shortName);
        for (int k = 0; k < parts.Count; k++)
        {
            int order = parts.Count - k;
            var at = dir.At(first + k);
            at.Clear();
            at[0] = (byte)(order | (k == 0 ? 0x40 : 0));
            at[11] = AttrLongName;
            at[13] = check;
            var chunk = parts[order - 1];
            int i = 0;
            foreach (var (offset, length) in new[] { (1, 5), (14, 6), (28, 2) })
                for (int n = 0; n < length; n++, i++)
                    BinaryPrimitives.WriteUInt16LittleEndian(at.Slice(offset + 2 * n), chunk[i]);
        }

        var rest = new byte[EntrySize];
        stamp.Slice(13, 13).CopyTo(rest.AsSpan(13));
        rest[12] = sorting;
        WriteRaw(dir.At(first + parts.Count), shortName, attr, rest, cluster, size);
        (added.TryGetValue(dir, out var names) ? names : added[dir] = new()).Add(name);
        (addedShort.TryGetValue(dir, out var short8) ? short8 : addedShort[dir] = new(StringComparer.OrdinalIgnoreCase))
            .Add(Display(shortName));
        return name;
    }

    /// <summary>
    /// Writes an 8.3 entry. The entry starts from the given bytes and then receives
    /// the eleven-byte name, the attribute, the first cluster and the length.
    /// Bytes 20 and 21 are cleared.
    /// </summary>
    private static void WriteRaw(Span<byte> slot, ReadOnlySpan<byte> name11, byte attr,
                                 ReadOnlySpan<byte> rest, int cluster, uint size)
    {
        rest.CopyTo(slot);
        name11.CopyTo(slot);
        slot[11] = attr;
        slot[20] = slot[21] = 0;
        BinaryPrimitives.WriteUInt16LittleEndian(slot.Slice(26), (ushort)cluster);
        BinaryPrimitives.WriteUInt32LittleEndian(slot.Slice(28), size);
    }

    private static void WriteTime(byte[] entry, DateTime when)
    {
        if (when.Year < 1980) when = new(1980, 1, 1);
        if (when.Year > 2107) when = new(2107, 12, 31, 23, 59, 58);
        var time = (ushort)(when.Hour << 11 | when.Minute << 5 | when.Second / 2);
        var date = (ushort)((when.Year - 1980) << 9 | when.Month << 5 | when.Day);
        BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(22), time);
        BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(24), date);
    }

    /// <summary>
    /// Whether a character may stand as it is in an 8.3 name. This covers capital
    /// letters, digits, characters beyond ASCII, and the special characters listed
    /// below.
    /// </summary>
    private static bool ShortChar(char ch) =>
        (ch is (>= 'A' and <= 'Z') or (>= '0' and <= '9')) || ch > 127 || ShortSpecials.Contains(ch);
    private const string ShortSpecials = "$%'-_@~`!(){}^#&";
    private const string LongForbidden = "\"*/:<>?\\|";

    /// <summary>The 8.3 name as shown: padding dropped, a dot only before an extension.</summary>
    private static string Display(ReadOnlySpan<byte> name11)
    {
        var b = Dos.GetString(name11[..8]).TrimEnd(' ');
        var x = Dos.GetString(name11[8..]).TrimEnd(' ');
        return x.Length > 0 ? b + "." + x : b;
    }

    /// <summary>
    /// Returns the 8.3 name, the case byte, and whether long-name entries are needed.
    /// A name DOS takes as it is needs no long-name entries. Any other name gets an
    /// 8.3 name and a long one.
    /// </summary>
    private (byte[] Name11, byte Sorting, bool WithLongName) ShortNameFor(Directory dir, string name)
    {
        if (name.Length == 0 || name.Length > 255)
            throw new Amiga.FileSystem.WriterException($"\"{name}\" is not a name FAT allows: 1 to 255 characters.");
        if (name.Any(ch => ch < ' ' || LongForbidden.Contains(ch)) || name.Trim(' ', '.').Length == 0)
            throw new Amiga.FileSystem.WriterException($"\"{name}\" has a character FAT does not allow in a name: \" * / : < > ? \\ | or a control character.");

        string Clean(string s) => new(s.Select(ch => ShortChar(ch) && Encodable(ch) ? ch : '_').ToArray());

        if (name is "." or "..")
            throw new Amiga.FileSystem.WriterException($"\"{name}\" is not a name FAT allows.");

        if (PlainShort(name) is { } found)
        {
            var (plain, sorting) = found;
            // An 8.3 name already in the directory is refused.
            if (dir.ShortTaken(Display(plain)))
                throw new Amiga.FileSystem.WriterException($"\"{name}\" is already in that directory.");
            // On an Atari disk the case byte stays zero.
            return (plain, volume.IsAtari ? (byte)0 : sorting, false);
        }
        if (volume.IsAtari)
            throw new Amiga.FileSystem.WriterException($"\"{name}\" is not an 8.3 name, and an Atari ST disk keeps no long names.");

        // Any other name gets an upper-case 8.3 name beside the long one. If that
        // name had to be changed, or is already taken, it gets a tilde number, as
        // Windows does.
        var upper = name.ToUpperInvariant();
        var kept = upper.Replace(" ", "").TrimStart('.');
        var cased = kept.Length != upper.Length;      // spaces or leading dots dropped from the name
        int dot = kept.LastIndexOf('.');
        string baseN = dot >= 0 ? kept[..dot] : kept, ext = dot >= 0 ? kept[(dot + 1)..] : "";
        if (baseN.Contains('.')) { baseN = baseN.Replace(".", ""); cased = true; }
        var b = Clean(baseN);
        var x = Clean(ext);
        cased |= b != baseN || x != ext || b.Length > 8 || x.Length > 3;
        baseN = b; ext = x.Length > 3 ? x[..3] : x;
        if (baseN.Length == 0) { baseN = "_"; cased = true; }

        if (!cased)
        {
            // A name that only lost its case keeps its 8.3 form, unless that form is taken.
            var bare = Pack(baseN, ext);
            if (!dir.ShortTaken(Display(bare))) return (bare, 0, true);
        }
        for (int n = 1; n < 1000000; n++)
        {
            var tilde = $"~{n}";
            var b2 = baseN.Length + tilde.Length > 8 ? baseN[..(8 - tilde.Length)] : baseN;
            var candidate = Pack(b2 + tilde, ext);
            if (!dir.ShortTaken(Display(candidate))) return (candidate, 0, true);
        }
        throw new Amiga.FileSystem.WriterException($"No short name is left for \"{name}\".");
    }

    private static bool Encodable(char ch)
    {
        try { Dos.GetBytes(new[] { ch }); return true; }
        catch (EncoderFallbackException) { return false; }
    }

    /// <summary>A name DOS takes with the marks to indicate its case.</summary>
    private static (byte[] Name11, byte Sorting)? PlainShort(string name)
    {
        int CaseOf(string s)
        {
            if (s.All(ch => !char.IsLetter(ch) || char.IsUpper(ch))) return 0;
            if (s.All(ch => !char.IsLetter(ch) || char.IsLower(ch))) return 1;
            return -1;
        }
        int dot = name.IndexOf('.');
        if (dot != name.LastIndexOf('.')) return null;
        string b = dot >= 0 ? name[..dot] : name, x = dot >= 0 ? name[(dot + 1)..] : "";
        if (b.Length is 0 or > 8 || x.Length > 3 || (dot >= 0 && x.Length == 0)) return null;
        int bcase = CaseOf(b);
        if (bcase < 0) return null;
        int xcase = CaseOf(x);
        if (xcase < 0) return null;
        var bu = b.ToUpperInvariant();
        var xu = x.ToUpperInvariant();
        if (!(bu + xu).All(ch => ShortChar(ch) && Encodable(ch))) return null;
        // A lower-case part is stored in upper case, with a mark in the case byte.
        // A name with characters beyond ASCII is not marked this way.
        if (bcase == 1 || xcase == 1)
            if ((bu + xu).Any(ch => ch > 127)) return null;
        return (Pack(bu, xu), (byte)((bcase == 1 ? 8 : 0) | (xcase == 1 ? 0x10 : 0)));
    }

    /// <summary>An eight point three name: the eight bytes, padded with spaces, then the three.</summary>
    private static byte[] Pack(string b, string x)
    {
        var name = Enumerable.Repeat((byte)0x20, 11).ToArray();
        Dos.GetBytes(b).CopyTo(name, 0);
        Dos.GetBytes(x).CopyTo(name, 8);
        if (name[0] == 0xe5) name[0] = 0x05;
        return name;
    }

    /// <summary>
    /// The name in UCS-2 characters, thirteen at a time. A short last part ends
    /// with a zero and is padded with 0xFFFF.
    /// </summary>
    private static List<char[]> LongNameParts(string name)
    {
        var parts = new List<char[]>();
        for (int i = 0; i < name.Length; i += 13)
        {
            var chars = Enumerable.Repeat('\uffff', 13).ToArray();
            int n = Math.Min(13, name.Length - i);
            name.CopyTo(i, chars, 0, n);
            if (n < 13) chars[n] = '\0';
            parts.Add(chars);
        }
        return parts;
    }

    /// <summary>
    /// A directory of the image and its sectors: the root directory's fixed sectors,
    /// or those of the directory's cluster chain. Each sector holds sixteen
    /// 32-byte slots. A slot is free when its first byte is zero or marks a
    /// deleted entry.
    /// </summary>
    private sealed class Directory(FatWriter w, DiskEntry entry, List<int> sectors)
    {
        public DiskEntry Entry { get; } = entry;
        public List<int> Sectors { get; } = sectors;
        public bool IsRoot => Entry.Parent == null;
        public int Cluster => Entry.FirstCluster;
        public int Slots => Sectors.Count * 16;

        public Span<byte> At(int slot) => w.image.AsSpan(
            Sectors[slot / 16] * SectorSize + slot % 16 * EntrySize, EntrySize);

        /// <summary>
        /// Whether the name is already taken. It counts if an entry of the directory
        /// that has not been freed holds it, whether as its name or as its short name,
        /// or if a name written here holds it. Case is ignored.
        /// </summary>
        public bool Has(string name, DiskEntry? except = null) =>
            Entry.Children.Any(c => c != except && !w.freed.Contains(c)
                             && (c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                              || c.ShortName.Equals(name, StringComparison.OrdinalIgnoreCase)))
            || (w.added.TryGetValue(this, out var names)
                && names.Contains(name, StringComparer.OrdinalIgnoreCase));

        /// <summary>Whether an 8.3 name is already in the directory.</summary>
        public bool ShortTaken(string shortName) =>
            Entry.Children.Any(c => !w.freed.Contains(c) && c.ShortName.Equals(shortName, StringComparison.OrdinalIgnoreCase))
            || (w.addedShort.TryGetValue(this, out var names2) && names2.Contains(shortName));

        /// <summary>Marks an entry, and the long-name entries before it, as deleted.</summary>
        public void Free(DiskEntry e)
        {
            int at = SlotOf(e);
            var s = At(at);
            s[0] = 0xe5;                                        // deleted
            for (int i = at - 1; i >= 0; i--)
            {
                var d = At(i);
                if (d[11] != AttrLongName || At(i)[0] == 0xe5) break;
                bool last = (d[0] & 0x40) != 0;
                At(i)[0] = 0xe5;
                if (last) break;
            }
            w.freed.Add(e);
        }

        private int SlotOf(DiskEntry e) => Sectors.IndexOf(e.HeaderBlock) * 16 + e.HeaderOffset / EntrySize;

        public int FreeRun(int count)
        {
            while (true)
            {
                int n = 0;
                for (int s = 0; s < Slots; s++)
                {
                    var first = At(s)[0];
                    n = first == 0 || first == 0xe5 ? n + 1 : 0;
                    if (n == count) return s - count + 1;
                }
                if (IsRoot)
                    throw new Amiga.FileSystem.WriterException(
                        $"The root directory is full: it holds {w.boot.RootEntries} entries.");
                w.Grow(this);
            }
        }
    }
}
