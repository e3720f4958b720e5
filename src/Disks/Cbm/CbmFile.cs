using System.Collections.Generic;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Disks.Cbm;

// ===== CbmFile — a file on a CBM disk =========================================

/// <summary>
/// A file on a 1541 / 1571 / 1581: one entry of a directory sector's 32-byte
/// window, with the chain pre-walked so the extractor and string extractor
/// don't re-derive it.
/// </summary>
public sealed class CbmFile
{
    /// <summary>The raw type byte: type in the low four bits, bit 6 = locked,
    /// bit 7 = closed.</summary>
    public required byte TypeByte { get; init; }
    /// <summary>The raw, shifted-font, padded 16-byte name.</summary>
    public required byte[] NameBytes { get; init; }
    /// <summary>First track/sector of the data chain.</summary>
    public required int FirstTrack { get; init; }
    /// <summary>See <see cref="FirstTrack"/>.</summary>
    public required int FirstSector { get; init; }
    /// <summary>The block count the directory entry gives for this file.</summary>
    public required int DirectoryBlocks { get; init; }
    /// <summary>REL side-sector chain's first track/sector — valid only for a
    /// REL file.</summary>
    public int SideTrack { get; init; }
    /// <summary>See <see cref="SideTrack"/>.</summary>
    public int SideSector { get; init; }
    /// <summary>REL record length in bytes, or 0 for a non-REL
    /// file.</summary>
    public int RecordLength { get; init; }
    /// <summary>A REL file's super side-sector chain, if any.</summary>
    public int? SuperSideSector { get; set; }
    /// <summary>How many bytes the last data sector actually holds.</summary>
    public int LastSectorBytes { get; set; }
    /// <summary>The GEOS info block, if part of a GEOS file.</summary>
    public int? GeosInfoBlock { get; init; }
    /// <summary>GEOS file-structure byte: 0 = sequential, 1 = VLIR.</summary>
    public byte GeosStructure { get; init; }
    /// <summary>GEOS file type byte (see <see cref="GeosTypeName(byte)"/>).</summary>
    public byte GeosType { get; init; }
    /// <summary>A VLIR file's record index block number, once the chain has
    /// been walked — set by the volume before bytes are read out.</summary>
    public int? VlirIndexBlock { get; set; }
    /// <summary>The number of blocks found by walking the file's chain.</summary>
    public int ChainBlocks { get; set; }

    // ----- derived -----

    /// <summary>The file type: type in the low four bits.</summary>
    public int Type => TypeByte & 0x0F;
    /// <summary>The locked bit (bit 6), shown as "&lt;" in a listing.</summary>
    public bool Locked => (TypeByte & 0x40) != 0;
    /// <summary>The raw closed bit (bit 7, clear = "not closed", shown as "*"
    /// in a listing).</summary>
    public bool Closed => (TypeByte & 0x80) != 0;
    /// <summary>True when the file has a GEOS info block and the VLIR
    /// structure byte.</summary>
    public bool IsVlir => GeosInfoBlock is not null && GeosStructure == 1;

    /// <summary>The type token for the listing line, with the "*" and "&lt;"
    /// markers.</summary>
    public string TypeText => (Closed ? "" : "*") + TypeName(Type, Drive) + (Locked ? "<" : "");
    /// <summary>A subdirectory on a 1581 — type 5 (CBM) there.</summary>
    public bool IsPartition => Drive is CommodoreDrive.C1581 && Type == 5;

    /// <summary>True when this entry comes from a listing line rather than
    /// a real disk directory entry.</summary>
    public bool IsListingLine { get; set; }

    /// <summary>The name as rendered for a directory listing entry.</summary>
    public string NameTail => CbmPrint.Entry(DirectoryBlocks, NameBytes).Item2;

    /// <summary>Short name for a CBM type number: DEL/SEQ/PRG/USR/REL for
    /// types 0-4, "CBM" for type 5 on a 1581, else "type N".
    /// </summary>
    public static string TypeName(int type, CommodoreDrive drive = CommodoreDrive.C1541) => type switch
    {
        0 => "DEL",
        1 => "SEQ",
        2 => "PRG",
        3 => "USR",
        4 => "REL",
        5 when drive is CommodoreDrive.C1581 => "CBM",
        _ => $"type {type}",
    };
    /// <summary>The human name of a GEOS file type byte.</summary>
    public static string GeosTypeName(byte type) => type switch
    {
        0 => "not GEOS",
        1 => "BASIC",
        2 => "Assembler",
        3 => "Data file",
        4 => "System file",
        5 => "Desk accessory",
        6 => "Application",
        7 => "Application data",
        8 => "Font file",
        9 => "Printer driver",
        10 => "Input driver",
        11 => "Disk driver",
        12 => "System boot file",
        13 => "Temporary",
        14 => "Auto-execute file",
        _ => $"undefined ({type:X2})",
    };

    /// <summary>A REL file's side-sector chain.</summary>
    public List<int> SideSectors { get; } = [];
    /// <summary>A REL file's record chains, in side-sector order.</summary>
    public List<List<int>> Records { get; } = [];

    /// <summary>
    /// Drive model this file lives on (for the type token: CBM only on a
    /// 1581). Set by the volume.
    /// </summary>
    public CommodoreDrive Drive { get; init; } = CommodoreDrive.C1541;

}

/// <summary>
/// A subdirectory on a 1581: the directory entry, its header block and the
/// range of blocks it occupies.
/// </summary>
public sealed class CbmSubdirectory
{
    /// <summary>The directory entry this is the header of.</summary>
    public required MediaAnalyzer.Volumes.DiskEntry Entry { get; init; }
    /// <summary>The first block of the subdirectory's region.</summary>
    public required int FirstBlock { get; init; }
    /// <summary>Number of sectors in the subdirectory's region.</summary>
    public required int Sectors { get; init; }
    /// <summary>First track of the subdirectory.</summary>
    public required int FirstTrack { get; init; }
    /// <summary>Last track of the subdirectory.</summary>
    public int LastTrack => FirstTrack + Sectors / 40 - 1;
    /// <summary>The subdirectory header block (directory link in bytes 0-1,
    /// DOS version in byte 2).</summary>
    public required byte[] Header { get; init; }
    /// <summary>The header block number.</summary>
    public int HeaderBlock => FirstBlock;
    /// <summary>The screen-code name.</summary>
    public string ScreenName { get; init; } = "";
    /// <summary>The plain form of <see cref="ScreenName"/>, optionally in
    /// lower case (<paramref name="lower"/>).
    /// </summary>
    public string PlainName(bool lower = false) => Petscii.ScreenToPlain(ScreenName, lower);
    /// <summary>The header's id bytes.</summary>
    public byte[] IdBytes { get; init; } = [];
    /// <summary>The DOS type text of the header.</summary>
    public string DosType { get; init; } = "";
    /// <summary>The DOS version byte (header byte 2).</summary>
    public byte DosVersion => Header[2];
    /// <summary>The next directory sector link (track, sector); (0, 0) ends the chain.</summary>
    public (int Track, int Sector) DirectoryLink => (Header[0], Header[1]);

    /// <summary>Filled by the parse: the subdirectory's own BAM says free.</summary>
    public int BlocksFree { get; set; }

    /// <summary>True when this subdirectory's region holds
    /// <paramref name="block"/>.</summary>
    public bool Holds(int block) => block >= FirstBlock && block < FirstBlock + Sectors;
}
