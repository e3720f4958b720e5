using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using Serilog;
using MediaAnalyzer.Disks;

namespace MediaAnalyzer.KnownDumps;

/// <summary>
/// Every DAT file that is kept, and everything found in them.
/// </summary>
/// <remarks>
/// <para>The index is one <see cref="Entry"/> for each <c>&lt;rom&gt;</c> that has a checksum,
/// keyed by the kind of its first checksum (CRC-32, then SHA-1, MD5 and SHA-256) and the
/// first four bytes of it, and sorted by that key. Looking up a checksum is a binary search
/// over the file, done with <see cref="RandomAccess.Read(SafeFileHandle,Span{byte},long)"/>,
/// which reads no more than it needs.</para>
/// <para>A match in the index is only a candidate: it is believed when the size, CRC-32,
/// MD5, SHA-1 and SHA-256 of the rom, as far as the DAT gives them, all agree with the file
/// or the data. A checksum that does not agree is not a match.</para>
/// </remarks>
public sealed class DatLibrary
{
    /// <summary>the order in which the DATs were given, and what they say about themselves.</summary>
    private const string ListName = "dats.json";

    /// <summary>the indexed checksums, one <see cref="Entry"/> each.</summary>
    private const string IndexName = "index.bin";

    /// <summary>the DAT files themselves, named by <see cref="DatInfo.File"/>.</summary>
    private const string FilesName = "files";

    private readonly string folder;

    public IReadOnlyList<DatInfo> Dats { get; }

    /// <summary>the sum of the roms listed in them.</summary>
    public long Entries => Dats.Sum(d => d.Entries);

    /// <summary>why there are no DATs to use after all, when some were asked for; null when there are.</summary>
    public string? Problem { get; }

    private DatLibrary(string folder, IReadOnlyList<DatInfo> dats, string? problem)
    {
        this.folder = folder;
        Dats = dats;
        Problem = problem;
    }

    /// <summary>
    /// Reads the list of DATs in <paramref name="folder"/>, which need not exist or have been
    /// installed at all.
    /// </summary>
    public static DatLibrary Load(string folder)
    {
        try
        {
            return new DatLibrary(folder, ReadList(folder), null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warning("The DAT list could not be read: {Reason}", e.Message);
            return new DatLibrary(folder, Array.Empty<DatInfo>(), "the list of DAT files could not be read: " + e.Message);
        }
    }

    private static List<DatInfo> ReadList(string folder)
    {
        string path = Path.Combine(folder, ListName);
        if (!File.Exists(path)) return [];
        return JsonSerializer.Deserialize<List<DatInfo>>(File.ReadAllBytes(path)) ?? [];
    }

    // ------------------------------------------------------------------- matching

    /// <summary>
    /// Which dumps <paramref name="file"/> and <paramref name="data"/> are in, among the kept DATs.
    /// </summary>
    public DumpMatches Match(Checksums file, Checksums data, CancellationToken cancel = default)
    {
        string index = Path.Combine(folder, IndexName);
        if (Dats.Count == 0 || !File.Exists(index))
            return new DumpMatches(Dats.Count, Array.Empty<KnownDump>());

        // 1. The entries in the index for each checksum of the file and of the data,
        //    where the size allows it.
        var wanted = new List<(Entry Entry, string Part, Checksums Disc)>();
        using (var handle = File.OpenHandle(index, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.None))
        {
            long count = RandomAccess.GetLength(handle) / EntrySize;
            foreach (var (part, disc) in new[] { ("File", file), ("Data", data) })
                foreach (var (kind, key) in Keys(disc))
                    foreach (var entry in Find(handle, count, kind, key))
                        if (entry.Size < 0 || entry.Size == disc.Size)
                            wanted.Add((entry, part, disc));
        }

        // 2. For each DAT file that has any of them, the roms they point at, kept only
        //    where every checksum that the rom gives agrees.
        var found = new Dictionary<(int Dat, int Game, int Rom), (string Part, DatRom Rom)>();
        foreach (var byDat in wanted.GroupBy(c => c.Entry.Dat))
        {
            cancel.ThrowIfCancellationRequested();
            if (byDat.Key >= Dats.Count) continue;
            var wantedInThis = byDat.ToLookup(c => (c.Entry.Game, c.Entry.Rom));

            var bytes = File.ReadAllBytes(Path.Combine(folder, FilesName, Dats[byDat.Key].File));
            DatFile.Read(bytes, rom =>
            {
                foreach (var (_, part, sums) in wantedInThis[(rom.Game, rom.Rom)])
                    if (Agrees(rom, sums))
                    {
                        var key = (byDat.Key, rom.Game, rom.Rom);
                        // The same rom can be matched by both the file and the data,
                        // and which part of the dump that is is part of showing it.
                        found[key] = found.TryGetValue(key, out var seen) && seen.Part != part
                            ? ("File and data", rom)
                            : (part, rom);
                    }
            }, cancel);
        }

        // 3. Where a rom is both the file and the data, that comes first; then the file,
        //    then the data, each by the name of the DAT and the game's place in it.
        var dumps = found
            .OrderBy(f => f.Value.Part switch { "File and data" => 0, "File" => 1, _ => 2 })
            .ThenBy(f => Dats[f.Key.Dat].Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.Key.Game)
            .Select(f => new KnownDump(f.Value.Part, Dats[f.Key.Dat], f.Value.Rom.GameName, f.Value.Rom.RomName, f.Value.Rom.Status))
            .ToList();
        return new DumpMatches(Dats.Count, dumps);
    }

    private static bool Agrees(DatRom rom, Checksums sums)
    {
        return rom.HasChecksum
            && (rom.Size == null || rom.Size == sums.Size)
            && (rom.Crc32 == null || rom.Crc32 == sums.Crc32)
            && (rom.Md5 == null || rom.Md5.AsSpan().SequenceEqual(sums.Md5))
            && (rom.Sha1 == null || rom.Sha1.AsSpan().SequenceEqual(sums.Sha1))
            && (rom.Sha256 == null || rom.Sha256.AsSpan().SequenceEqual(sums.Sha256));
    }

    private static IEnumerable<(KeyKind Kind, uint Key)> Keys(Checksums sums)
    {
        // CRC-32 first: that is the order the entries are sorted by.
        yield return (KeyKind.Crc32, sums.Crc32);
        yield return (KeyKind.Sha1, BinaryPrimitives.ReadUInt32BigEndian(sums.Sha1));
        yield return (KeyKind.Md5, BinaryPrimitives.ReadUInt32BigEndian(sums.Md5));
        yield return (KeyKind.Sha256, BinaryPrimitives.ReadUInt32BigEndian(sums.Sha256));
    }

    private static List<Entry> Find(SafeFileHandle handle, long count, KeyKind kind, uint key)
    {
        // Binary search for the first one with at least that key.
        long lo = 0, hi = count;
        while (lo < hi)
        {
            long mid = (lo + hi) / 2;
            var e = ReadEntry(handle, mid);
            if (e.Kind < kind || (e.Kind == kind && e.Key < key)) lo = mid + 1;
            else hi = mid;
        }

        var found = new List<Entry>();
        for (long i = lo; i < count; i++)
        {
            var e = ReadEntry(handle, i);
            if (e.Kind != kind || e.Key != key) break;
            found.Add(e);
        }
        return found;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct Entry
    {
        public KeyKind Kind;
        public byte Spare;
        public ushort Dat;
        public uint Key;
        /// <summary>the rom's size, or -1 for one where no size was given.</summary>
        public long Size;
        public int Game;
        public int Rom;
    }

    private enum KeyKind : byte { Crc32 = 0, Sha1 = 1, Md5 = 2, Sha256 = 3 }

    private static readonly int EntrySize = Marshal.SizeOf<Entry>();

    private static Entry ReadEntry(SafeFileHandle handle, long i)
    {
        Span<byte> bytes = stackalloc byte[EntrySize];
        RandomAccess.Read(handle, bytes, i * EntrySize);
        return MemoryMarshal.Read<Entry>(bytes);
    }

    private static int Compare(Entry a, Entry b)
    {
        int c = a.Kind.CompareTo(b.Kind);
        if (c == 0) c = a.Key.CompareTo(b.Key);
        if (c == 0) c = a.Dat.CompareTo(b.Dat);
        if (c == 0) c = a.Game.CompareTo(b.Game);
        if (c == 0) c = a.Rom.CompareTo(b.Rom);
        return c;
    }

    // ------------------------------------------------------- the DAT files themselves

    /// <summary>
    /// Whether <paramref name="path"/> can be added from straight away: a folder, or
    /// one file; a .zip is opened when it is parsed.
    /// </summary>
    public static bool CanTry(string path) => Directory.Exists(path) || File.Exists(path);

    /// <summary>
    /// Adds each DAT file that can be found at <paramref name="path"/> (the file itself,
    /// every .dat and .xml in a .zip, or every .dat and .xml in a folder and its sub-folders).
    /// What is not a DAT is counted and skipped, and a DAT that cannot be parsed is reported
    /// and skipped; then the index is rebuilt over what was there and the new ones together.
    /// A new DAT that has the name of one already kept replaces it.
    /// </summary>
    public static DatAddResult Add(string folder, string path, IProgress<(string, double)>? progress, CancellationToken cancel)
    {
        var files = Offer(path);
        int notDat = 0;
        var problems = new List<string>();
        if (files.Count == 0) return new DatAddResult(0, 0, 0, problems);

        Directory.CreateDirectory(folder);
        string stage = Path.Combine(folder, ".new-" + Path.GetRandomFileName());
        Directory.CreateDirectory(stage);
        try
        {
            // What the DAT says about itself, and its checksums. A second named the same
            // as something already added is what the later one of them says it is.
            var added = new Dictionary<string, (DatInfo Info, string Path, List<Entry> Entries)>(StringComparer.Ordinal);
            for (int d = 0; d < files.Count; d++)
            {
                cancel.ThrowIfCancellationRequested();
                var (name, read) = files[d];
                progress?.Report(($"Reading {name} ({d + 1:N0} of {files.Count:N0})", 90 * (double)d / files.Count));

                var contents = read();
                if (!DatFile.LooksLikeDat(contents))
                {
                    notDat++;
                    continue;
                }
                var entries = new List<Entry>();
                int roms = 0;
                DatHeader header;
                try
                {
                    header = DatFile.Read(contents, rom =>
                    {
                        roms++;
                        if (rom.HasChecksum) entries.Add(ToEntry(rom));
                    }, cancel);
                }
                catch (DatFormatException e)
                {
                    problems.Add(name + ": " + e.Message);
                    continue;
                }

                string key = header.Name.Length > 0 ? header.Name : Path.GetFileNameWithoutExtension(name);
                if (added.TryGetValue(key, out var replaced)) File.Delete(replaced.Path);
                string saved = Path.Combine(stage, UniqueName(stage, SafeName(name)));
                File.WriteAllBytes(saved, contents);
                added[key] = (new DatInfo(Path.GetFileName(saved), key, header.Description, header.Version, roms), saved, entries);
            }
            if (added.Count == 0) return new DatAddResult(0, 0, notDat, problems);

            progress?.Report(("Writing the index", 92));
            var fromList = ReadList(folder);
            var oldIndex = ReadIndex(folder);

            var keep = fromList.Where(d => !added.ContainsKey(d.Name)).ToList();
            var dropped = fromList.Where(d => added.ContainsKey(d.Name)).ToList();
            if (keep.Count + added.Count > ushort.MaxValue)
                throw new IOException($"more than {ushort.MaxValue:N0} DAT files");

            // A file named like one that is kept is given " (2)", " (3)" and so
            // on until the name is not used.
            string savedIn = Path.Combine(folder, FilesName);
            Directory.CreateDirectory(savedIn);
            var used = new HashSet<string>(keep.Select(d => d.File), StringComparer.OrdinalIgnoreCase);
            var list = new List<DatInfo>(keep);
            var pending = new List<(string From, string To)>();
            var newIndex = Renumber(oldIndex, fromList, keep);
            foreach (var (info, staged, roms) in added.Values)
            {
                string to = info.File;
                for (int i = 2; used.Contains(to); i++)
                    to = $"{Path.GetFileNameWithoutExtension(info.File)} ({i}){Path.GetExtension(info.File)}";
                used.Add(to);

                ushort dat = (ushort)list.Count;
                list.Add(info with { File = to });
                pending.Add((staged, Path.Combine(savedIn, to)));
                foreach (var e in roms) newIndex.Add(e with { Dat = dat });
            }
            cancel.ThrowIfCancellationRequested();
            Commit(folder, list, newIndex, dropped, pending);

            progress?.Report(("Done", 100));
            return new DatAddResult(added.Count, dropped.Count, notDat, problems);
        }
        finally
        {
            try
            {
                if (Directory.Exists(stage)) Directory.Delete(stage, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A staging folder left behind is only worth a warning: a later add
                // makes one of its own.
                Log.Warning("{Stage} could not be removed: {Reason}", stage, e.Message);
            }
        }
    }

    /// <summary>
    /// Forgets the DATs whose files are named in <paramref name="datFiles"/>, and rewrites
    /// the index without their entries.
    /// </summary>
    public static void Remove(string folder, IReadOnlyCollection<string> datFiles)
    {
        var all = ReadList(folder);
        var dropped = all.Where(d => datFiles.Contains(d.File)).ToList();
        if (dropped.Count == 0) return;
        var keep = all.Except(dropped).ToList();
        Commit(folder, keep, Renumber(ReadIndex(folder), all, keep), dropped, []);
    }

    /// <summary>
    /// The index with each entry pointed at its DAT's place among <paramref name="kept"/>;
    /// an entry whose DAT is not kept is dropped.
    /// </summary>
    private static List<Entry> Renumber(Entry[] index, List<DatInfo> before, List<DatInfo> kept)
    {
        var renumber = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < kept.Count; i++) renumber[kept[i].File] = i;
        var moves = new int[before.Count];
        for (int i = 0; i < before.Count; i++) moves[i] = renumber.TryGetValue(before[i].File, out var n) ? n : -1;

        var entries = new List<Entry>(index.Length);
        foreach (var e in index)
        {
            if (e.Dat >= moves.Length || moves[e.Dat] < 0) continue;
            entries.Add(e with { Dat = (ushort)moves[e.Dat] });
        }
        return entries;
    }

    /// <summary>
    /// Puts the new list, the new index and the DAT files themselves in place: the index
    /// and the list are written beside the old ones first, then the files of the DATs that
    /// are gone are deleted and the new files are moved in, and only then are the index and
    /// the list moved over the old ones.
    /// </summary>
    private static void Commit(string folder, List<DatInfo> list, List<Entry> entries, List<DatInfo> gone,
        List<(string From, string To)> moves)
    {
        var bytes = entries.ToArray();
        Array.Sort(bytes, Compare);
        string index = Path.Combine(folder, IndexName);
        string listPath = Path.Combine(folder, ListName);

        File.WriteAllBytes(index + ".new", MemoryMarshal.AsBytes(bytes.AsSpan()).ToArray());
        File.WriteAllBytes(listPath + ".new", JsonSerializer.SerializeToUtf8Bytes(list, new JsonSerializerOptions { WriteIndented = true }));

        foreach (var d in gone)
        {
            string path = Path.Combine(folder, FilesName, d.File);
            if (File.Exists(path)) File.Delete(path);
        }
        foreach (var (from, to) in moves) File.Move(from, to, overwrite: true);

        File.Move(index + ".new", index, overwrite: true);
        File.Move(listPath + ".new", listPath, overwrite: true);
    }

    /// <summary>the indexed checksums, as they are on the disk; none when none are.</summary>
    private static Entry[] ReadIndex(string folder)
    {
        string path = Path.Combine(folder, IndexName);
        if (!File.Exists(path)) return [];
        var bytes = File.ReadAllBytes(path);
        return MemoryMarshal.Cast<byte, Entry>(bytes.AsSpan(0, bytes.Length / EntrySize * EntrySize)).ToArray();
    }

    /// <summary>one rom's entry in the index; <c>Dat</c> is filled in when it is added to one.</summary>
    private static Entry ToEntry(DatRom rom)
    {
        (KeyKind kind, uint key) = rom.Crc32 is { } crc ? (KeyKind.Crc32, crc)
            : rom.Sha1 is { } sha1 ? (KeyKind.Sha1, BinaryPrimitives.ReadUInt32BigEndian(sha1))
            : rom.Md5 is { } md5 ? (KeyKind.Md5, BinaryPrimitives.ReadUInt32BigEndian(md5))
            : (KeyKind.Sha256, BinaryPrimitives.ReadUInt32BigEndian(rom.Sha256!));
        return new Entry { Kind = kind, Key = key, Size = rom.Size ?? -1, Game = rom.Game, Rom = rom.Rom };
    }

    /// <summary>
    /// The last part of a name from a folder or a .zip, as a file name that is valid on this
    /// system; one that is left empty, or is <c>.</c> or <c>..</c>, becomes <c>dat.dat</c>.
    /// </summary>
    private static string SafeName(string name)
    {
        string leaf = Path.GetFileName(name.Replace('\\', '/').Split('/')[^1]);
        foreach (char c in Path.GetInvalidFileNameChars()) leaf = leaf.Replace(c, '_');
        return leaf.Length == 0 || leaf is "." or ".." ? "dat.dat" : leaf;
    }

    /// <summary>
    /// A file name based on <paramref name="name"/> that is not already being used
    /// in <paramref name="folder"/>: the saved files are named by what the DAT files are
    /// called, and two of them can be asked to be called the same.
    /// </summary>
    private static string UniqueName(string folder, string name)
    {
        string unique = name;
        for (int n = 2; File.Exists(Path.Combine(folder, unique)); n++)
            unique = $"{Path.GetFileNameWithoutExtension(name)} ({n}){Path.GetExtension(name)}";
        return unique;
    }

    private static bool IsDatName(string name)
        => name.EndsWith(".dat", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Everything to be had at <paramref name="path"/>, each as a name of its own and a
    /// way of reading its contents when they are wanted one at a time (every
    /// .dat and .xml in a folder, each such entry in a .zip, or the one file given): reading
    /// them all here would be all of them in memory at once.
    /// </summary>
    private static List<(string Name, Func<byte[]> Read)> Offer(string path)
    {
        if (Directory.Exists(path))
        {
            // Sub-folders are searched too; those that cannot be read are skipped.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            return Directory.EnumerateFiles(path, "*", options)
                .Where(IsDatName)
                .Order(StringComparer.OrdinalIgnoreCase)
                .Select(f => (Path.GetRelativePath(path, f), (Func<byte[]>)(() => File.ReadAllBytes(f))))
                .ToList();
        }
        if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // Every .dat and .xml in it; whether each one is a DAT is decided by its contents.
            var archive = new ZipArchive(new MemoryStream(File.ReadAllBytes(path)), ZipArchiveMode.Read);
            return archive.Entries.Where(e => e.Name.Length > 0 && IsDatName(e.Name))
                .OrderBy(e => e.FullName, StringComparer.OrdinalIgnoreCase)
                .Select(e => (e.FullName, (Func<byte[]>)(() => { using var s = e.Open(); using var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); })))
                .ToList();
        }
        return [(Path.GetFileName(path), () => File.ReadAllBytes(path))];
    }
}
