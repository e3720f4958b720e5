// Analysis of a Commodore disk: which sectors belong to which file, which are
// free in the BAM, and which neither.

using System.Runtime.InteropServices;
using System.Text;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Disks.Cbm;

public sealed class CbmVolume : DiskVolume
{
    /// <summary>The data in one sector: 256 bytes, link and all.</summary>
    public const int SectorBytes = 256;
    /// <summary>The data in one sector: its first two bytes are the link to the next.</summary>
    public const int DataBytes = SectorBytes - 2;
    private const int EntryBytes = 32;

    public CommodoreDrive Drive { get; }
    /// <summary>The directory track: 18 on a 1541 or a 1571, 40 on a 1581.</summary>
    public int DirectoryTrack { get; }
    private readonly DiskGeometry g;
    /// <summary>How many tracks this image holds.</summary>
    public int Tracks { get; }

    /// <summary>The header sector, sector 0 of the directory track.</summary>
    public int HeaderBlock { get; }
    public bool HeaderReadable { get; }
    /// <summary>The header sector's 256 bytes.</summary>
    public byte[]? Header { get; }
    /// <summary>True if the header and every BAM sector read.</summary>
    public bool BamReadable { get; private set; }
    public IReadOnlyList<int> BamBlocks { get; private set; } = Array.Empty<int>();

    /// <summary>The DOS version byte at $02: $41 on a 1541 or a 1571, $44 on a 1581.</summary>
    public byte DosVersion { get; private set; }
    /// <summary>The first directory sector, at $00 and $01 of the header.</summary>
    public (int Track, int Sector) DirectoryLink { get; private set; }
    /// <summary>The 1541 extension whose BAM covers tracks 36 to 40: SpeedDOS, DolphinDOS or PrologicDOS.</summary>
    public string? ExtendedBam { get; private set; }
    /// <summary>How many tracks the BAM has entries for: 35/40, 70 or 80.</summary>
    public int BamTracks { get; private set; }
    /// <summary>The 1571's bit-7 flag at $03 of the header: the disk is double-sided.</summary>
    public bool DoubleSided { get; private set; }

    /// <summary>The signature GEOS puts at $AD, starting "GEOS format".</summary>
    public string? GeosSignature { get; private set; }
    public bool IsGeos => GeosSignature != null;
    /// <summary>The GEOS border sector, as the header gives it at $AB.</summary>
    public int? GeosBorderBlock { get; private set; }
    public List<DiskEntry> BorderFiles { get; } = new();

    public int BlocksFree { get; private set; }
    /// <summary>On a 1541: the sectors its extension notes free on tracks 36 to 40.</summary>
    public int ExtendedBlocksFree { get; private set; }

    public IReadOnlyList<int> DirectoryChain => DirectoryChainOf(Root);

    /// <summary>What each sector is to CBM DOS.</summary>
    public CbmRole[] Roles { get; }
    public string ScreenName { get; private set; } = "";
    public byte[] IdBytes { get; private set; } = Array.Empty<byte>();
    /// <summary>The DOS type, as found.</summary>
    public string DosType { get; private set; } = "";
    /// <summary>The disk ID, as shown with its hex bytes.</summary>
    public string ScreenIdText { get; private set; } = "–";

    /// <summary>Tracks whose free-sector count disagrees with their bitmap.</summary>
    public IReadOnlyList<(int Track, int Counted, int Bitmap)> CountMismatches { get; private set; } = Array.Empty<(int, int, int)>();
    /// <summary>Sectors the bitmap marks free although a file or CBM DOS claims them.</summary>
    public IReadOnlyList<int> UsedMarkedFree { get; private set; } = Array.Empty<int>();

    /// <summary>The step CBM DOS takes between a file's sectors on one track.</summary>
    public int Interleave => Drive switch
    {
        CommodoreDrive.C1571 when DoubleSided => 6,
        CommodoreDrive.C1581 => 1,
        _ => 10,
    };

    public override bool HasFileSystem => HeaderReadable || DirectoryChain.Count > 0;
    public override string FileSystemName => HasFileSystem
        ? "CBM DOS" + (ExtendedBam != null ? ", " + ExtendedBam + " 40 tracks" : "") + (IsGeos ? ", GEOS" : "")
        : $"CBM DOS: track {DirectoryTrack} does not read";

    public override int FreeBlocks => BlocksFree + ExtendedBlocksFree;
    public override int UsedBlocks => Enumerable.Range(0, Blocks.Length)
        .Count(b => Blocks[b].BitmapFree == false);

    public CbmFile FileOf(DiskEntry e) => files.GetValueOrDefault(e);
    public IReadOnlyList<int> DirectoryChainOf(DiskEntry directory) => chains.GetValueOrDefault(directory) ?? new List<int>();
    public IReadOnlyCollection<CbmSubdirectory> Subdirectories => subdirectories.Values;

    /// <summary>Blocks free in one directory: the whole disk's for the top, a partition's own for a sub-directory.</summary>
    public int BlocksFreeIn(DiskEntry directory) => SubdirectoryOf(directory)?.BlocksFree ?? BlocksFree;
    public CbmSubdirectory? SubdirectoryOf(DiskEntry e) => subdirectories.GetValueOrDefault(e);
    private readonly Dictionary<DiskEntry, CbmFile> files = new();
    private readonly Dictionary<DiskEntry, List<int>> chains = new();
    private readonly Dictionary<DiskEntry, CbmSubdirectory> subdirectories = new();
    private readonly Dictionary<(DiskEntry, int), int> recordLast = new();

    /// <summary>Where the disk name starts in the header: 4 on a 1581, $90 on a 1541 or a 1571, $A4 on a PrologicDOS disk.</summary>
    public int NameOffset { get; private set; }

    /// <summary>A header block's name, disk ID and DOS type, whatever it belongs to.</summary>
    public (byte[] Name, byte[] Id) ListingHeader(DiskEntry directory)
    {
        var s = SubdirectoryOf(directory);
        byte[]? b = s == null ? Header : s.Header;
        int at = s == null ? NameOffset : 4;
        return b == null
            ? (Array.Empty<byte>(), Array.Empty<byte>())
            : (b.AsSpan(at, 16).ToArray(), b.AsSpan(at + 18, 5).ToArray());
    }

    /// <summary>The disk name as plain text.</summary>
    public string PlainName(bool lower = false) => Petscii.ScreenToPlain(ScreenName, lower);
    public string IdText => Petscii.ScreenToUnicode(ScreenIdText);

    private CbmVolume(DiskImage disk) : base(disk)
    {
        g = disk.Geometry;
        Drive = disk.Commodore == CommodoreDrive.None ? CommodoreDrive.C1541 : disk.Commodore;
        DirectoryTrack = CbmDrives.DirectoryTrack(Drive);
        Tracks = g.Cylinders;
        Roles = new CbmRole[Blocks.Length];
        if (Tracks < DirectoryTrack) return;
        HeaderBlock = Block(DirectoryTrack, 0);
        HeaderReadable = Readable(HeaderBlock);
        if (HeaderReadable)
            Header = disk.Block(HeaderBlock).ToArray();
    }

    public static CbmVolume Analyse(DiskImage disk)
    {
        var v = new CbmVolume(disk);
        v.Run();
        return v;
    }

    /// <summary>True for a (track, sector) pair the drive can reach.</summary>
    public bool Holds(int t, int s) => t >= 1 && t <= Tracks && s >= 0 && s < CbmDrives.SectorsOn(Drive, t);
    /// <summary>The image's block for a (track, sector) pair.</summary>
    public int Block(int t, int s) => g.Block(t - 1, 0, s);
    public (int Track, int Sector) TrackSector(int block) { var p = g.Position(block); return (p.cylinder + 1, p.sector); }
    public string Ts(int block) { var (t, s) = TrackSector(block); return $"{t}/{s}"; }
    /// <summary>Does the image hold this sector's data?</summary>
    public bool Readable(int block) => block < disk.Sectors.Count && disk.Sectors[block].State is SectorState.Good or SectorState.Unchecked or SectorState.Unstable;
    /// <summary>What the read error in front of the user's eyes says it is, even where the image holds the data.</summary>
    private string Unreadable(int block) => disk.Sectors[block].DosError is { } e
        ? $"DOS error {e}, {Cbm1541.ErrorText(e)}"
        : disk.Sectors[block].State == SectorState.NotInImage ? "not in the image" : "does not read";
    public (int Track, int Sector) Link(int block)
    {
        var d = disk.Block(block);
        return (d[0], d[1]);
    }

    private void Run()
    {
        foreach (var b in Blocks) b.Kind = BlockKind.OutsideFileSystem;
        if (Tracks < DirectoryTrack) return;

        ReadHeader();
        ReadBam();
        if (HeaderReadable && DirectoryLink != FirstDirectorySector)
            Problem(HeaderBlock, $"the {HeaderWord} gives the directory as starting at {DirectoryLink.Track}/{DirectoryLink.Sector}; " +
                $"CBM DOS starts at {FirstDirectorySector.Track}/{FirstDirectorySector.Sector}");

        ReadDirectory(Root, FirstDirectorySector.Track, FirstDirectorySector.Sector);

        if (!HasFileSystem)
        {
            // Can't read the directory: everything beyond the header is unknown rather than free.
            foreach (var b in Blocks) b.Kind = BlockKind.Unknown;
            return;
        }

        if (GeosBorderBlock is { } border) ReadBorder(border);

        // Deleted files: follow their chains for as far as their sectors are still unused.
        foreach (var (d, f) in DeletedFiles.Select(d => (d, files[d])).ToArray())
            FollowDeleted(d, f);
        CheckBam();

        int adrift = CrossLinkedBlocks.Count();
        if (adrift > 0)
            Problem(CrossLinkedBlocks.First(),
                $"{adrift} sector{(adrift == 1 ? " is" : "s are")} claimed by more than one file");
    }

    #region BAM and directory

    private (int Track, int Sector) FirstDirectorySector =>
        (DirectoryTrack, Drive == CommodoreDrive.C1581 ? 3 : 1);
    private string HeaderWord => Drive == CommodoreDrive.C1581 ? "header" : "BAM";
    private byte OwnDosVersion => Drive == CommodoreDrive.C1581 ? (byte)'D' : (byte)'A';

    private void ReadHeader()
    {
        bool is81 = Drive == CommodoreDrive.C1581;
        Roles[HeaderBlock] = is81 ? CbmRole.Header : CbmRole.Bam;
        Blocks[HeaderBlock].Kind = is81 ? BlockKind.Root : BlockKind.Bitmap;
        if (!HeaderReadable)
        {
            Problem(HeaderBlock, $"the {HeaderWord}, track {DirectoryTrack} sector 0, does not read: {Unreadable(HeaderBlock)}");
            return;
        }
        var h = Header!;
        DosVersion = h[2];
        DirectoryLink = (h[0], h[1]);
        bool prologic = Drive == CommodoreDrive.C1541 && Tracks >= 40 && h[185] == '2' && h[186] == 'P';
        int name = NameOffset = is81 ? 4 : prologic ? 164 : 144;
        if (Drive == CommodoreDrive.C1541 && Tracks >= 40)
        {
            // PrologicDOS marks itself with "2P" at $B9; SpeedDOS keeps its table
            // at $C0 and DolphinDOS at $AC.
            if (prologic) ExtendedBam = "PrologicDOS";
            else if (ExtensionAt(h, 0xC0)) ExtendedBam = "SpeedDOS";
            else if (ExtensionAt(h, 0xAC) &&
                     !h.AsSpan(0xAD, 11).SequenceEqual(Encoding.ASCII.GetBytes("GEOS format"))) ExtendedBam = "DolphinDOS";
        }
        DoubleSided = Drive == CommodoreDrive.C1571 && (h[3] & 0x80) != 0;

        var name2 = CbmPrint.Header(h.AsSpan(name, 16), h.AsSpan(name + 18, 5), is81);
        ScreenName = name2.Name;
        Name = Petscii.ScreenToUnicode(name2.Name);
        DosType = Petscii.ScreenToUnicode(name2.DosType);
        IdBytes = h.AsSpan(name + 18, 2).ToArray();
        ScreenIdText = Cbm1541.IdWithHex(name2.Id, IdBytes);

        // A GEOS disk carries its signature at $AD and its border sector's link
        // at $AB; its name is ASCII.
        if (h.AsSpan(0xAD, 11).SequenceEqual("GEOS format"u8))
        {
            int end = h.AsSpan(0xAD, 16).IndexOf((byte)0);
            GeosSignature = Encoding.ASCII.GetString(h, 0xAD, end < 0 ? 16 : end);
            if (Holds(h[0xAB], h[0xAC])) GeosBorderBlock = Block(h[0xAB], h[0xAC]);
            else Problem(HeaderBlock, $"the GEOS border sector, {h[0xAB]}/{h[0xAC]}, is not on the disk");
            Name = Petscii.FromAscii(Petscii.Unpadded(h.AsSpan(name, 16)));
        }

        if (Drive == CommodoreDrive.C1541)
        {
            if (DosVersion is not (0 or 0x41) && (!prologic || DosVersion != 'P'))
                Problem(HeaderBlock, $"the DOS version byte is {DosVersion:X2}, not 41: a 1541 refuses to write to the disk (DOS error 73)");
        }
        else if (DosVersion != OwnDosVersion)
            Problem(HeaderBlock, $"the DOS version byte is {DosVersion:X2}, not {OwnDosVersion:X2} as the {(Drive == CommodoreDrive.C1581 ? "1581" : "1571")} writes it");
    }

    private void ReadBam()
    {
        var blocks = new List<int>();
        if (Drive == CommodoreDrive.C1581)
            blocks.AddRange(new[] { Block(40, 1), Block(40, 2) });
        else
        {
            blocks.Add(HeaderBlock);
            if (DoubleSided) blocks.Add(Block(53, 0));        // the other side's BAM
        }
        BamBlocks = blocks;
        foreach (int b in blocks)
        {
            Roles[b] = CbmRole.Bam;
            Blocks[b].Kind = BlockKind.Bitmap;
            if (b != HeaderBlock && !Readable(b))
                Problem(b, "the BAM, " + Ts(b) + ", does not read: " + Unreadable(b));
        }
        if (DoubleSided)
            for (int s = 1; s < CbmDrives.SectorsOn(Drive, 53); s++)
            {
                Roles[Block(53, s)] = CbmRole.Reserved;
                Blocks[Block(53, s)].Kind = BlockKind.Bitmap;
            }
        BamReadable = HeaderReadable && blocks.All(Readable);
        if (!HeaderReadable) return;

        // The 1581's two BAM sectors carry the same identification bytes; only
        // their links differ.
        if (Drive == CommodoreDrive.C1581) CheckBamSectors(blocks[0], blocks[1], IdBytes, null);

        // A 1571 BAM holds the other side's free counts after this disk's own.
        BamTracks = Drive switch
        {
            CommodoreDrive.C1571 => DoubleSided ? 70 : 35,
            CommodoreDrive.C1581 => 80,
            _ => ExtendedBam != null ? 40 : 35,
        };
        var bad = new List<(int Track, int Counted, int Bitmap)>();
        for (int t = 1; t <= Math.Min(BamTracks, Tracks); t++)
        {
            var (e1, i1, e2, i2) = BamEntry(t);
            if (!Readable(e1) || !Readable(e2))
            {
                for (int s = 0; s < CbmDrives.SectorsOn(Drive, t); s++)
                    if (Blocks[Block(t, s)].Kind == BlockKind.OutsideFileSystem)
                        Blocks[Block(t, s)].Kind = BlockKind.Unknown;
                continue;
            }
            var d1 = disk.Block(e1).ToArray();
            var d2 = e1 == e2 ? d1 : disk.Block(e2).ToArray();
            int free = d1[i1];
            int counted = 0;
            for (int s = 0; s < CbmDrives.SectorsOn(Drive, t); s++)
            {
                bool f = (d2[i2 + s / 8] >> (s % 8) & 1) != 0;
                if (f) counted++;
                int block = Block(t, s);
                Blocks[block].BitmapFree = f;
                if (Blocks[block].Kind == BlockKind.OutsideFileSystem)
                    Blocks[block].Kind = BlockKind.Free;
            }
            if (free != counted) bad.Add((t, free, counted));
            if (Drive == CommodoreDrive.C1541)
            {
                if (t <= 35 && t != DirectoryTrack) BlocksFree += free;
                if (t > 35) ExtendedBlocksFree += free;
            }
            else if (t != DirectoryTrack && !(Drive == CommodoreDrive.C1571 && t == 53))
                BlocksFree += free;
        }
        CountMismatches = bad;
        if (bad.Count == 1)
            Problem(BamOf(bad[0].Track),
                $"the BAM gives track {bad[0].Track} {bad[0].Counted} free sectors; its bitmap marks {bad[0].Bitmap} free");
        else if (bad.Count > 1)
            Problem(BamOf(bad[0].Track),
                $"the BAM's free count differs from its bitmap on {bad.Count} tracks: " +
                string.Join(", ", bad.Take(8).Select(m => $"{m.Track} ({m.Counted}, bitmap {m.Bitmap})")) + (bad.Count > 8 ? " …" : ""));
    }

    /// <summary>Where a track's bitmap bytes stand: the entry's two bytes, and the bytes holding its sectors' bits.</summary>
    private (int E1, int I1, int E2, int I2) BamEntry(int t)
    {
        if (Drive == CommodoreDrive.C1581)
        {
            int e = Block(40, t <= 40 ? 1 : 2);
            int i = 0x10 + (t - 1) % 40 * 6;
            return (e, i, e, i + 1);
        }
        if (Drive == CommodoreDrive.C1571 && t > 35)
            return (HeaderBlock, 0xDD + t - 36, Block(53, 0), (t - 36) * 3);
        int at = EntryOf(t);
        return (HeaderBlock, at, HeaderBlock, at + 1);
    }

    /// <summary>The block holding a track's bitmap.</summary>
    private int BamOf(int track) => BamEntry(track).E2;

    private int EntryOf(int track) => track <= 35
        ? 0x04 + (track - 1) * 4
        : (ExtendedBam switch { "SpeedDOS" => 0xC0, "DolphinDOS" => 0xAC, _ => 0x90 }) + (track - 36) * 4;

    /// <summary>True if the five four-byte entries at `at` read as a table: each entry's count is what its bits add to.</summary>
    private static bool ExtensionAt(byte[] b, int at)
    {
        bool any = false;
        for (int e = 0; e < 5; e++)
        {
            int i = at + e * 4, c = 0;
            for (int s = 0; s < 17; s++) c += b[i + 1 + s / 8] >> (s % 8) & 1;
            if (b[i] != c || b[i] > 17) return false;
            if (b[i] != 0 || b[i + 1] != 0 || b[i + 2] != 0 || b[i + 3] != 0) any = true;
        }
        return any;
    }

    /// <summary>The two sectors of a 1581 BAM carry identical identification bytes - and only their own link differs.</summary>
    void CheckBamSectors(int first, int second, byte[] id, DiskEntry? whose)
    {
        string of = whose == null ? "the BAM" : "\"" + whose.Name + "\"'s BAM", shownOf = whose == null ? of : "\"" + whose.Shown + "\"'s BAM";
        void Fault(int block, string text) => Problem(block, of + ": " + text, shownOf + ": " + text);
        for (int which = 0; which < 2; which++)
        {
            int b = which == 0 ? first : second;
            if (!Readable(b)) continue;
            var d = disk.Block(b);
            var link = which == 0 ? TrackSector(second) : (Track: 0, Sector: 0xFF);
            if (d[0] != link.Track || d[1] != link.Sector)
                Fault(b, $"{Ts(b)} links to {d[0]}/{d[1]}; the 1581 writes {link.Track}/{link.Sector}");
            if (d[2] != (byte)'D' || d[3] != 0xBB)
                Fault(b, $"{Ts(b)} holds {d[2]:X2} {d[3]:X2} at $02; the 1581 writes 44 BB");
            if (!d.Slice(4, 2).SequenceEqual(id))
                Fault(b, $"{Ts(b)} gives the disk ID as {Cbm1541.IdText(d.Slice(4, 2))}; the header gives {Cbm1541.IdText(id)}");
        }
    }

    /// <summary>Reads a directory by its chain, the root's or a sub-directory's.</summary>
    private void ReadDirectory(DiskEntry dir, int t, int s)
    {
        var chain = new List<int>();
        chains[dir] = chain;
        var sub = subdirectories.GetValueOrDefault(dir);
        string of = dir == Root ? "the directory" : "\"" + dir.Name + "\"'s directory",
            shownOf = dir == Root ? of : "\"" + dir.Shown + "\"'s directory";
        void Fault(int? block, string text) => Problem(block, of + ": " + text, shownOf + ": " + text);
        while (true)
        {
            if (!Holds(t, s)) { Fault(chain.Count > 0 ? chain[^1] : null, $"its chain points to {t}/{s}, which is not on the disk"); return; }
            int block = Block(t, s);
            if (chain.Contains(block)) { Fault(chain[^1], $"its chain loops back to {t}/{s}"); return; }
            if (sub != null && !sub.Holds(block)) { Fault(chain.Count > 0 ? chain[^1] : null, $"its chain runs out of its partition to {t}/{s}"); return; }
            if (!Readable(block)) { Fault(block, $"sector {t}/{s} does not read: {Unreadable(block)}"); return; }
            chain.Add(block);
            Roles[block] = CbmRole.Directory;
            Blocks[block].Kind = BlockKind.Directory;
            Blocks[block].Owner = dir;
            Blocks[block].Sequence = chain.Count;
            ReadEntries(block, dir, dir.Children, deleted: true);
            (t, s) = Link(block);
            if (t == 0) return;
        }
    }

    /// <summary>GEOS's border sector: a directory sector of its own.</summary>
    private void ReadBorder(int border)
    {
        Roles[border] = CbmRole.GeosBorder;
        Blocks[border].Kind = BlockKind.Directory;
        Blocks[border].Owner = Root;
        if (!Readable(border)) { Problem(border, "the GEOS border sector, " + Ts(border) + ", does not read: " + Unreadable(border)); return; }
        ReadEntries(border, Root, BorderFiles, deleted: false);
    }

    private void ReadEntries(int block, DiskEntry parent, List<DiskEntry> into, bool deleted)
    {
        var d = disk.Block(block).ToArray();
        for (int off = 0; off < SectorBytes; off += EntryBytes)
        {
            var e = d.AsSpan(off, EntryBytes);
            if (e[2] == 0)
            {
                // Empty slot: anything past its type byte makes it a deleted file's entry.
                if (deleted && e[2..].IndexOfAnyExcept((byte)0) >= 0)
                    DeletedFiles.Add(Entry(e, block, off, true, parent));
                continue;
            }
            var entry = Entry(e, block, off, false, parent);
            into.Add(entry);
            Claim(entry, files[entry]);
        }
    }

    private DiskEntry Entry(ReadOnlySpan<byte> e, int block, int off, bool isDeleted, DiskEntry parent)
    {
        var name = e.Slice(5, 16).ToArray();
        byte gt = e[24];
        bool geos = gt != 0 && (IsGeos || IsGeosInfoBlock(e[21], e[22]));
        int dirBlocks = e[30] | (e[31] << 8);              // the low byte first
        var shown = CbmPrint.Entry(dirBlocks, name).Item1;
        var f = new CbmFile
        {
            TypeByte = e[2], NameBytes = name, FirstTrack = e[3], FirstSector = e[4],
            DirectoryBlocks = dirBlocks, SideTrack = e[21], SideSector = e[22],
            RecordLength = e[23], GeosInfoBlock = geos && Holds(e[21], e[22]) ? Block(e[21], e[22]) : null,
            GeosStructure = geos ? e[23] : (byte)0, GeosType = geos ? gt : (byte)0, Drive = Drive,
        };
        bool sub = !isDeleted && f.IsPartition && !geos && IsSubdirectory(f.FirstTrack, f.FirstSector, dirBlocks);
        DiskEntry r = new()
        {
            Name = geos ? Petscii.FromAscii(Petscii.Unpadded(name)) : Petscii.ScreenToUnicode(shown), ScreenName = shown,
            Type = sub ? EntryType.Directory : EntryType.File, HeaderBlock = block, HeaderOffset = off,
            Parent = parent, Protection = e[2], Cbm = true, CbmDrive = Drive,
            Date = geos ? GeosDate(e[25], e[26], e[27], e[28], e[29]) : null,
            Deleted = isDeleted, HeaderChecksumOk = true,
        };
        files[r] = f;
        if (geos && f.GeosInfoBlock == null) r.Problems.Add($"its GEOS info block, {e[21]}/{e[22]}, is not on the disk");
        return r;
    }

    /// <summary>A sub-directory partition: whole tracks of 40 sectors, at least three, clear of the directory track, starting with a header and a BAM marked 'D'.</summary>
    bool IsSubdirectory(int t, int s, int sectors)
    {
        if (s != 0 || sectors < 120 || sectors % 40 != 0 || !Holds(t, 0)) return false;
        int last = t + sectors / 40 - 1;
        if (last > Tracks || t <= DirectoryTrack && last >= DirectoryTrack) return false;
        int b = Block(t, 0), c = Block(t, 1);
        return Readable(b) && Readable(c) && disk.Block(b)[2] == (byte)'D' && disk.Block(c)[2] == (byte)'D' && disk.Block(c)[3] == 187;
    }

    /// <summary>A GEOS info block starts 00 FF 03 15 BF.</summary>
    private bool IsGeosInfoBlock(int t, int s)
    {
        if (!Holds(t, s) || !Readable(Block(t, s))) return false;
        return disk.Block(Block(t, s)).Slice(0, 5).SequenceEqual(new byte[] { 0, 0xff, 3, 21, 191 });
    }

    /// <summary>The date GEOS keeps at $19-$1D of a directory entry - null where it is no valid date.</summary>
    private static DateTime? GeosDate(byte year, byte month, byte day, byte hour, byte minute)
    {
        int y = 1900 + year;
        return month >= 1 && month <= 12 && day >= 1 && day <= DateTime.DaysInMonth(y, month) && hour <= 23 && minute <= 59
            ? new DateTime(y, month, day, hour, minute, 0)
            : null;
    }

    /// <summary>Walks a chain as the drive finds it: stops where it would and says why, rather than connecting the nearest block.</summary>
    private (List<int> Chain, int LastBytes, string? Problem) Chain(int t, int s)
    {
        // Used for files' chains and side sectors alike, so saying which chain
        // broke is the caller's to do.
        var chain = new List<int>();
        var seen = new HashSet<int>();
        while (true)
        {
            if (!Holds(t, s))
                return (chain, 0, chain.Count == 0
                    ? $"it starts at {t}/{s}, which is not on the disk"
                    : $"its chain points to {t}/{s}, which is not on the disk");
            int block = Block(t, s);
            if (!seen.Add(block)) return (chain, 0, $"its chain loops back to {t}/{s}");
            chain.Add(block);
            if (!Readable(block)) return (chain, 0, $"{t}/{s}, its sector {chain.Count}, does not read: {Unreadable(block)}");
            var (nt, ns) = Link(block);
            if (nt == 0) return (chain, Math.Max(0, ns - 1), null);
            (t, s) = (nt, ns);
        }
    }

    /// <summary>A sector CBM DOS keeps for itself: the BAM, a header, a directory sector, GEOS's border sector or the 1571's reserved track 53.</summary>
    private static bool DosOwn(CbmRole role) => role is CbmRole.Bam or CbmRole.Directory or CbmRole.GeosBorder or CbmRole.Header or CbmRole.Reserved;

    private void Claim(DiskEntry entry, CbmFile f)
    {
        string where = "\"" + entry.Name + "\"", shown = "\"" + entry.Shown + "\"";
        Action<string> broken = text =>
        {
            entry.Problems.Add(text);
            Problem(entry.HeaderBlock, where + ": " + text, shown + ": " + text);
        };
        if (f.IsPartition) { ClaimPartition(entry, f, broken); return; }

        // An entry of 0 blocks pointing into the directory track is a line of
        // the listing, not a file: it has no chain to walk.
        if (f.DirectoryBlocks == 0 && f.FirstTrack == DirectoryTrack && Holds(f.FirstTrack, f.FirstSector)
            && f.GeosInfoBlock == null)
        {
            f.IsListingLine = true;
            return;
        }

        int blocksOfOwn = 0;
        if (f.GeosInfoBlock is { } info)
        {
            Take(entry, info, CbmRole.GeosInfo, BlockKind.FileHeader, 0);
            blocksOfOwn++;
            if (!Readable(info)) broken("its GEOS info block, " + Ts(info) + ", does not read: " + Unreadable(info));
            else if (disk.Block(info)[0] != 0 || disk.Block(info)[1] != 0xFF)
                broken("its GEOS info block, " + Ts(info) + ", does not start 00 FF");
        }

        if (f.IsVlir)
        {
            blocksOfOwn += ClaimVlir(entry, f, broken);
            f.ChainBlocks = blocksOfOwn;
            entry.Size = ReadFile(entry).Length;
            CheckCount(entry, f, broken);
            return;
        }
        if (f.FirstTrack == 0)
        {
            if (f.DirectoryBlocks > 0)
                broken($"the directory gives {f.DirectoryBlocks} blocks, but no first sector");
            f.ChainBlocks = blocksOfOwn;
            return;
        }
        var (chain, lastBytes, problem) = Chain(f.FirstTrack, f.FirstSector);
        if (problem != null) broken(problem);
        f.LastSectorBytes = lastBytes;
        foreach (int b in chain)
            Take(entry, b, CbmRole.Data, BlockKind.Data, entry.DataBlocks.Count + 1, data: true);
        blocksOfOwn += chain.Count;

        if (f.Type == 4 && f.GeosInfoBlock == null)
            blocksOfOwn += Drive == CommodoreDrive.C1581
                ? ClaimSuperSideSector(entry, f, chain, broken)
                : ClaimSideSectors(entry, f, f.SideTrack, f.SideSector, chain, broken, grouped: false);
        f.ChainBlocks = blocksOfOwn;
        entry.Size = ReadFile(entry).Length;
        if (problem == null) CheckCount(entry, f, broken);

        foreach (int b in entry.DataBlocks.Concat(entry.ExtensionBlocks).Where(b => DosOwn(Roles[b])).Take(1))
            broken("its chain runs into " + RoleWord(Roles[b]) + " at " + Ts(b));
        foreach (int b in entry.DataBlocks.Concat(entry.ExtensionBlocks).Where(b => Blocks[b].Claims.Count > 1).Take(1))
            entry.Problems.Add(Ts(b) + " is claimed by another file too");
    }

    static string RoleWord(CbmRole role) => role switch
    {
        CbmRole.Bam => "the BAM",
        CbmRole.Header => "a header",
        CbmRole.Reserved => "track 53, kept for the BAM",
        CbmRole.GeosBorder => "GEOS's border sector",
        _ => "the directory",
    };

    void CheckCount(DiskEntry entry, CbmFile f, Action<string> broken)
    {
        if (f.ChainBlocks != f.DirectoryBlocks)
            broken($"its chains hold {f.ChainBlocks} blocks; the directory gives {f.DirectoryBlocks}");
    }

    /// <summary>Marks a block as a file's. A block's first claim sets its kind and owner.</summary>
    private void Take(DiskEntry entry, int block, CbmRole role, BlockKind kind, int sequence, bool data = false)
    {
        var b = Blocks[block];
        b.Claims.Add(entry);
        if (b.Claims.Count == 1 && !DosOwn(Roles[block]))
        {
            b.Owner = entry;
            b.Kind = kind;
            b.Sequence = sequence;
            Roles[block] = role;
        }
        if (data) entry.DataBlocks.Add(block);
        else if (role is CbmRole.SideSector or CbmRole.VlirIndex or CbmRole.SuperSideSector) entry.ExtensionBlocks.Add(block);
    }

    #region Partitions

    private void ClaimPartition(DiskEntry entry, CbmFile f, Action<string> broken)
    {
        if (!Holds(f.FirstTrack, f.FirstSector)) { broken($"it starts at {f.FirstTrack}/{f.FirstSector}, which is not on the disk"); return; }
        int first = Block(f.FirstTrack, f.FirstSector);
        int n = Math.Min(f.DirectoryBlocks, Blocks.Length - first);
        if (n < f.DirectoryBlocks) broken($"its {f.DirectoryBlocks} sectors run {f.DirectoryBlocks - n} past the disk's end");
        var area = Enumerable.Range(first, n).ToList();
        if (area.Any(b => TrackSector(b).Track == DirectoryTrack)) broken($"it covers track {DirectoryTrack}, which holds the directory and the BAM");
        if (entry.Parent is { } outer && subdirectories.TryGetValue(outer, out var outerDir) && area.Any(b => !outerDir.Holds(b)))
            broken("it reaches outside the partition of the sub-directory that lists it");
        f.ChainBlocks = n;

        if (entry.IsDirectory) { ReadSubdirectory(entry, f, area, broken); return; }

        // Any other partition is a file of whole sectors.
        foreach (int b in area) Take(entry, b, CbmRole.Partition, BlockKind.Data, entry.DataBlocks.Count + 1, data: true);
        entry.Size = ReadFile(entry).Length;
        if (area.Where(b => DosOwn(Roles[b])).Take(1).FirstOrDefault(-1) is var overlap and >= 0)
            broken("it runs into " + RoleWord(Roles[overlap]) + " at " + Ts(overlap));
        if (area.Where(b => Blocks[b].Claims.Count > 1).Take(1).FirstOrDefault(-1) is var cross and >= 0)
            entry.Problems.Add(Ts(cross) + " is claimed by another file too");
    }

    /// <summary>A sub-directory's header, BAM and file list.</summary>
    private void ReadSubdirectory(DiskEntry entry, CbmFile f, List<int> area, Action<string> broken)
    {
        int header = area[0], bam = area[1], bam2 = area[2];
        var h = disk.Block(header).ToArray();
        var name = CbmPrint.Header(h.AsSpan(4, 16), h.AsSpan(22, 5), true);
        var link = new CbmSubdirectory
        {
            Entry = entry, FirstBlock = area[0], Sectors = area.Count, FirstTrack = f.FirstTrack,
            Header = h, ScreenName = name.Name, IdBytes = h.AsSpan(22, 2).ToArray(),
            DosType = Petscii.ScreenToUnicode(name.DosType),
        };
        subdirectories[entry] = link;
        Take(entry, header, CbmRole.Header, BlockKind.Root, 0);
        Take(entry, bam, CbmRole.Bam, BlockKind.Bitmap, 0);
        Take(entry, bam2, CbmRole.Bam, BlockKind.Bitmap, 0);
        if (!Readable(bam2)) broken("its BAM, " + Ts(bam2) + ", does not read: " + Unreadable(bam2));
        if (link.DirectoryLink != (f.FirstTrack, 3))
            broken($"its header gives the directory as starting at {link.DirectoryLink.Track}/{link.DirectoryLink.Sector}; it starts at {f.FirstTrack}/3");
        CheckBamSectors(bam, bam2, link.IdBytes, entry);

        // Its own BAM against its own bitmap, for the tracks it covers; the
        // bitmap of the tracks outside it should mark nothing free. Its first
        // track, which holds its header and BAM, is not counted in its free blocks.
        int counted = 0, outside = 0;
        var bad = new List<(int Track, int Counted, int Bitmap)>();
        for (int t = 1; t <= Math.Min(80, Tracks); t++)
        {
            int sector = t <= 40 ? bam : bam2;
            if (!Readable(sector)) continue;
            var d = disk.Block(sector);
            int e = 0x10 + (t - 1) % 40 * 6, c = 0;
            bool own = t >= link.FirstTrack && t <= link.LastTrack;
            for (int s = 0; s < 40; s++)
            {
                bool free = (d[e + 1 + s / 8] >> (s % 8) & 1) != 0;
                if (free) c++;
                int b = Block(t, s);
                if (!own) { if (free) outside++; continue; }
                if (Blocks[b].BitmapFree == true) counted++;
                Blocks[b].BitmapFree = free;        // the partition's own say-so wins
            }
            if (own)
            {
                if (d[e] != c) bad.Add((t, d[e], c));
                if (t != link.FirstTrack) link.BlocksFree += d[e];
            }
        }
        if (counted > 0) broken($"{counted} of its sectors {(counted == 1 ? "is" : "are")} marked free in the BAM that lists it");
        if (outside > 0) broken($"its own BAM marks {outside} sector{(outside == 1 ? "" : "s")} outside it free");
        if (bad.Count > 0) broken($"its BAM's free count differs from its bitmap on {bad.Count} track{(bad.Count == 1 ? "" : "s")}: " +
            string.Join(", ", bad.Take(8).Select(m => $"{m.Track} ({m.Counted}, bitmap {m.Bitmap})")) + (bad.Count > 8 ? " …" : ""));
        ReadDirectory(entry, f.FirstTrack, 3);
    }

    #endregion

    /// <summary>A REL file's side sectors: each lists the side sectors of its group and its share of the data sectors; on a 1581 they come in groups of six.</summary>
    private int ClaimSideSectors(DiskEntry entry, CbmFile f, int t, int s, List<int> data, Action<string> broken, bool grouped)
    {
        if (f.RecordLength == 0) broken("a REL file with record length 0");
        var (chain, _, problem) = Chain(t, s);
        if (problem != null) broken("side sectors: " + problem.Replace("its chain", "the chain"));
        var listed = new List<int>();               // the data blocks, in the side sectors' order
        for (int i = 0; i < chain.Count; i++)
        {
            int b = chain[i];
            int number = grouped ? i % 6 : i;
            int group = grouped ? i / 6 * 6 : 0;
            Take(entry, b, CbmRole.SideSector, BlockKind.FileExtension, i + 1);
            f.SideSectors.Add(b);
            if (!Readable(b)) continue;
            var d = disk.Block(b);
            if (d[2] != number) broken($"side sector {Ts(b)} is numbered {d[2]}; it is number {number} {(grouped ? $"of group {i / 6}" : "in the chain")}");
            if (d[3] != f.RecordLength)
                broken($"side sector {Ts(b)} gives record length {d[3]}; the directory gives {f.RecordLength}");
            for (int k = 0; k < 6 && group + k < chain.Count; k++)
                if (!Holds(d[4 + 2 * k], d[5 + 2 * k]) || Block(d[4 + 2 * k], d[5 + 2 * k]) != chain[group + k])
                {
                    broken($"side sector {Ts(b)} lists side sector {k} as {d[4 + 2 * k]}/{d[5 + 2 * k]}; the chain has it at {Ts(chain[group + k])}");
                    break;
                }
            int n = d[0] == 0 ? Math.Min(SectorBytes, d[1] + 1) : SectorBytes;
            for (int k = 16; k + 1 < n; k += 2)
            {
                if (d[k] == 0) break;
                listed.Add(Holds(d[k], d[k + 1]) ? Block(d[k], d[k + 1]) : -1);
            }
        }
        if (problem == null && chain.Count > 0)
        {
            int k = 0;
            while (k < listed.Count && k < data.Count && listed[k] == data[k]) k++;
            if (k != listed.Count || k != data.Count)
                broken(k >= listed.Count || k >= data.Count
                    ? $"its side sectors list {listed.Count} data sectors; the chain has {data.Count}"
                    : $"its side sectors list data sector {k + 1} as {(listed[k] < 0 ? "a sector not on the disk" : Ts(listed[k]))}; the chain has {Ts(data[k])}");
        }
        return chain.Count;
    }

    /// <summary>A 1581 REL file's super side sector: it points at the first side sector of each group of six.</summary>
    private int ClaimSuperSideSector(DiskEntry entry, CbmFile f, List<int> data, Action<string> broken)
    {
        if (!Holds(f.SideTrack, f.SideSector)) { broken($"its super side sector, {f.SideTrack}/{f.SideSector}, is not on the disk"); return 0; }
        int b = Block(f.SideTrack, f.SideSector);
        f.SuperSideSector = b;
        Take(entry, b, CbmRole.SuperSideSector, BlockKind.FileExtension, 0);
        if (!Readable(b)) { broken("its super side sector, " + Ts(b) + ", does not read: " + Unreadable(b)); return 1; }
        var d = disk.Block(b).ToArray();
        if (d[2] != 0xFE) broken($"its super side sector, {Ts(b)}, holds {d[2]:X2} at $02, not FE");
        int blocksOfOwn = ClaimSideSectors(entry, f, d[0], d[1], data, broken, grouped: true);
        var groups = new List<(int, int)>();
        for (int k = 3; k + 1 < SectorBytes && groups.Count < 126; k += 2)
        {
            if (d[k] == 0) break;
            groups.Add((d[k], d[k + 1]));
        }
        // One group for every six side sectors.
        int needed = (f.SideSectors.Count + 5) / 6;
        if (groups.Count != needed)
            broken($"its super side sector lists {groups.Count} group{(groups.Count == 1 ? "" : "s")} of side sectors; the chain has {needed}");
        for (int g = 0; g < Math.Min(groups.Count, needed); g++)
            if (!Holds(groups[g].Item1, groups[g].Item2) || Block(groups[g].Item1, groups[g].Item2) != f.SideSectors[g * 6])
            {
                broken($"its super side sector lists group {g} as starting at {groups[g].Item1}/{groups[g].Item2}; the chain has {Ts(f.SideSectors[g * 6])}");
                break;
            }
        return 1 + blocksOfOwn;
    }

    /// <summary>Walks a VLIR file's record index and each record's chain.</summary>
    private int ClaimVlir(DiskEntry entry, CbmFile f, Action<string> broken)
    {
        if (!Holds(f.FirstTrack, f.FirstSector)) { broken($"its record block, {f.FirstTrack}/{f.FirstSector}, is not on the disk"); return 0; }
        int indexBlock = Block(f.FirstTrack, f.FirstSector);
        f.VlirIndexBlock = indexBlock;
        Take(entry, indexBlock, CbmRole.VlirIndex, BlockKind.FileExtension, 0);
        int blocksOfOwn = 1;
        if (!Readable(indexBlock)) { broken("its record block, " + Ts(indexBlock) + ", does not read: " + Unreadable(indexBlock)); return blocksOfOwn; }
        var idx = disk.Block(indexBlock).ToArray();
        if (idx[0] != 0 || idx[1] != 0xFF) broken("its record block, " + Ts(indexBlock) + ", does not start 00 FF");
        for (int i = 2; i + 1 < SectorBytes; i += 2)
        {
            int t = idx[i], s = idx[i + 1];
            if (t == 0 && s == 0) break;                        // the rest of the index
            if (t == 0) { f.Records.Add(null); continue; }      // track 0: no record
            int n = f.Records.Count;
            var (chain, lastBytes, problem) = Chain(t, s);
            if (problem != null) broken($"record {n}: {problem}");
            foreach (int b in chain)
                Take(entry, b, CbmRole.Data, BlockKind.Data, entry.DataBlocks.Count + 1, data: true);
            f.Records.Add(chain);
            if (problem == null && chain.Count > 0) recordLast[(entry, n)] = lastBytes;
            blocksOfOwn += chain.Count;
        }
        return blocksOfOwn;
    }

    private void FollowDeleted(DiskEntry entry, CbmFile f)
    {
        int t = f.FirstTrack, s = f.FirstSector;
        var seen = new HashSet<int>();
        while (t != 0)
        {
            if (!Holds(t, s)) { entry.Problems.Add($"its chain points to {t}/{s}, which is not on the disk"); return; }
            int block = Block(t, s);
            if (!seen.Add(block)) { entry.Problems.Add($"its chain loops back to {t}/{s}"); return; }
            var b = Blocks[block];
            // A sector a listed file, the BAM or CBM DOS claims has been used
            // again: the scratched chain ends there.
            if (b.Claims.Count > 0 || b.BitmapFree == false || Roles[block] != CbmRole.None)
            { entry.Problems.Add($"{t}/{s} is in use again: read as far as its sector {entry.DataBlocks.Count}"); return; }
            if (!Readable(block)) { entry.Problems.Add($"{t}/{s} does not read: {Unreadable(block)}"); return; }
            b.Kind = BlockKind.Deleted;
            if (b.Owner == null) { b.Owner = entry; b.Sequence = entry.DataBlocks.Count + 1; }
            entry.DataBlocks.Add(block);
            (t, s) = Link(block);
            if (t == 0) f.LastSectorBytes = Math.Max(0, s - 1);
        }
        entry.Size = ReadFile(entry).Length;
    }

    /// <summary>Sectors the drive would hand out as free that something claims, and ones the BAM calls in use that nothing owns.</summary>
    private void CheckBam()
    {
        if (!HeaderReadable) return;
        var usedAsFree = new List<int>();
        for (int b = 0; b < Blocks.Length; b++)
        {
            var sector = Blocks[b];
            bool claimed = sector.Claims.Count > 0 || DosOwn(Roles[b]);
            if (claimed && sector.BitmapFree == true) usedAsFree.Add(b);
            else if (!claimed && sector.BitmapFree == false && sector.Kind == BlockKind.Free)
                sector.Kind = BlockKind.Orphan;
        }
        UsedMarkedFree = usedAsFree;
        if (usedAsFree.Count > 0)
            Problem(usedAsFree[0], $"{usedAsFree.Count} sector{(usedAsFree.Count == 1 ? " is" : "s are")} in use but marked free in the BAM, the first {Ts(usedAsFree[0])}");
        int orphans = OrphanBlocks.Count();
        if (orphans > 0)
            Problem(OrphanBlocks.First(),
                $"{orphans} sector{(orphans == 1 ? " is" : "s are")} marked used in the BAM but belong to no file, the first {Ts(OrphanBlocks.First())}");
    }
    #endregion

    #region contents

    public override byte[] ReadFile(DiskEntry e)
    {
        if (!files.TryGetValue(e, out var f) || e.IsDirectory) return Array.Empty<byte>();
        if (f.IsPartition)
        {
            var p = new List<byte>(e.DataBlocks.Count * SectorBytes);
            foreach (int b in e.DataBlocks)
            {
                if (!Readable(b)) break;
                p.AddRange(disk.Block(b));      // the whole sector, there being no link to lose
            }
            return p.ToArray();
        }
        if (f.IsVlir)
        {
            var image = new List<byte>();
            for (int i = 0; i < f.Records.Count; i++)
                if (f.Records[i] is { } rec)
                    image.AddRange(ChainBytes(rec, recordLast.TryGetValue((e, i), out int l) ? l : null));
            return image.ToArray();
        }
        bool complete = e.DataBlocks.Count > 0 && Readable(e.DataBlocks[^1]) && Link(e.DataBlocks[^1]).Track == 0;
        return ChainBytes(e.DataBlocks, complete ? f.LastSectorBytes : null);
    }

    public long SizeOf(DiskEntry e) => ReadFile(e).Length;

    /// <summary>The bytes of a chain: data throughout, minus the link at 0/1, and only as far as the last sector's own byte count where it arrived.</summary>
    byte[] ChainBytes(List<int> chain, int? lastBytes)
    {
        var b = new List<byte>(chain.Count * DataBytes);
        for (int i = 0; i < chain.Count; i++)
        {
            int block = chain[i];
            if (!Readable(block)) break;                // stop there rather than fill with zeros
            int n = i == chain.Count - 1 && lastBytes is { } last ? Math.Min(last, DataBytes) : DataBytes;
            b.AddRange(disk.Block(block).Slice(2, n));
        }
        return b.ToArray();
    }

    #endregion

    #region block order

    /// <summary>The sector CBM DOS would give out when consecutive ones are wanted.</summary>
    public static int NextAimedAt(int track, int sector) => NextAimedAt(Cbm1541.SectorsOn(track), sector, 10);
    public static int NextAimedAt(int sectors, int sector, int interleave)
    {
        int n = sector + interleave;
        if (n >= sectors) { n -= sectors; if (n > 0) n--; }
        return n;
    }

    /// <summary>Where a file's chain passes over a sector CBM DOS would have given it, or null where it lies as DOS would lay it.</summary>
    public (int from, int to)? LayoutBreak(DiskEntry e)
    {
        if (!files.TryGetValue(e, out var f) || f.IsPartition) return null;   // no chain of its own
        IEnumerable<List<int>> chains = f.IsVlir ? f.Records.OfType<List<int>>() : new[] { e.DataBlocks };
        foreach (var chain in chains)
            for (int i = 0; i + 1 < chain.Count; i++)
            {
                var (t, s) = TrackSector(chain[i]);
                var (t2, s2) = TrackSector(chain[i + 1]);
                if (t2 != t) continue;                  // a track change is DOS's own doing
                int n = CbmDrives.SectorsOn(Drive, t);
                for (int aim = NextAimedAt(n, s, Interleave); aim != s2; aim = (aim + 1) % n)
                {
                    int b = Block(t, aim);
                    // A sector DOS would have picked first: no file's, not DOS's
                    // own, not marked used and not a deleted file's
                    if (Blocks[b].Claims.Count == 0 && Roles[b] == CbmRole.None
                        && Blocks[b].BitmapFree != false
                        && Blocks[b].Kind != BlockKind.Deleted)
                        return (chain[i], chain[i + 1]);
                }
            }
        return null;
    }
    #endregion
}
