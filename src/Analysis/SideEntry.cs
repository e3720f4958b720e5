using System.IO;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Analysis;

/// <summary>
/// One file, directory or link on one side of a comparison: an entry of a disk's volume or of a Windows
/// folder, with what the comparison weighs and the window shows of it. Its bytes are read only when they
/// are wanted.
/// </summary>
public sealed class SideEntry
{
    private readonly Func<byte[]> read;

    private SideEntry(Func<byte[]> read) => this.read = read;

    /// <summary>The name the two sides are matched by.</summary>
    public required string Name { get; init; }

    /// <summary>The name as its own system shows it: a Commodore name in screen codes.</summary>
    public required string Shown { get; init; }

    public required SideKind Kind { get; init; }

    public bool IsDirectory => Kind == SideKind.Directory;

    /// <summary>Whether it is in a Windows folder rather than on a disk.</summary>
    public bool InFolder { get; private init; }

    public long Size { get; private init; }

    public DateTime? Date { get; private init; }

    /// <summary>The protection bits, file type or attributes, as the volume writes them.</summary>
    public string? Protection { get; private init; }

    /// <summary>Which system's protection <see cref="Protection"/> is: two are compared only when it is the same.</summary>
    private string ProtectionKind { get; init; } = "";

    /// <summary>The comment, where the system keeps one.</summary>
    public string? Comment { get; private init; }

    public string? LinkTarget { get; private init; }

    /// <summary>What the volume found wrong with it.</summary>
    public IReadOnlyList<string> Problems { get; private init; } = [];

    /// <summary>Where it is: its path on the volume, or its full path in the folder.</summary>
    public required string Location { get; init; }

    /// <summary>Its path in screen codes, for a Commodore entry; null for any other.</summary>
    public string? ScreenLocation { get; private init; }

    /// <summary>Where it is, as it is shown.</summary>
    public string ShownLocation => ScreenLocation ?? Location;

    /// <summary>Whether its bytes are shown as PETSCII.</summary>
    public bool Petscii { get; private init; }

    /// <summary>What a directory holds.</summary>
    public IReadOnlyList<SideEntry> Children { get; private init; } = [];

    /// <summary>Whether the date, protection or comment differ from another's, where both have one to compare.</summary>
    internal IEnumerable<string> DetailsDiffering(SideEntry other)
    {
        // Whole seconds: one system keeps fractions another does not.
        if (Date is { } a && other.Date is { } b && a.Ticks / TimeSpan.TicksPerSecond != b.Ticks / TimeSpan.TicksPerSecond)
            yield return $"date (here {a:yyyy-MM-dd HH:mm:ss}, there {b:yyyy-MM-dd HH:mm:ss})";
        if (ProtectionKind == other.ProtectionKind && Protection != other.Protection)
            yield return $"protection (here {Protection}, there {other.Protection})";
        if (Comment is not null && other.Comment is not null && Comment != other.Comment)
            yield return "comment";
    }

    /// <summary>Its bytes, read now.</summary>
    public byte[] Read() => read();

    /// <summary>A volume's files from its root directory down, deleted entries left out.</summary>
    public static SideEntry FromVolume(DiskVolume volume) => FromEntry(volume, volume.Root);

    private static SideEntry FromEntry(DiskVolume volume, DiskEntry e)
    {
        bool root = ReferenceEquals(e, volume.Root);
        return new SideEntry(() => volume.ReadFile(e))
        {
            Name = root ? volume.Name : e.Name,
            Shown = root ? volume.Name : e.Shown,
            Kind = e.Type switch
            {
                EntryType.File => SideKind.File,
                EntryType.Directory => SideKind.Directory,
                _ => SideKind.Link,
            },
            Size = e.Size,
            Date = e.Date,
            Protection = root ? null : e.ProtectionText,
            ProtectionKind = e.Cbm ? "Commodore" : e.Fat ? "FAT" : e.TypeText is not null ? "type" : "Amiga",
            Comment = e.Comment,
            LinkTarget = e.LinkTarget,
            Problems = e.Problems,
            Location = "/" + e.Path,
            ScreenLocation = e.Cbm ? "/" + e.ShownPath : null,
            Petscii = e.Cbm,
            Children = e.Type == EntryType.Directory
                ? e.Children.Where(c => !c.Deleted).Select(c => FromEntry(volume, c)).ToList()
                : [],
        };
    }

    /// <summary>A Windows folder's files and folders, hidden ones too, from the folder down.</summary>
    public static SideEntry FromFolder(string path, CancellationToken cancel) => FromInfo(new DirectoryInfo(path), cancel);

    private static SideEntry FromInfo(FileSystemInfo info, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        var a = info.Attributes;
        return new SideEntry(() => File.ReadAllBytes(info.FullName))
        {
            Name = info.Name,
            Shown = info.Name,
            Kind = info.LinkTarget is not null ? SideKind.Link : info is DirectoryInfo ? SideKind.Directory : SideKind.File,
            InFolder = true,
            Size = info is FileInfo file && info.LinkTarget is null ? file.Length : 0,
            Date = info.LastWriteTime,
            // Windows keeps the FAT attributes, in the same letters.
            Protection = new string([
                a.HasFlag(FileAttributes.ReadOnly) ? 'R' : '-', a.HasFlag(FileAttributes.Hidden) ? 'H' : '-',
                a.HasFlag(FileAttributes.System) ? 'S' : '-', a.HasFlag(FileAttributes.Archive) ? 'A' : '-']),
            ProtectionKind = "FAT",
            LinkTarget = info.LinkTarget,
            Location = info.FullName,
            Children = info is DirectoryInfo folder && info.LinkTarget is null
                ? folder.EnumerateFileSystemInfos("*", new EnumerationOptions { AttributesToSkip = 0, IgnoreInaccessible = true })
                    .Select(i => FromInfo(i, cancel)).ToList()
                : [],
        };
    }
}
