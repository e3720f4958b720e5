/*
 * Turns a block number into words for the interface, worded the way the volume's filesystem would
 * put it. Short gives a one-line name for tooltips. Decode builds the sentence under the cursor.
 * Fields gives labelled values for a panel. NextInFile and CbmNoNext follow a file to its next
 * block, or say why there is none. Each public method checks the volume's type first and hands off
 * to a private helper for Commodore, FAT, Amiga, PFS, SFS or Akai volumes; the helper reads the
 * volume's block table and, where needed, the raw block bytes. Nothing is kept between calls:
 * every answer is worked out again from the DiskAnalysis passed in.
 */
using MediaAnalyzer.Amiga.FileSystem;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Disks.Flux;
using MediaAnalyzer.Fat;
using MediaAnalyzer.Volumes;
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace MediaAnalyzer.Analysis;

/// <summary>
/// Names a block in the language of the filesystem that claims it: "clusters 2–4 of the file HELLO.TXT",
/// not just "cluster 3". The raw position is still there for anyone who wants it, but the filesystem's word
/// for it is the first answer.
/// </summary>
public static partial class BlockDescriptions
{
    /// <summary>
    /// The FAT sector size that FatSectorClusters uses to work out which cluster entries a FAT
    /// sector covers; it is fixed here, not read from the boot sector.
    /// </summary>
    private const int SectorBytes = 512;

    /// <summary>Names an Akai block: the file's name wins, and where the block falls in it is the detail.</summary>
    private static string AkaiShort(Akai.AkaiVolume v, int sector)
    {
        // With no filesystem read, the volume's own name for what it found is the whole answer,
        // for every sector.
        if (!v.HasFileSystem)
            return v.FileSystemName;

        var info = v.Blocks[sector];
        // BlockOf folds sectors into the volume's larger blocks; all the wording below counts in
        // those blocks, not in raw sectors.
        int block = v.BlockOf(sector);
        string name = info.Owner is { Path.Length: > 0 } owner ? owner.Path : "the disk";
        // Header sizes depend on the layout: three blocks for a sampler partition, 32 for a DD
        // partition, four for an S900 hard disk, and four or five on a floppy. An unowned
        // directory block is the floppy's main directory, counted from just after the header, so
        // on a high-density floppy block 5 reads as block 1 of 12. For data, Sequence 0 is the
        // envelope. With two sectors a block, Sequence 3 falls in block (3 - 1) / 2 + 1 = 2, and
        // five data sectors round up to (5 + 1) / 2 = 3 blocks.
        string part = info.Kind switch
        {
            BlockKind.Root => v.Kind switch
            {
                Akai.AkaiVolume.Layout.SamplerPartition => $"partition header, block {block + 1} of 3",
                Akai.AkaiVolume.Layout.DdPartition => $"header cluster, block {block + 1} of 32",
                Akai.AkaiVolume.Layout.S900HardDisk => $"header, block {block + 1} of 4",
                _ => $"header, block {block + 1} of {FloppyHeader(v)}",
            },
            BlockKind.Directory => info.Owner is null
                ? $"directory, block {block - FloppyHeader(v) + 1} of 12"
                : "directory of " + name,
            BlockKind.Data => info.Sequence == 0
                ? name + ", its envelope"
                : $"{name}, block {(info.Sequence - 1) / v.SectorsPerBlock + 1} of {(info.Owner!.DataBlocks.Count + v.SectorsPerBlock - 1) / v.SectorsPerBlock}",
            BlockKind.Bad => "marked bad in the FAT",
            BlockKind.Orphan => "marked used in the FAT, owned by nothing",
            BlockKind.Free => "free",
            BlockKind.OutsideFileSystem => "outside the filesystem",
            _ => "the filesystem says nothing about it",
        };
        // The block prefix is only needed where a block spans several sectors, and a sector
        // outside the filesystem has no block of its own to name.
        return v.SectorsPerBlock > 1 && info.Kind != BlockKind.OutsideFileSystem
            ? $"block {block}: {part}"
            : part;
    }

    /// <summary>How many header blocks an Akai floppy has: four, or five on a high-density disk.</summary>
    private static int FloppyHeader(Akai.AkaiVolume v) =>
        v.HighDensity ? 5 : 4;

    // --- Where it sits ------------------------------------------------------------------------------------------

    /// <summary>"Cylinder 4 · upper side · sector 3 · block 27": the position the filesystem's words are about.</summary>
    public static string Position(DiskAnalysis a, int block)
    {
        // Geometry.Position gives a zero-based track. The Commodore form adds one, as Commodore
        // tracks are counted from 1, while cylinders stay zero-based.
        var (track, side, sector) = a.Disk.Geometry.Position(block);
        // An Akai volume with multi-sector blocks names the block first and then the sector inside
        // it: with two sectors a block, sector 27 is its sector 27 % 2 + 1 = 2 of 2.
        if (a.Volume is Akai.AkaiVolume akai && akai.SectorsPerBlock > 1)
            return $"Block {akai.BlockOf(block):N0} · its sector {block % akai.SectorsPerBlock + 1} of {akai.SectorsPerBlock} · sector {block:N0}";

        // Commodore disks are addressed by track and sector alone, so the side is left out;
        // elsewhere side 1 reads as the upper side and side 0 as the lower.
        return a.Disk.IsCommodore
            ? $"Track {track + 1} · sector {sector} · block {block}"
            : $"Cylinder {track} · {(side == 1 ? "upper" : "lower")} side · sector {sector} · block {block}";
    }

    // --- What one block is, in the volume's own terms -----------------------------------------------------------

    /// <summary>
    /// The block in a sentence addressed to the filesystem: "cluster 3, second of the file HELLO.TXT", or
    /// "data sector 14 of DEPARTEMENTS, side 1", or "root block". The short form, for the tree's tooltips.
    /// </summary>
    public static string Short(DiskAnalysis a, int block)
    {
        // The BlockInfo is fetched up front because every branch below appends its claims list,
        // whichever helper wrote the name.
        var info = a.Volume.Blocks[block];

        // The type checks come before the generic wording, so a volume with its own helper never
        // reaches the switch at the end; only volumes without a helper get the wording built from
        // BlockKind alone.
        if (a.Volume is CbmVolume commodore)
            return CbmShort(commodore, block) + AlsoClaimed(info);

        if (a.Volume is FatVolume fat)
            return FatShort(fat, block) + AlsoClaimed(info);

        if (a.Volume is PfsVolume pfs)
            return PfsShort(pfs, block) + AlsoClaimed(info);

        if (a.Volume is SfsVolume sfs)
            return SfsShort(sfs, block) + AlsoClaimed(info);

        if (a.Volume is Akai.AkaiVolume akai)
            return AkaiShort(akai, block) + AlsoClaimed(info);

        // A block with no owner, or an owner with an empty path, is put down to the volume itself.
        string name = info.Owner is { Path.Length: > 0 } entry ? entry.Path : "the volume";
        // Data reads "data block N of M": Sequence is the block's 1-based place in its owner's
        // DataBlocks, and M is that list's length. A deleted block uses the entry's Name, not its
        // Path. Any kind not listed falls through to "not a DOS disk".
        string role = info.Kind switch
        {
            BlockKind.Boot => "bootblock",
            BlockKind.Root => "root block",
            BlockKind.Bitmap => "bitmap",
            BlockKind.Directory => "directory " + name,
            BlockKind.FileHeader => "file header of " + name,
            BlockKind.FileExtension => "extension block of " + name,
            BlockKind.Data => $"{name}, data block {info.Sequence} of {info.Owner?.DataBlocks.Count}",
            BlockKind.DirectoryCache => "directory cache of " + name,
            BlockKind.HardLink => "hard link " + name,
            BlockKind.SoftLink => "soft link " + name,
            BlockKind.Deleted => "deleted file " + info.Owner?.Name,
            BlockKind.Orphan => "marked used, owned by nothing",
            BlockKind.Free => "free",
            BlockKind.OutsideFileSystem => "outside the filesystem",
            _ => "not a DOS disk",
        };
        return role + AlsoClaimed(info);
    }

    /// <summary>A block caught sharing is not one volume's business alone: the others are named, not hidden.</summary>
    private static string AlsoClaimed(BlockInfo info) =>
        info.Claims.Count <= 1 ? ""
        : " (also claimed by " + string.Join(", ", info.Claims.Skip(1).Select(c => c.Path)) + ")";

    /// <summary>The fields an Akai block adds: where it sits in its block and cluster, and its FAT entry.</summary>
    private static void AkaiFields(Akai.AkaiVolume v, int sector, List<Field> f)
    {
        // A volume without a filesystem has no block, cluster or FAT entry to report, so nothing
        // is added to what the caller already put in.
        if (!v.HasFileSystem)
            return;

        int block = v.BlockOf(sector);
        if (v.SectorsPerBlock > 1)
            f.Add(new Field("Block", $"{block:N0}, sector {sector % v.SectorsPerBlock + 1} of its {v.SectorsPerBlock}"));
        // A DD partition groups 32 blocks to a cluster, so block 70 lies in cluster 70 / 32 = 2.
        if (v.Kind == Akai.AkaiVolume.Layout.DdPartition)
            f.Add(new Field("Cluster", $"{block / 32:N0}"));

        // Sectors beyond the filesystem have no FAT entry, so that field is left out for them.
        if (v.Blocks[sector].Kind != BlockKind.OutsideFileSystem)
            f.Add(new Field("FAT", v.FatEntryText(block)));
    }

    /// <summary>
    /// Reads four bytes big-endian from byte offset o. The Amiga, PFS and SFS fields below are all
    /// read this way.
    /// </summary>
    private static uint U32(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt32BigEndian(b[o..]);
    /// <summary>
    /// The same four bytes taken as signed, so 0xFFFFFFFF shows as -1, not as 4294967295.
    /// </summary>
    private static int S32(ReadOnlySpan<byte> b, int o) => (int)U32(b, o);

    /// <summary>
    /// Null means the volume worked out no checksum for the block. Only a false verdict is written
    /// in capitals, so it stands out in a sentence.
    /// </summary>
    private static string Sum(bool? ok) => ok is null ? "no checksum" : ok.Value ? "checksum right" : "checksum WRONG";

    private static string Bstr(ReadOnlySpan<byte> b, int offset, int max)
    {
        // A length-prefixed string: the first byte gives the length, capped at max so the read
        // stays inside the field. With max 30, a length byte of 200 reads only 30 characters.
        // Latin1 turns each byte into one character.
        int length = Math.Min(b[offset], max);
        return Encoding.Latin1.GetString(b.Slice(offset + 1, length));
    }

    /// <summary>What is in this block, word by word, for the sentence under the cursor.</summary>
    public static string Decode(DiskAnalysis a, int block)
    {
        var info = a.Volume.Blocks[block];
        var sb = new StringBuilder();

        // What this block is, in the volume's own words, and then what its map says about it where that adds anything.
        bool anyClaim = info.BitmapFree.HasValue && info.Kind is not (BlockKind.Orphan or BlockKind.Free);
        // Each volume type writes its own opening. FAT and Commodore decode the raw bytes
        // themselves. PFS, SFS and Akai reuse their panel fields, joined into one sentence by
        // FromFields. An Amiga volume reads its block headers. Anything else falls back to the
        // short name.
        if (a.Volume is FatVolume fat) sb.Append(FatDecode(fat, a.Disk.Block(block), block));
        else if (a.Volume is CbmVolume cbm) sb.Append(CbmDecode(cbm, a.Disk.Block(block), block));
        else if (a.Volume is PfsVolume || a.Volume is SfsVolume || a.Volume is Akai.AkaiVolume)
        {
            // The short name goes first in the list so that FromFields makes it the capitalised
            // head of the sentence.
            var fields = new List<Field> { new("What", Short(a, block)) };
            if (a.Volume is PfsVolume pfs) PfsFields(pfs, block, fields);
            else if (a.Volume is Akai.AkaiVolume akai) AkaiFields(akai, block, fields);
            else SfsFields((SfsVolume)a.Volume, block, fields);
            // The checksum verdict is added only where the volume worked one out, so a block
            // without a checksum says nothing about it.
            if (info.ChecksumOk is { } ok)
                fields.Add(new Field("Checksum", ok ? "right" : "wrong", ok));
            sb.Append(FromFields(fields));
        }
        else if (a.Amiga is { } amiga) DecodeAmiga(amiga, info, a.Disk.Block(block), block, sb);
        else sb.Append(Short(a, block));
        // anyClaim, set before the branches, leaves out orphan and free blocks, whose kind already
        // is the map's view. So the note appears only when the map calls free a block the volume
        // treats as in use; a "used" verdict adds nothing.
        if (info.BitmapFree is { } isFree && anyClaim)
            sb.Append(isFree ? $" · {MapName(a)} says FREE" : "");

        // A block that two filesystems claim together, or that did not read cleanly, is said so.
        if (info.Claims.Count > 1)
            sb.Append($" · CROSS-LINKED: also claimed by {string.Join(", ", info.Claims.Skip(1).Select(c => c.Path))}");
        // Only blocks that have an entry in SectorViruses get the xvs note, carrying whatever text
        // that entry holds.
        if (a.SectorViruses.TryGetValue(block, out string? found))
            sb.Append($" · xvs: {found}");

        // A good, unchecked or missing reading is not remarked on unless a DOS error was recorded.
        // Any other state, or any DOS error, adds the read result.
        var sector = a.Disk.Sectors[block];
        if (sector.State is not (SectorState.Good or SectorState.Unchecked or SectorState.Missing) || sector.DosError is not null)
            sb.Append($" · read: {ReadText(sector)}");

        return sb.ToString();
    }

    /// <summary>
    /// FAT and Akai volumes call their map a FAT, Commodore volumes a BAM, and all others a bitmap.
    /// </summary>
    private static string MapName(DiskAnalysis a) =>
        a.Volume is FatVolume or Akai.AkaiVolume ? "FAT" : a.Volume is CbmVolume ? "BAM" : "bitmap";

    private static void DecodeAmiga(AmigaVolume v, BlockInfo info, ReadOnlySpan<byte> b, int block, StringBuilder sb)
    {
        switch (info.Kind)
        {
            case BlockKind.Boot:
                // Only block 0 carries the DOS type, the bootblock checksum and the root pointer;
                // the second bootblock sector gets a plain label. A non-DOS disk shows its first
                // four bytes in hex instead.
                if (block == 0)
                    sb.Append(!v.IsDos
                        ? "Bootblock, first half: not a DOS disk (starts " + Convert.ToHexString(b[..4]) + ")"
                        : $"Bootblock, first half: {v.DosTypeName}, bootblock checksum {(v.BootChecksumOk ? "right" : "WRONG")}, root pointer {U32(b, 8)}");
                else
                    sb.Append("Bootblock, second half");
                break;

            case BlockKind.Root:
                // Root fields are read at fixed offsets: the name as a length-prefixed string at
                // 432, the hash-table value at 12, the bitmap flag at 312 (all ones means valid),
                // and the bitmap block at 316.
                sb.Append($"Root block: volume \"{Bstr(b, 432, 30)}\", hash table of {U32(b, 12)}, bitmap {(U32(b, 312) == uint.MaxValue ? "valid" : "NOT valid")}, bitmap block {U32(b, 316)}, {Sum(info.ChecksumOk)}");
                break;

            case BlockKind.Bitmap:
                sb.Append($"Bitmap block: {Sum(info.ChecksumOk)}");
                break;

            case BlockKind.Directory:
                // The parent and hash-chain links are read signed, like the other block pointers,
                // so a link of all ones shows as -1.
                sb.Append($"Directory \"{Bstr(b, 432, 30)}\": parent {S32(b, 500)}, next in hash chain {S32(b, 496)}, {Sum(info.ChecksumOk)}");
                break;

            case BlockKind.FileHeader:
                // The byte size at 324 is read unsigned and printed with separators. The block
                // count, first data pointer, extension and parent are read signed.
                sb.Append($"File header of {info.Owner?.Path}: {U32(b, 324):N0} bytes, {S32(b, 8)} data blocks listed here, " +
                          $"first data {S32(b, 16)}, extension {S32(b, 504)}, parent {S32(b, 500)}, {Sum(info.ChecksumOk)}");
                break;

            case BlockKind.FileExtension:
                sb.Append($"Extension block of {info.Owner?.Path}: {S32(b, 8)} data blocks listed, file {S32(b, 500)}, " +
                          $"next extension {S32(b, 504)}, {Sum(info.ChecksumOk)}");
                break;

            // The when guard sends blocks of a non-FFS volume here, where the data block carries a
            // header of owner, number, byte count and next pointer. FFS data blocks fall to the
            // next case, which reads nothing from the bytes.
            case BlockKind.Data when !v.IsFfs:
                sb.Append($"OFS data block {info.Sequence} of {info.Owner?.Path}: header {S32(b, 4)}, number {S32(b, 8)}, {U32(b, 12)} bytes, next {S32(b, 16)}, {Sum(info.ChecksumOk)}");
                break;

            case BlockKind.Data:
                sb.Append($"FFS data block {info.Sequence} of {info.Owner?.Path}: 512 bytes of data, no header");
                break;

            case BlockKind.DirectoryCache:
                sb.Append($"Directory cache of {info.Owner?.Path}: {U32(b, 12)} records, next {S32(b, 16)}, {Sum(info.ChecksumOk)}");
                break;

            case BlockKind.HardLink:
            case BlockKind.SoftLink:
                // Both kinds of link share one sentence; the owner's LinkTarget gives where the
                // link points.
                sb.Append($"{(info.Kind == BlockKind.HardLink ? "Hard" : "Soft")} link {info.Owner?.Path} to {info.Owner?.LinkTarget}, {Sum(info.ChecksumOk)}");
                break;

            case BlockKind.Deleted:
                var deleted = info.Owner;
                // A deleted entry's own header block gets its name, size and date. Any other block
                // it left behind is only numbered by its Sequence.
                sb.Append(deleted is not null && deleted.HeaderBlock == block
                    ? $"File header of the deleted file \"{deleted.Name}\": {deleted.Size:N0} bytes, dated {deleted.Date:yyyy-MM-dd HH:mm}"
                    : $"Block {info.Sequence} of the deleted file \"{info.Owner?.Name}\"");
                break;

            case BlockKind.Orphan:
                sb.Append("Marked used in the bitmap, but no file or directory points to it");
                break;

            case BlockKind.Free:
                sb.Append("Free");
                break;

            case BlockKind.OutsideFileSystem:
                // The limit in this wording is fixed at 80 cylinders; it is not read from the
                // volume.
                sb.Append("Beyond the 80 cylinders the filesystem uses");
                break;

            default:
                sb.Append("Not a DOS disk: the filesystem says nothing about this block");
                break;
        }
    }

    /// <summary>How a reading came out, in words: "data checksum wrong", "DOS error 21", "differs between reads".</summary>
    public static string ReadText(SectorRead sector)
    {
        // RecordedError comes from an error byte stored in an image. Where it maps to a DOS error
        // code, the Commodore drive's wording is used; otherwise the raw byte is shown in hex. Any
        // state not listed prints its enum name.
        string text = sector.State switch
        {
            SectorState.Missing => "not found",
            SectorState.HeaderChecksum => "header checksum wrong",
            SectorState.DataChecksum => "data checksum wrong",
            SectorState.Unstable => "differs between reads",
            SectorState.NoSync => "no sync on the track",
            SectorState.DataMissing => "data block not found",
            SectorState.IdMismatch => "disk ID differs",
            SectorState.RecordedError => sector.DosError is { } code ? Cbm1541.ErrorText(code) : $"error byte {sector.ErrorByte:X2}",
            _ => sector.State.ToString(),
        };
        // The DOS error number is appended whatever the state, so a recorded error can show both
        // its text and its code.
        return sector.DosError is { } e ? $"{text} · DOS error {e}" : text;
    }

    // --- The same, as separate fields for the panel -------------------------------------------------------------

    public readonly record struct Field(string Label, string Value, bool? Ok = null);

    /// <summary>The block as labelled fields; "Ok" is null where a field carries no verdict.</summary>
    public static List<Field> Fields(DiskAnalysis a, int block, bool lower = false)
    {
        var info = a.Volume.Blocks[block];
        var bytes = a.Disk.Block(block);
        // The short name always leads, the same words as Decode's head, so every panel opens with
        // what the block is.
        var f = new List<Field> { new("What", Short(a, block)) };
        bool? ok = info.ChecksumOk;

        // Only one helper runs, chosen by volume type, with FAT checked before Amiga. Commodore
        // sector fields need only a Commodore disk; the filesystem fields are added only where a
        // Commodore volume was recognised, and only they use lower.
        if (a.Volume is FatVolume fat)
            FatFields(fat, bytes, block, f);
        else if (a.Amiga is { } amiga)
            AmigaFields(amiga, info, bytes, block, f);
        else if (a.Volume is PfsVolume pfs)
            PfsFields(pfs, block, f);
        else if (a.Volume is SfsVolume sfs)
            SfsFields(sfs, block, f);
        else if (a.Volume is Akai.AkaiVolume akai)
            AkaiFields(akai, block, f);
        else if (a.Disk.IsCommodore)
        {
            CbmFields(a, block, f);
            if (a.Volume is CbmVolume cbmDisk)
                CbmVolumeFields(cbmDisk, bytes, block, f, lower);
        }

        // The verdict is carried in Ok, so the panel can mark a wrong checksum; a block with no
        // checksum gets no row.
        if (ok is not null)
            f.Add(new Field("Checksum", ok == true ? "right" : "wrong", ok));

        // A sector its filesystem's own map calls free, while the block is something else.
        if (info.BitmapFree == true && info.Kind is not (BlockKind.Orphan or BlockKind.Free))
            f.Add(new Field(a.Volume is FatVolume || a.Volume is Akai.AkaiVolume ? "FAT" : a.Volume is CbmVolume ? "BAM" : "Bitmap", "says free", false));

        // The first claim is skipped, as in AlsoClaimed, so only the other claimants are listed,
        // and the field is always marked false.
        if (info.Claims.Count > 1)
            f.Add(new Field("Cross-linked", string.Join(", ", info.Claims.Skip(1).Select(c => c.Path)), false));

        // The label follows the volume: findings on Commodore volumes are headed "C64 viruses",
        // all others "xvs".
        if (a.SectorViruses.TryGetValue(block, out var found))
            f.Add(new Field(a.Volume is CbmVolume ? "C64 viruses" : "xvs", found, false));

        var sector = a.Disk.Sectors[block];
        // The label reads "Read" when the disk has read results and "Image says" when it does not.
        // An unstable sector gets no verdict, as its reads differ rather than fail; every other
        // state that reaches here is marked false.
        if (sector.State is not (SectorState.Good or SectorState.Unchecked or SectorState.Missing) || sector.DosError is not null)
            f.Add(new Field(a.Disk.HasReadResults ? "Read" : "Image says", ReadText(sector),
                sector.State == SectorState.Unstable ? null : false));

        return f;
    }

    /// <summary>
    /// A Commodore sector's own fields: its track and sector, the disk ID its header carries, the checksums of
    /// the best reading on its track, and the error byte an image recorded for it.
    /// </summary>
    private static void CbmFields(DiskAnalysis a, int block, List<Field> f)
    {
        var geometry = a.Disk.Geometry;
        var (track, _, sector) = geometry.Position(block);

        var read = a.Disk.Sectors[block];
        f.Add(new Field("Track", $"{track + 1}, sector {sector}"));

        // The header ID appears only where the reading found one, and it is marked false only when
        // the reading's state says it differs from the disk's ID.
        if (read.HeaderId is { } headerId)
            f.Add(new Field("Disk ID", Cbm1541.ScreenIdText(headerId), read.State == SectorState.IdMismatch ? false : null));

        // Only the side-0 track reading is searched, and only GCR hits whose header names this
        // track (1-based) and sector count.
        var trackRead = a.Disk.Track(track, 0);
        var hits = trackRead?.Hits.Where(h => h.Gcr && h.Track == track + 1 && h.Sector == sector).ToList() ?? new List<SectorHit>();
        // A hit with both checksums right is preferred, then one with a good header, then any hit,
        // so the fields show the best reading the track holds.
        var hit = hits.FirstOrDefault(h => h.HeaderOk && h.DataOk)
            ?? hits.FirstOrDefault(h => h.HeaderOk)
            ?? hits.FirstOrDefault();

        if (hit is not null)
        {
            f.Add(new Field("Header checksum", Checksum(hit.HeaderChecksumStored, hit.HeaderChecksumComputed), hit.HeaderOk));

            // A 256-byte payload means the data block decoded. Otherwise the data mark found, if
            // there is one, is shown as not a data block, and the field is marked false either
            // way.
            if (hit.Data.Length == 256)
                f.Add(new Field("Data checksum", Checksum(hit.DataChecksumStored, hit.DataChecksumComputed), hit.DataOk));
            else
                f.Add(new Field("Data block", hit.DataMark is { } mark ? $"mark {mark:X2}, not a data block" : "not found", false));
        }

        // Error bytes 0 and 1 both read as no error and carry no verdict. A higher byte shows its
        // DOS error code where one maps, or "not a listed code" where none does.
        if (read.ErrorByte is { } er)
            f.Add(new Field("Error byte", $"{er:X2}" + (er <= 1 ? " · no error" : read.DosError is { } code ? $" · DOS error {code}" : " · not a listed code"),
                er <= 1 ? (bool?)null : false));
    }

    /// <summary>
    /// A Commodore block's fields in its file system, by the role the volume gave it: the header's name, ID and
    /// free count, a BAM's free counts, a directory sector's entries, a side sector's number, GEOS's info and
    /// record blocks, and the link on to the next sector. Names are read in the lower-case set where
    /// <paramref name="lower"/> says so.
    /// </summary>
    private static void CbmVolumeFields(CbmVolume v, ReadOnlySpan<byte> b, int block, List<Field> f, bool lower)
    {
        // Nothing is read from a sector that did not read, or from a disk where no filesystem was
        // recognised.
        if (!v.HasFileSystem || !v.Readable(block))
            return;

        var info = v.Blocks[block];
        var role = v.Roles[block];
        // The disk's own header is read from the volume; a GEOS disk keeps its name as stored, and
        // others are converted in the chosen character set. A header owned by a subdirectory reads
        // the same fields from that subdirectory instead.
        if (block == v.HeaderBlock && v.Header is not null)
        {
            f.Add(new Field("Disk name", v.IsGeos ? v.Name : v.PlainName(lower)));
            f.Add(new Field("Disk ID", v.ScreenIdText));
            f.Add(new Field("DOS type", v.DosType));
            f.Add(new Field("DOS version", $"{v.DosVersion:X2}"));
            f.Add(new Field("Directory", $"{v.DirectoryLink.Track}/{v.DirectoryLink.Sector}"));
            f.Add(new Field("Blocks free", v.BlocksFree.ToString("N0")));
            if (v.GeosSignature is { } geos)
                f.Add(new Field("GEOS", geos));
        }
        else if (role == CbmRole.Header && SubOf(v, block) is { } sub)
        {
            f.Add(new Field("Name", sub.PlainName(lower)));
            f.Add(new Field("Disk ID", Cbm1541.ScreenIdText(sub.IdBytes)));
            f.Add(new Field("Directory", $"{sub.DirectoryLink.Track}/{sub.DirectoryLink.Sector}"));
            f.Add(new Field("Blocks free", sub.BlocksFree.ToString("N0")));
        }

        switch (role)
        {
            // The free-count check belongs to the disk's header BAM, or to any BAM outside a 1581.
            // On a 1571 the mismatches split by side: the header's BAM reports tracks up to 35,
            // and the other BAM reports the tracks above. Other drives report every mismatch.
            case CbmRole.Bam when block == v.HeaderBlock || v.Drive != CommodoreDrive.C1581:
                var mismatches = v.CountMismatches.Where(m => v.Drive != CommodoreDrive.C1571 || (block == v.HeaderBlock) == (m.Track <= 35)).ToList();
                f.Add(new Field("Free counts", mismatches.Count == 0 ? "agree with the bitmaps"
                    : $"differ from the bitmaps on track{(mismatches.Count == 1 ? "" : "s")} {string.Join(", ", mismatches.Select(m => m.Track))}",
                    mismatches.Count == 0));
                break;
            // A 1581 BAM sector other than the header block shows the disk ID it holds at bytes 4
            // and 5.
            case CbmRole.Bam:
                f.Add(new Field("Disk ID", Cbm1541.ScreenIdText(b.Slice(4, 2))));
                break;
            // A directory sector is read as 32-byte entries. A zero type byte at +2 marks a slot
            // that is scratched or unused, and it gets no Entry field.
            case CbmRole.Directory or CbmRole.GeosBorder:
                for (int at = 0; at + 32 <= b.Length; at += 32)
                {
                    if (b[at + 2] == 0)
                        continue;
                    var name = Petscii.ToPlain(Petscii.Unpadded(b.Slice(at + 5, 16)), lower);
                    // The leading number is the little-endian word at +30, the type is the low
                    // four bits of +2, and the start is the track and sector at +3 and +4. The
                    // name's 16 bytes at +5 are unpadded first.
                    f.Add(new Field($"Entry {at / 32 + 1}", $"{(b[at + 30] | b[at + 31] << 8):N0} \"{name}\" {CbmFile.TypeName(b[at + 2] & 15, v.Drive)}, at {b[at + 3]}/{b[at + 4]}"));
                }
                f.Add(new Field("Entries", EntryCountText(b)));
                break;
            case CbmRole.SideSector:
                f.Add(new Field("Side sector", b[2].ToString()));
                // The record length is checked against the file's own only where the block has an
                // owner; without one the field carries no verdict.
                f.Add(new Field("Record length", b[3].ToString(), info.Owner is { } rel ? b[3] == v.FileOf(rel).RecordLength : null));
                break;
            case CbmRole.SuperSideSector:
                f.Add(new Field("Groups", SideGroups(b).ToString()));
                break;
            case CbmRole.GeosInfo:
                f.Add(new Field("Class", GeosText(b, 77, 20)));
                f.Add(new Field("Author", GeosText(b, 97, 20)));
                break;
            case CbmRole.VlirIndex:
                f.Add(new Field("Records", VlirCount(b).ToString()));
                break;
        }

        // Sectors that are chained: the link on, or the bytes the last one uses.
        if (role is CbmRole.Directory or CbmRole.Data or CbmRole.SideSector or CbmRole.GeosBorder
            || info.Kind == BlockKind.Deleted)
            f.Add(new Field("Link", LinkText(v, block), v.Link(block).Track == 0 || v.Holds(v.Link(block).Track, v.Link(block).Sector) ? null : false));
    }

    /// <summary>
    /// Stored and computed values are shown in hex, and only a mismatch shows both: stored 3A
    /// against computed 3B reads "3A, should be 3B".
    /// </summary>
    private static string Checksum(uint stored, uint computed) => stored == computed
        ? $"{stored:X2}"
        : $"{stored:X2}, should be {computed:X2}";

    /// <summary>
    /// Gives a field for each value DecodeAmiga puts in its sentence, read at the same offsets.
    /// Kinds not listed add nothing, and neither do FFS data blocks or bootblock sector 1.
    /// </summary>
    private static void AmigaFields(AmigaVolume v, BlockInfo info, ReadOnlySpan<byte> b, int block, List<Field> f) {
        switch (info.Kind) {
            case BlockKind.Boot when block == 0:
                f.Add(new Field("Disk type", v.IsDos ? v.DosTypeName : "not DOS (" + Convert.ToHexString(b[..4]) + ")"));
                if (v.IsDos) {
                    f.Add(new Field("Checksum", v.BootChecksumOk ? "right" : "wrong", v.BootChecksumOk));
                    f.Add(new Field("Root pointer", U32(b, 8).ToString()));
                }
                break;
            case BlockKind.Root:
                f.Add(new Field("Volume", Bstr(b, 432, 30)));
                f.Add(new Field("Hash table", U32(b, 12).ToString()));
                f.Add(new Field("Bitmap", U32(b, 312) == uint.MaxValue ? "valid" : "not valid", U32(b, 312) == uint.MaxValue));
                f.Add(new Field("Bitmap block", U32(b, 316).ToString()));
                break;
            case BlockKind.Directory:
                f.Add(new Field("Name", Bstr(b, 432, 30)));
                f.Add(new Field("Parent", S32(b, 500).ToString()));
                f.Add(new Field("Hash chain", S32(b, 496).ToString()));
                break;
            case BlockKind.FileHeader:
                f.Add(new Field("Size", $"{U32(b, 324):N0} bytes"));
                f.Add(new Field("Blocks here", S32(b, 8).ToString()));
                f.Add(new Field("First data", S32(b, 16).ToString()));
                f.Add(new Field("Extension", S32(b, 504).ToString()));
                f.Add(new Field("Parent", S32(b, 500).ToString()));
                break;
            case BlockKind.FileExtension:
                f.Add(new Field("Blocks listed", S32(b, 8).ToString()));
                f.Add(new Field("File", S32(b, 500).ToString()));
                f.Add(new Field("Next extension", S32(b, 504).ToString()));
                break;
            case BlockKind.Data when !v.IsFfs:
                f.Add(new Field("Header", S32(b, 4).ToString()));
                f.Add(new Field("Number", S32(b, 8).ToString()));
                f.Add(new Field("Bytes", U32(b, 12).ToString()));
                f.Add(new Field("Next", S32(b, 16).ToString()));
                break;
            case BlockKind.DirectoryCache:
                f.Add(new Field("Records", U32(b, 12).ToString()));
                f.Add(new Field("Next", S32(b, 16).ToString()));
                break;
        }
    }

    // --- Following a file ---------------------------------------------------------------------------------------

    /// <summary>
    /// The block a file's next stretch of its own data is in, where there is one: the following data block, the
    /// first data block after a file header, or the next extension block. Null at the end of a file and where
    /// the block's role has no next.
    /// </summary>
    public static int? NextInFile(DiskAnalysis a, int block)
    {
        // Commodore files are followed by the link stored in each sector, not by the owner's block
        // list.
        if (a.Volume is CbmVolume cbmDisk)
            return CbmNext(cbmDisk, block);

        var info = a.Volume.Blocks[block];
        // A block with no owner has no file to go on in.
        if (info.Owner is not { } entry)
            return null;

        // The block's role decides whether "next" is defined: a file header, or any data block after the first.
        if (info.Kind == BlockKind.FileHeader || (info.Kind == BlockKind.Deleted && entry.HeaderBlock == block))
            return entry.DataBlocks.Count > 0 ? entry.DataBlocks[0] : null;

        // Sequence is 1-based, so DataBlocks[Sequence] is the block after this one: Sequence 3 in
        // a five-block file goes on at DataBlocks[3], and Sequence 5 has no next. FAT directories
        // are chains of clusters like file data, so they follow the same list. Sequence 0 is left
        // out.
        if (((info.Kind is BlockKind.Data or BlockKind.Deleted) || (entry.Fat && info.Kind == BlockKind.Directory))
            && info.Sequence > 0)
            return info.Sequence < entry.DataBlocks.Count ? entry.DataBlocks[info.Sequence] : null;

        if (info.Kind == BlockKind.FileExtension)
        {
            // The next extension is the one after this block in the owner's list; the last one has
            // none.
            int at = entry.ExtensionBlocks.IndexOf(block);
            return at + 1 < entry.ExtensionBlocks.Count ? entry.ExtensionBlocks[at + 1] : null;
        }

        return null;
    }

    /// <summary>A file's name as the volume shows it, or "" for a block with no file behind it.</summary>
    private static string Quoted(DiskEntry? e) => e is null ? "" : "\"" + e.Shown + "\"";

    /// <summary>A Commodore block's short name, by the role the volume gave it.</summary>
    private static string CbmShort(CbmVolume v, int block)
    {
        var info = v.Blocks[block];
        if (!v.HasFileSystem)
            return v.FileSystemName;

        var owner = info.Owner;
        // FileOf gives the Commodore file behind the owner, which is needed to tell VLIR files
        // from others.
        var file = owner is null ? null : v.FileOf(owner);
        // The role the volume gave the block decides the wording; a block with no listed role
        // falls back to its kind. Directory sectors count along their owner's chain, or along the
        // root's chain when unowned. Side sectors show Sequence less one, so Sequence 1 reads as
        // side sector 0.
        return v.Roles[block] switch
        {
            CbmRole.Bam => BamName(v, block, owner),
            CbmRole.Header => owner is null ? "header" : "header of " + Quoted(owner),
            CbmRole.Reserved => "track 53, kept for the BAM",
            CbmRole.Directory => (owner is null || ReferenceEquals(owner, v.Root) ? "directory" : "directory of " + Quoted(owner))
                + $", sector {info.Sequence} of {v.DirectoryChainOf(owner ?? v.Root).Count}",
            CbmRole.GeosBorder => "GEOS border sector",
            CbmRole.Data => file is { IsVlir: true }
                ? $"{Quoted(owner)} block {info.Sequence} of {owner!.DataBlocks.Count}, record {RecordOf(file, block)}"
                : $"{Quoted(owner)} block {info.Sequence} of {owner!.DataBlocks.Count}",
            CbmRole.SideSector => $"side sector {info.Sequence - 1} of {Quoted(owner)}",
            CbmRole.SuperSideSector => "super side sector of " + Quoted(owner),
            CbmRole.Partition => $"partition {Quoted(owner)}, sector {info.Sequence} of {owner!.DataBlocks.Count}",
            CbmRole.GeosInfo => "GEOS info block of " + Quoted(owner),
            CbmRole.VlirIndex => "VLIR record block of " + Quoted(owner),
            _ => info.Kind switch
            {
                BlockKind.Deleted => $"scratched file {Quoted(owner)}, block {info.Sequence}",
                BlockKind.Orphan => "used but owned by nothing",
                BlockKind.Free => "free",
                BlockKind.OutsideFileSystem => "outside the BAM",
                BlockKind.Unknown => "its BAM sector does not read",
                _ => v.FileSystemName,
            },
        };
    }

    /// <summary>
    /// A Commodore BAM block by what it covers: the header block is "BAM"; outside a 1581 the other one covers
    /// tracks 36–70; on a 1581 the block right after its header covers tracks 1–40 and the next tracks 41–80.
    /// </summary>
    private static string BamName(CbmVolume v, int block, DiskEntry? owner)
    {
        // The header block is called plain BAM, whatever the drive.
        if (block == v.HeaderBlock)
            return "BAM";

        // Outside a 1581, any other BAM sector is named for tracks 36–70.
        if (v.Drive != CommodoreDrive.C1581)
            return "BAM, tracks 36–70";

        // A subdirectory's BAM counts from its own header; the disk's from the disk's header.
        int headerBlock = owner is not null && v.SubdirectoryOf(owner) is { } sub
            ? sub.FirstBlock
            : v.HeaderBlock;
        // The sector right after the header covers the lower tracks and any later one the upper:
        // with the header at block 360, block 361 reads tracks 1–40 and block 362 tracks 41–80.
        string span = block - headerBlock == 1 ? "tracks 1–40" : "tracks 41–80";
        return owner is not null ? "BAM of " + Quoted(owner) + ", " + span : "BAM, " + span;
    }

    private static CbmSubdirectory? SubOf(CbmVolume v, int block) =>
        v.Blocks[block].Owner is { } entry ? v.SubdirectoryOf(entry) : null;

    /// <summary>A REL record block's record number, or -1.</summary>
    private static int RecordOf(CbmFile f, int block) =>
        f.Records.FindIndex(r => r?.Contains(block) == true);

    /// <summary>
    /// A Commodore link as the sentence shows it: the next block, or what is left of the file when it runs out
    /// (on the last sector, the link's sector byte gives the bytes used).
    /// </summary>
    private static string LinkText(CbmVolume v, int block)
    {
        // Track 0 marks the end of a chain. Any other track is the next sector, checked against
        // what the disk holds.
        var (track, sector) = v.Link(block);
        if (track != 0)
            return v.Holds(track, sector) ? $"next {track}/{sector}" : $"next {track}/{sector}, not on the disk";
        // On the last sector the sector byte is read as bytes used plus one, so 255 reads as 254
        // bytes used; Max keeps a byte of 0 from going negative.
        return $"last sector: {Math.Max(0, sector - 1)} bytes used";
    }

    /// <summary>
    /// What one Commodore block IS, in the words about its own volume: the directory or the BAM, whose it
    /// is, a file's stretch and where it runs on, or the ID everything else is measured against.
    /// </summary>
    private static string CbmDecode(CbmVolume v, ReadOnlySpan<byte> b, int block)
    {
        var info = v.Blocks[block];
        // The short name is built first: most cases start from it, and the kind-based tail returns
        // it as it is.
        string role = CbmShort(v, block);

        // Nothing under a BAM that does not read: no ID to read back, no name to give.
        if (!v.HasFileSystem)
            return role;

        // The link note is added only where the sector read, since the link bytes of an unread
        // sector hold nothing known.
        string at = v.Readable(block) ? " · " + LinkText(v, block) : "";
        switch (v.Roles[block])
        {
            // The disk's header block reads back the disk's name, ID and free count.
            case CbmRole.Bam or CbmRole.Header when block == v.HeaderBlock && v.Header is not null:
                // The disk's header reads back its name and ID as the screen shows them. The 1571
                // side count, an extended BAM for tracks 36–40 and a GEOS signature are added only
                // where they apply.
                return $"{(v.Roles[block] == CbmRole.Header ? "Header" : "BAM")}: disk \"{v.ScreenName}\", ID {v.ScreenIdText}, DOS type {v.DosType}, version {v.DosVersion:X2}, " +
                    $"directory at {v.DirectoryLink.Item1}/{v.DirectoryLink.Item2}, {v.BlocksFree} blocks free" +
                    (v.Drive == CommodoreDrive.C1571 ? v.DoubleSided ? ", double-sided" : ", single-sided" : "") +
                    (v.ExtendedBam is { } otherId ? $", {otherId} BAM for tracks 36–40" : "") +
                    (v.GeosSignature is { } sig ? $", \"{sig}\"" : "");

            // A header owned by a subdirectory reads the same values from that subdirectory. Any
            // other header breaks out to the kind-based tail.
            case CbmRole.Header when SubOf(v, block) is { } lair:
                return $"Header of {Quoted(info.Owner)}: \"{lair.ScreenName}\", ID {Cbm1541.ScreenIdText(lair.IdBytes)}, " +
                    $"DOS type {lair.DosType}, version {lair.DosVersion:X2}, directory at {lair.DirectoryLink.Item1}/{lair.DirectoryLink.Item2}, {lair.BlocksFree} blocks free";

            case CbmRole.Header:
                break;

            case CbmRole.Bam:
                // On a 1581, BAM sectors also show their ID and link; elsewhere the second BAM
                // holds bitmaps only. Here and below, the role's first letter is capitalised to
                // open the sentence.
                return v.Drive == CommodoreDrive.C1581
                    ? $"{char.ToUpper(role[0])}{role[1..]}: free counts and bitmaps, ID {Cbm1541.ScreenIdText(b.Slice(4, 2))}{at}"
                    : $"{char.ToUpper(role[0])}{role[1..]}: their bitmaps, three bytes a track";

            case CbmRole.Reserved:
                return "Track 53, kept for the BAM as track 18 is on side 0";

            case CbmRole.SuperSideSector:
                // The side-sector groups are counted from the bytes, and "group" turns plural for
                // any count but one.
                return $"Super side sector of {Quoted(info.Owner)}: {SideGroups(b)} group{(SideGroups(b) == 1 ? "" : "s")} of side sectors{at}";

            // A partition's sectors are not linked, so there is no chain to sentence.
            case CbmRole.Partition:
                return $"{char.ToUpper(role[0])}{role[1..]}";

            case CbmRole.Directory:
            case CbmRole.GeosBorder:
                // Directory and GEOS border sectors both give their entry counts, then the link
                // on.
                return $"{char.ToUpper(role[0])}{role[1..]}: {EntryCountText(b)}{at}";

            case CbmRole.SideSector:
                return $"Side sector {b[2]} of {Quoted(info.Owner)}, record length {b[3]}{at}";

            case CbmRole.GeosInfo:
                return $"GEOS info block of {Quoted(info.Owner)}: class \"{GeosText(b, 77, 20)}\", author \"{GeosText(b, 97, 20)}\"";

            case CbmRole.VlirIndex:
                return $"VLIR record block of {Quoted(info.Owner)}: {VlirCount(b)} records";

            // The when covers both roles: data blocks and scratched-file blocks print their short
            // name and link. A Data role of any other kind, or a block with no role, falls through
            // to the tail.
            case CbmRole.None or CbmRole.Data when info.Kind is BlockKind.Data or BlockKind.Deleted:
                return $"{char.ToUpper(role[0])}{role[1..]}{at}";
        }

        // A block no directory names and no file needs, where its own map still speaks.
        return info.Kind switch
        {
            BlockKind.Orphan => "Marked used in the BAM, but no file or directory points to it",
            BlockKind.Free => "Free in the BAM",
            BlockKind.OutsideFileSystem => $"Beyond the {v.BamTracks} tracks the BAM covers",
            _ => role,
        };
    }

    /// <summary>
    /// Counts a Commodore directory sector's 32-byte slots by the type byte at +2: a non-zero type
    /// is a file, a zero type with any other byte set from +2 on is scratched, and all zeros is
    /// unused.
    /// </summary>
    private static (int ok, int scratched, int unused) EntryCounts(ReadOnlySpan<byte> b)
    {
        int ok = 0, scratched = 0, unused = 0;
        for (int offset = 0; offset + 32 <= b.Length; offset += 32)
        {
            if (b[offset + 2] != 0)
            {
                ok++;
                continue;
            }
            // A scratched entry keeps its name in its bytes and is marked by a NUL type; a slot never
            // written is NULs all the way, and does not hold a scratched file.
            if (b.Slice(offset + 2, 30).IndexOfAnyExcept((byte)0) >= 0)
                scratched++;
            else
                unused++;
        }
        return (ok, scratched, unused);
    }

    private static string EntryCountText(ReadOnlySpan<byte> b)
    {
        var (ok, scratched, unused) = EntryCounts(b);
        return $"{ok} files, {scratched} scratched, {unused} unused";
    }

    /// <summary>
    /// Reads up to max bytes from at, stops at the first NUL, and shows any byte outside printable
    /// ASCII as a dot.
    /// </summary>
    private static string GeosText(ReadOnlySpan<byte> b, int at, int max)
    {
        var slice = b.Slice(at, max);
        int end = slice.IndexOf((byte)0);
        if (end >= 0) slice = slice[..end];
        return new string(slice.ToArray().Select(c => c is >= 32 and < 127 ? (char)c : '.').ToArray());
    }

    private static int SideGroups(ReadOnlySpan<byte> b)
    {
        // The links run in pairs from byte 3, at most 126 of them; an unset track ends them.
        int count = 0;
        // The loop body is empty: the header steps two bytes and counts one group a pair, until a
        // zero track, the 126 cap or the block's end. Non-zero track bytes at 3 and 5 with a zero
        // at 7 give 2.
        for (int at = 3; at + 1 < b.Length && count < 126 && b[at] != 0; count++, at += 2) { }
        return count;
    }

    private static int VlirCount(ReadOnlySpan<byte> b)
    {
        // The links run in pairs from byte 2, and the first unset pair ends the list.
        int count = 0;
        // Unlike SideGroups, a pair ends the list only when both of its bytes are zero, so a zero
        // track with a non-zero sector still counts.
        for (int at = 2; at + 1 < b.Length && (b[at] != 0 || b[at + 1] != 0); at += 2)
            count++;
        return count;
    }

    /// <summary>The next block of a Commodore file, where its link chain runs on; null at a link that does not.</summary>
    private static int? CbmNext(CbmVolume v, int block)
    {
        // Unowned blocks, sectors that did not read, single-sector roles and partition sectors
        // have no chain to follow.
        if (v.Blocks[block].Owner is null || !v.Readable(block) || v.Roles[block] is
            CbmRole.Bam or CbmRole.GeosInfo or CbmRole.VlirIndex or CbmRole.Header or CbmRole.Partition or CbmRole.Reserved)
            return null;

        var (track, sector) = v.Link(block);
        // A link to a track and sector the disk does not hold gives null, the same as the end of a
        // chain; CbmNoNext tells the two apart.
        return track != 0 && v.Holds(track, sector) ? v.Block(track, sector) : null;
    }

    /// <summary>
    /// Commodore's word for why a block has no next: the whole sentence past "the last sector of its chain,
    /// because", following the same branches CbmNext takes.
    /// </summary>
    public static string CbmNoNext(CbmVolume v, int block)
    {
        // The checks run in the same order as CbmNext, so each null it returns gets the matching
        // reason. Partitions are split out from the other single-sector roles for their own
        // wording.
        string where = v.Ts(block);
        if (v.Blocks[block].Owner is null)
            return where + " is not part of a file";
        if (!v.Readable(block))
            return where + " does not read: its link is not known";
        if (v.Roles[block] == CbmRole.Partition)
            return where + " is a sector of a partition, whose sectors are not linked";
        if (v.Roles[block] is CbmRole.Bam or CbmRole.GeosInfo or CbmRole.VlirIndex or CbmRole.Header)
            return where + " is a single sector, linked to nothing";

        var (track, sector) = v.Link(block);
        return track != 0
            ? $"{where} links to {track}/{sector}, which is not on the disk"
            : where + " is the last sector of its chain";
    }

    // --- FAT, which is where every sector is a particular thing -------------------------------------------------

    private static string FatShort(FatVolume v, int block)
    {
        var info = v.Blocks[block];
        if (!v.HasFileSystem)
        {
            // A volume whose boot sector does not read is not believed about the rest - and neither are the
            // offsets the boot sector would have given, so these say so rather than inventing a FAT.
            return v.Boot is not null
                ? v.FileSystemName + ": the filesystem says nothing about it"
                : "not a FAT disk";
        }

        var boot = v.Boot!;
        string name = info.Owner is { Path.Length: > 0 } entry ? entry.Path : "the volume";
        // Sectors outside the data area have no cluster, which leaves claim empty.
        string claim = v.ClusterOf(block) is { } c ? $"cluster {c}" : "";
        // Reserved sectors count from 1 with the boot sector included, so block 1 reads "reserved
        // sector 2". Root-directory sectors count from FirstRootSector.
        return info.Kind switch
        {
            BlockKind.Boot when block == 0 => "boot sector",
            BlockKind.Boot => $"reserved sector {block + 1} of {boot.ReservedSectors}",
            BlockKind.Fat => FatSectorName(boot, block),
            BlockKind.Root => $"root directory, sector {block - boot.FirstRootSector + 1} of {boot.RootDirectorySectors}",
            BlockKind.Directory => "directory " + name + ", " + claim,
            BlockKind.Data => $"{name}, {claim}, sector {info.Sequence} of {info.Owner?.DataBlocks.Count}",
            BlockKind.Bad => "bad " + claim,
            BlockKind.Deleted => "deleted file " + info.Owner?.Name + ", " + claim,
            BlockKind.Orphan => "lost " + claim + ": marked used, owned by nothing",
            BlockKind.Free => "free, " + claim,
            BlockKind.OutsideFileSystem => "outside the filesystem",
            _ => "not a FAT12 disk",
        };
    }

    private static string FatSectorName(FatBootSector boot, int block)
    {
        // The offset into the FAT area splits into copy and sector: with the FATs starting at
        // block 1 and 9 sectors each, block 12 is 11 in, which is copy 2, sector 3.
        int into = block - boot.FirstFatSector;
        return $"FAT copy {into / boot.SectorsPerFat + 1} of {boot.FatCount}, sector {into % boot.SectorsPerFat + 1} of {boot.SectorsPerFat}";
    }

    /// <summary>The clusters a FAT sector holds entries for.</summary>
    private static (int first, int last)? FatSectorClusters(FatVolume v, int block)
    {
        var boot = v.Boot!;
        int sector = (block - boot.FirstFatSector) % boot.SectorsPerFat;
        // FAT12 entries take one and a half bytes each, so an entry starting at byte x is entry 2x
        // / 3, rounded up here. Sector 0 covers entries 0–341 and sector 1 starts at (1024 + 2) /
        // 3 = 342; an entry split across the boundary goes with the sector it starts in.
        int first = (2 * sector * SectorBytes + 2) / 3;
        int last = (2 * (sector + 1) * SectorBytes + 2) / 3 - 1;
        // Entries run up to Clusters + 1, as cluster numbers start at 2; a sector lying wholly
        // past that gives null.
        last = Math.Min(last, v.Clusters + 1);
        return first <= last ? (first, last) : null;
    }

    /// <summary>
    /// Counts a FAT directory sector's 32-byte entries. A zero first byte ends the directory, so it
    /// and every slot after it count as unused, whatever they hold. Attribute 0F at +11 marks a
    /// long-name part and is checked before the E5 deleted mark, so a deleted long-name part counts
    /// as a part.
    /// </summary>
    private static (int entries, int longParts, int deleted, int unused) DirectoryCounts(ReadOnlySpan<byte> b)
    {
        int entries = 0, parts = 0, deleted = 0, unused = 0;
        bool end = false;
        for (int offset = 0; offset + 32 <= b.Length; offset += 32)
        {
            if (end || b[offset] == 0)
            {
                end = true;
                unused++;
            }
            else if (b[offset + 11] == 0x0F)
                parts++;
            else if (b[offset] == 0xE5)
                deleted++;
            else
                entries++;
        }
        return (entries, parts, deleted, unused);
    }

    private static string DirectoryText(ReadOnlySpan<byte> b)
    {
        var (entries, parts, deleted, unused) = DirectoryCounts(b);
        return $"{entries} entries, {parts} long-name parts, {deleted} deleted, {unused} unused";
    }

    /// <summary>
    /// What one sector of a FAT disk is, in precise words: mostly the sectors the driver cannot show any other way.
    /// </summary>
    private static string FatDecode(FatVolume v, ReadOnlySpan<byte> b, int block)
    {
        var info = v.Blocks[block];
        if (!v.HasFileSystem)
        {
            // Without a filesystem that reads, these sectors are not described.
            var boot = v.Boot;
            return boot is not null
                ? v.FileSystemName + ": the filesystem says nothing about this sector"
                : "Not a FAT disk: the filesystem says nothing about this sector";
        }

        var f = v.Boot!;
        var cluster = v.ClusterOf(block);
        // claim is the cluster's FAT entry, appended to the sentences for sectors that belong to a
        // cluster.
        string claim = cluster is { } ct ? "FAT entry: " + v.FatEntryText(ct) : "";
        switch (info.Kind)
        {
            case BlockKind.Boot when block == 0:
                // Every value is read from the parsed boot sector except the Atari checksum, which
                // is worked out from the raw bytes.
                return $"Boot sector: OEM name \"{f.OemName}\", {f.BytesPerSector} bytes a sector, {f.SectorsPerCluster} a cluster, " +
                    $"{f.ReservedSectors} reserved, {f.FatCount} FATs of {f.SectorsPerFat} sectors, {f.RootEntries} root entries, " +
                    $"{f.TotalSectors:N0} sectors, media {f.Media:X2}, {f.SectorsPerTrack} a track, " +
                    $"{f.Heads} sides" + (v.SerialText is { } serial ? ", serial " + serial : "") +
                    (f.Label is { } label ? ", label \"" + label + "\"" : "") +
                    $", {(f.HasBootMark ? "55 AA mark" : "no 55 AA mark")}" +
                    $", Atari checksum {FatBootSector.AtariChecksum(b):X4} ({(f.AtariBootable ? "bootable" : "not bootable")})";

            case BlockKind.Boot:
                return $"Reserved sector {block + 1} of {f.ReservedSectors}";

            case BlockKind.Fat:
                // FatDifferences lists the clusters whose entries differ between the FAT copies; a
                // FAT sector covering any of them says so.
                string clusters = FatSectorClusters(v, block) is (int first, int last)
                    ? $"entries for clusters {first}–{last}" + (v.FatDifferences.Any(d => d >= first && d <= last) ? ", which differ between the copies" : "")
                    : "past the last cluster's entry";
                return FatSectorName(f, block) + ": " + clusters;

            case BlockKind.Root:
                return $"Root directory, sector {block - f.FirstRootSector + 1} of {f.RootDirectorySectors}: " + DirectoryText(b);

            case BlockKind.Directory:
                return $"Directory {info.Owner?.Path}, cluster {cluster}: " + DirectoryText(b) + " · " + claim;

            case BlockKind.Data:
                return $"{info.Owner?.Path}: cluster {cluster}, sector {info.Sequence} of {info.Owner?.DataBlocks.Count} · " + claim;

            case BlockKind.Bad:
                return $"Cluster {cluster}: the FAT marks it bad";

            case BlockKind.Deleted:
                return $"Cluster {cluster} of the deleted file \"{info.Owner?.Name}\", read as if unfragmented · " + claim;

            case BlockKind.Orphan:
                return $"Cluster {cluster}: marked used in the FAT, but no file or directory points to it · " + claim;

            case BlockKind.Free:
                return cluster is not null ? $"Free: cluster {cluster}" : "Free";

            case BlockKind.OutsideFileSystem:
                return $"Beyond the {f.TotalSectors:N0} sectors the boot sector gives";

            default:
                return "The filesystem says nothing about this sector";
        }
    }

    /// <summary>The FAT fields of a sector: the boot sector's values, a FAT sector's clusters, a directory's counts, and the cluster.</summary>
    private static void FatFields(FatVolume v, ReadOnlySpan<byte> b, int block, List<Field> f)
    {
        if (!v.HasFileSystem) // no role, no fields here either
            return;

        var d = v.Boot!;
        var info = v.Blocks[block];
        if (info.Kind == BlockKind.Boot && block == 0)
        {
            f.Add(new Field("OEM name", d.OemName.Length > 0 ? d.OemName : "–"));
            f.Add(new Field("Sector", $"{d.BytesPerSector} bytes"));
            f.Add(new Field("Cluster", $"{d.SectorsPerCluster} sector{(d.SectorsPerCluster == 1 ? "" : "s")}"));
            f.Add(new Field("Reserved", d.ReservedSectors.ToString()));
            f.Add(new Field("FATs", $"{d.FatCount} of {d.SectorsPerFat} sectors"));
            f.Add(new Field("Root entries", d.RootEntries.ToString()));
            f.Add(new Field("Sectors", d.TotalSectors.ToString("N0")));
            f.Add(new Field("Media", d.Media.ToString("X2")));
            f.Add(new Field("Layout", $"{d.SectorsPerTrack} a track, {d.Heads} sides"));
            f.Add(new Field("Serial", v.SerialText ?? "–"));
            f.Add(new Field("Label", d.Label ?? "–"));
            // A present mark is a positive verdict and an absent one gets none at all, so a
            // missing mark is not flagged wrong.
            f.Add(new Field("55 AA mark", d.HasBootMark ? "there" : "not there", d.HasBootMark ? (bool?)true : null));
            f.Add(new Field("Atari", d.AtariBootable ? "bootable" : "not bootable"));
        }

        if (info.Kind == BlockKind.Fat)
        {
            var range = FatSectorClusters(v, block);
            f.Add(new Field("Clusters", range is (int first, int last) ? $"{first}–{last}" : "past the last"));
            if (range is (int lo, int hi) && v.FatDifferences.Any(dd => dd >= lo && dd <= hi))
                f.Add(new Field("Copies", "differ here", false));
        }

        if (info.Kind is BlockKind.Root or BlockKind.Directory)
        {
            var (entries, parts, deleted, unused) = DirectoryCounts(b);
            f.Add(new Field("Entries", entries.ToString()));
            f.Add(new Field("Long-name parts", parts.ToString()));
            f.Add(new Field("Deleted", deleted.ToString()));
            f.Add(new Field("Unused", unused.ToString()));
        }

        // Every sector of the data area also gets its cluster and that cluster's FAT entry,
        // whatever its kind.
        if (v.ClusterOf(block) is { } c)
        {
            f.Add(new Field("Cluster", c.ToString()));
            f.Add(new Field("FAT entry", v.FatEntryText(c)));
        }
    }

    // --- PFS and SFS ----------------------------------------------------------------------------------------------

    /// <summary>
    /// One PFS structure: what owns it, or the role the volume gives it.
    /// </summary>
    private static string PfsShort(PfsVolume v, int block)
    {
        if (!v.HasFileSystem)
            return v.FileSystemName + ": the root block does not read";

        // Ownership wins over role: a block a file owns is named after the file, otherwise by the
        // volume's role text, otherwise by the fallback.
        return OwnedShort(v.Blocks[block]) ?? v.RoleOf(block) ?? "not a PFS structure";
    }

    /// <summary>One SFS structure: what owns it, or the role the volume gives it.</summary>
    private static string SfsShort(SfsVolume v, int block)
    {
        if (!v.HasFileSystem)
            return v.FileSystemName + ": the root block does not read";

        return OwnedShort(v.Blocks[block]) ?? v.RoleOf(block) ?? "not an SFS structure";
    }

    /// <summary>
    /// Null for kinds that have no wording based on an owner, which lets the caller move on to the
    /// volume's role.
    /// </summary>
    private static string? OwnedShort(BlockInfo info)
    {
        string name = info.Owner is { Path.Length: > 0 } e ? e.Path : "the volume";
        return info.Kind switch
        {
            BlockKind.Data => $"{name}, data block {info.Sequence} of {info.Owner?.DataBlocks.Count}",
            BlockKind.Deleted => $"deleted file {info.Owner?.Name}, block {info.Sequence} of {info.Owner?.DataBlocks.Count}",
            BlockKind.SoftLink => $"soft link {name}",
            BlockKind.Orphan => "marked used, owned by nothing",
            BlockKind.Free => "free",
            BlockKind.OutsideFileSystem => "outside the filesystem",
            _ => null,
        };
    }

    /// <summary>
    /// The fields as one sentence: the first field's value capitalised, then each further field as
    /// "label value", with " (WRONG)" after a field whose verdict is false.
    /// </summary>
    private static string FromFields(List<Field> fields)
    {
        // fields must hold at least one entry; an empty head stays empty. Labels are lower-cased
        // so that a "Free here" field reads "free here 12" in the sentence.
        var head = fields[0].Value;
        head = head.Length == 0 ? head : char.ToUpperInvariant(head[0]) + head[1..];
        var rest = fields.Skip(1)
            .Select(f => $"{f.Label.ToLowerInvariant()} {f.Value}{(f.Ok == false ? " (WRONG)" : "")}")
            .ToList();
        return rest.Count == 0 ? head : head + ": " + string.Join(", ", rest);
    }

    private static string Dated(DateTime? d) => d is { } at ? $"{at:yyyy-MM-dd HH:mm:ss}" : "none";

    /// <summary>The bits set in the longwords from <paramref name="from"/> to the end.</summary>
    private static int SetBits(ReadOnlySpan<byte> b, int from)
    {
        int count = 0;
        for (int at = from; at + 4 <= b.Length; at += 4)
            count += BitOperations.PopCount(U32(b, at));
        return count;
    }

    /// <summary>The longwords from <paramref name="from"/> that are not zero, one every <paramref name="step"/> bytes.</summary>
    private static int NonZeroLongs(ReadOnlySpan<byte> b, int from, int step = 4)
    {
        int count = 0;
        for (int at = from; at + 4 <= b.Length; at += step)
        {
            if (U32(b, at) != 0)
                count++;
        }
        return count;
    }

    private static ushort U16(ReadOnlySpan<byte> b, int o) => BinaryPrimitives.ReadUInt16BigEndian(b[o..]);

    /// <summary>The fields of a PFS structure, read from the structure the block belongs to.</summary>
    private static void PfsFields(PfsVolume v, int block, List<Field> f)
    {
        var info = v.Blocks[block];
        if (!v.HasFileSystem)
            return;

        // Boot blocks show only the disk type, taken from the structure at block 0; other sectors
        // of the boot area add nothing.
        if (info.Kind == BlockKind.Boot)
        {
            if (block == 0)
                f.Add(new Field("Disk type", HardDisk.DosTypeText(U32(v.StructureAt(0), 0))));
            return;
        }

        if (info.Kind == BlockKind.SoftLink)
            f.Add(new Field("Target", info.Owner?.LinkTarget ?? ""));

        // These kinds stop here; a soft link keeps the Target field added just above.
        if (info.Kind is BlockKind.Data or BlockKind.SoftLink or BlockKind.Deleted or BlockKind.Orphan or BlockKind.Free or BlockKind.OutsideFileSystem)
            return;

        // BlockOf maps a sector to the structure it belongs to, as a start and a count; a sector
        // in no structure adds nothing more.
        if (v.BlockOf(block) is not { } structure)
            return;

        var (start, count) = structure;
        // The whole structure is read, so fields can lie past its first sector.
        byte[] b = v.StructureAt(start);

        // Flags a structure whose update number at the given offset is ahead of the root's; an
        // equal or lower number carries no verdict.
        void Update(int offset)
        {
            uint update = U32(b, offset);
            f.Add(new Field("Update number",
                update > v.UpdateNumber ? $"{update}, past the root's {v.UpdateNumber}" : update.ToString(),
                update > v.UpdateNumber ? false : null));
        }

        if (count > 1)
            f.Add(new Field("Sectors", $"{start}–{start + count - 1}"));

        // The root's structure gets the volume-wide fields, with the free counts it stores checked
        // against the volume's own counts.
        if (start == v.Root.HeaderBlock)
        {
            f.Add(new Field("Disk type", HardDisk.DosTypeText(U32(b, 0))));
            f.Add(new Field("Volume", v.Name));
            f.Add(new Field("Options", v.OptionsText));
            f.Add(new Field("Update number", U32(b, 8).ToString()));
            f.Add(new Field("Created", Dated(v.Created)));
            f.Add(new Field("Free blocks", $"{U32(b, 68):N0}", U32(b, 68) != v.BlocksFreeCounted ? false : null));
            f.Add(new Field("Reserved free", $"{U32(b, 60):N0}", U32(b, 60) != v.ReservedFreeCounted ? false : null));
            f.Add(new Field("Extension", U32(b, 88).ToString()));
            return;
        }

        // The two-byte id at the structure's start picks its layout. Each layout after the first
        // reads its update number at 4, and most read a number at 8. An unknown id is shown in
        // hex.
        switch (U16(b, 0))
        {
            case 0x4558:
                f.Add(new Field("Version", v.FormatVersion ?? ""));
                // In this layout the update number sits at 8 and must equal the root's, not just
                // stay at or below it. A non-zero value at 28 is flagged as unfinished.
                f.Add(new Field("Update number", U32(b, 8).ToString(), U32(b, 8) != v.UpdateNumber ? false : null));
                f.Add(new Field("Last change", Dated(v.Altered)));
                f.Add(new Field("Root changed", Dated(v.RootAltered)));
                f.Add(new Field("Unfinished", U32(b, 28) == 0 ? "none" : U32(b, 28).ToString(), U32(b, 28) != 0 ? false : null));
                return;

            case 0x424D:
                Update(4);
                f.Add(new Field("Number", U32(b, 8).ToString()));
                // The bits set from offset 12 on are counted and shown as the free blocks this
                // structure holds.
                f.Add(new Field("Free here", $"{SetBits(b, 12):N0}"));
                return;

            case 0x4D49:
                Update(4);
                f.Add(new Field("Number", U32(b, 8).ToString()));
                f.Add(new Field("Bitmap blocks", NonZeroLongs(b, 12).ToString()));
                return;

            case 0x4942:
                Update(4);
                f.Add(new Field("Number", U32(b, 8).ToString()));
                f.Add(new Field("Anode blocks", NonZeroLongs(b, 12).ToString()));
                return;

            case 0x5342:
                Update(4);
                f.Add(new Field("Number", U32(b, 8).ToString()));
                f.Add(new Field("Index blocks", NonZeroLongs(b, 12).ToString()));
                return;

            case 0x4142:
            {
                Update(4);
                f.Add(new Field("Number", U32(b, 8).ToString()));
                int used = 0;
                // Anode records are 12 bytes each from offset 16; a record with any non-zero word
                // counts as in use.
                for (int o = 16; o + 12 <= b.Length; o += 12)
                {
                    if (U32(b, o) != 0 || U32(b, o + 4) != 0 || U32(b, o + 8) != 0)
                        used++;
                }
                f.Add(new Field("Anodes in use", used.ToString()));
                return;
            }

            case 0x4442:
            {
                Update(4);
                f.Add(new Field("Anode", U32(b, 12).ToString()));
                f.Add(new Field("Parent", U32(b, 16).ToString()));
                int entries = 0;
                // Entries start at 20 and each begins with its own length byte; a zero length ends
                // the list, which also keeps the walk from standing still.
                for (int o = 20; o < b.Length && b[o] != 0; o += b[o])
                    entries++;
                f.Add(new Field("Entries", entries.ToString()));
                return;
            }

            case 0x4444:
            {
                Update(4);
                f.Add(new Field("Number", U32(b, 8).ToString()));
                int deleted = 0;
                // At most 31 slots of 32 bytes from offset 32 are read; a slot whose first word is
                // non-zero counts as a deleted file.
                for (int i = 0, o = 32; i < 31 && o + 32 <= b.Length; i++, o += 32)
                {
                    if (U32(b, o) != 0)
                        deleted++;
                }
                f.Add(new Field("Deleted files", deleted.ToString()));
                return;
            }

            default:
                f.Add(new Field("Id", Convert.ToHexString(b, 0, 2)));
                return;
        }
    }

    /// <summary>The fields of an SFS structure, read from the SFS block it sits in.</summary>
    private static void SfsFields(SfsVolume v, int block, List<Field> f)
    {
        var info = v.Blocks[block];
        if (!v.HasFileSystem)
            return;

        if (info.Kind == BlockKind.SoftLink)
            f.Add(new Field("Target", info.Owner?.LinkTarget ?? ""));

        if (info.Kind is BlockKind.Data or BlockKind.Deleted or BlockKind.Orphan or BlockKind.Free or BlockKind.OutsideFileSystem)
            return;

        // Only blocks the volume gives a role are decoded as SFS blocks.
        if (v.RoleOf(block) is null)
            return;

        int start = v.BlockStart(block);
        // An SFS block can span several sectors, and its number is the start sector divided by the
        // sectors per block: with 2 sectors a block, sector 40 begins block 20.
        long number = start / v.SectorsPerBlock;
        byte[] d = v.BlockAt(block);
        if (v.SectorsPerBlock > 1)
            f.Add(new Field("Sectors", $"{start}–{start + v.SectorsPerBlock - 1}"));
        f.Add(new Field("SFS block", number.ToString()));

        // The id longword at 0 picks the layout. The root's id is shown as a DOS type, any other
        // through IdText.
        uint id = U32(d, 0);
        f.Add(new Field("Id", id == 0x53465300 ? HardDisk.DosTypeText(id) : SfsVolume.IdText(id)));
        // Each block stores its own number at 8, and a mismatch is flagged; the one role named
        // here skips the check.
        if (id != 0x54525354 || v.RoleOf(block) != "the unfinished write's stored changes")
            f.Add(new Field("Own block", U32(d, 8).ToString(), U32(d, 8) != number ? false : null));

        switch (id)
        {
            case 0x53465300:
                f.Add(new Field("Version", U16(d, 12).ToString()));
                f.Add(new Field("Sequence", U16(d, 14).ToString()));
                f.Add(new Field("Created", Dated(v.Created)));
                f.Add(new Field("Blocks", $"{U32(d, 48):N0} of {U32(d, 52)} bytes"));
                f.Add(new Field("Case sensitive", (d[20] & 0x80) != 0 ? "yes" : "no"));
                f.Add(new Field("Recycled", (d[20] & 0x40) != 0 ? "yes" : "no"));
                f.Add(new Field("Bitmap", U32(d, 96).ToString()));
                f.Add(new Field("Admin space", U32(d, 100).ToString()));
                f.Add(new Field("Root container", U32(d, 104).ToString()));
                f.Add(new Field("Extent tree", U32(d, 108).ToString()));
                f.Add(new Field("Node tree", U32(d, 112).ToString()));
                return;

            case 0x4F424A43:
                f.Add(new Field("Parent", U32(d, 12).ToString()));
                f.Add(new Field("Next", U32(d, 16).ToString()));
                f.Add(new Field("Previous", U32(d, 20).ToString()));
                // Objects are counted as the volume's entries whose header block is this
                // container's start sector.
                f.Add(new Field("Objects", v.AllEntries.Count(e => e.HeaderBlock == start).ToString()));
                return;

            case 0x48544142:
                f.Add(new Field("Parent", U32(d, 12).ToString()));
                // Each longword from 16 is one chain, and the total is the bytes left after 16,
                // divided by four.
                f.Add(new Field("Chains", $"{NonZeroLongs(d, 16)} of {(d.Length - 16) / 4} in use"));
                return;

            case 0x4E444320:
                f.Add(new Field("First node", U32(d, 12).ToString()));
                f.Add(new Field("Nodes each", U32(d, 16).ToString()));
                f.Add(new Field("Leaf", U32(d, 16) == 1 ? "yes" : "no"));
                return;

            case 0x424E4443:
                f.Add(new Field("Nodes", U16(d, 12).ToString()));
                f.Add(new Field("Leaf", d[14] != 0 ? "yes" : "no"));
                f.Add(new Field("Node size", d[15].ToString()));
                return;

            case 0x42544D50:
                f.Add(new Field("Free here", $"{SetBits(d, 12):N0}"));
                return;

            case 0x41444D43:
                f.Add(new Field("Next", U32(d, 12).ToString()));
                f.Add(new Field("Previous", U32(d, 16).ToString()));
                // Entries are 8 bytes from offset 24, and only the first longword of each is
                // tested.
                f.Add(new Field("Spaces", NonZeroLongs(d, 24, 8).ToString()));
                return;

            case 0x534C4E4B:
                f.Add(new Field("Parent", U32(d, 12).ToString()));
                return;

            case 0x54524641:
                f.Add(new Field("Stored changes", U32(d, 12).ToString()));
                return;

            case 0x54525354:
                f.Add(new Field("Next", U32(d, 12).ToString()));
                return;
        }
    }
}
