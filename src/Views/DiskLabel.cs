using MediaAnalyzer.Akai;
using MediaAnalyzer.Disks;
using MediaAnalyzer.Disks.Cbm;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Views;

/// <summary>What a disk is shown by everywhere it can be named.</summary>
internal static class DiskLabel
{
    /// <summary>
    /// A C64 disk's own header heading as the drive printed it, or null where the directory gives none.
    /// </summary>
    public static string? CbmHeader(CbmVolume c64, DiskEntry? directory) => Header(c64, directory)?.Heading;

    /// <summary>The directory block's own header as the drive printed it across the top of the list.</summary>
    public static string? CbmHeaderLine(CbmVolume c64, DiskEntry? directory) => Header(c64, directory)?.Line;

    static (string Line, string Heading, string Disk, string Tag, string Padding)? Header(CbmVolume c64, DiskEntry? directory)
    {
        (byte[] bam, byte[] block) = c64.ListingHeader(directory);
        return bam.Length is 0 ? null : CbmPrint.Header(bam, block, c64.Drive == CommodoreDrive.C1581);
    }

    /// <summary>
    /// The tail a C64 directory's last line is printed with – the blocks free as the drive printed it,
    /// in the editor's own character set rather than the seven-bit ASCII the line is built in.
    /// </summary>
    public static string BlocksFree(CbmVolume c64, DiskEntry? directory) =>
        Petscii.Characters(System.Text.Encoding.ASCII.GetBytes($"{c64.BlocksFreeIn(directory)} BLOCKS FREE."));

    /// <summary>The plain label of a volume with a file system that is not a C64 disk – its name, or
    /// "no label" where it has none; null for a C64 disk, an Akai volume without an OS version, or a
    /// volume without a file system.</summary>
    public static string? Plain(DiskVolume v) => v.HasFileSystem && v is not CbmVolume and (not AkaiVolume { OsVersion: null })
        ? v.Name.Length > 0 ? v.Name : "no label" : null;
}
