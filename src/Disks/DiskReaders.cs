namespace MediaAnalyzer.Disks;

/// <summary>
/// The picker for disk images: it finds the reader for a path by its extension, its folder,
/// the archive it sits in or the hard drive file it is a partition of.
/// </summary>
public static class DiskReaders
{
    /// <summary>The extensions of the image formats the core reads.</summary>
    public static readonly string[] Extensions =
    [".adf", ".adz", ".dms", ".scp", ".ipf", ".hfe", ".raw", ".ima", ".st",
        ".d64", ".d71", ".d81", ".g64", ".nib", ".nbz"];

    /// <summary>
    /// Joins the path of an archive or a hard drive file and the name of the member or
    /// partition inside it.
    /// </summary>
    public const string ArchiveSeparator = "::";

    /// <summary>
    /// Appended to the path of a flux image to ask for its second side.
    /// </summary>
    public const string SideB = "::side B";

    /// <summary>Whether the path asks for the second side of a file.</summary>
    public static bool IsSideB(string path) => path.EndsWith(SideB, StringComparison.OrdinalIgnoreCase);

    /// <summary>The path without the side B suffix.</summary>
    public static string SideOf(string path) =>
        IsSideB(path) ? path[..^SideB.Length] : path;

    /// <summary>
    /// Whether the core can read it: a known extension that is not a single KryoFlux track
    /// file, or an .img that is a floppy image (or does not exist yet).
    /// </summary>
    public static bool IsSupported(string path) =>
        (Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) &&
            !Flux.KryoFluxDisk.IsTrackFile(path)) ||
        (IsImg(path) && (!File.Exists(path) || SectorImage.IsFloppyImg(path)));

    /// <summary>
    /// Whether the core can read the file as a hard drive: a hard drive extension, and for
    /// an .img only when it is not a floppy image.
    /// </summary>
    public static bool IsHardDiskFile(string path) =>
        HardDisk.Extensions.Contains(
            Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) &&
        (!IsImg(path) || !SectorImage.IsFloppyImg(path));

    private static bool IsImg(string path) =>
        Path.GetExtension(path).Equals(".img", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The partitions of a hard drive file, as paths the app can be asked for again: each
    /// is the file followed by ArchiveSeparator and the partition's name, the way a member
    /// of a zip is named. A drive with no partitions gives the file's own path; a file that
    /// cannot be read gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> PartitionEntries(string path)
    {
        try
        {
            HardDisk disk;
            if (Path.GetExtension(path).Equals(".hdz", StringComparison.OrdinalIgnoreCase))
            {
                disk = ReadHardDisk(path, null, default);   // a packed drive's start is known only once it is unpacked
            }
            else
            {
                using FileStream stream = new(
                    path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1,
                    FileOptions.RandomAccess);
                byte[] head = new byte[(int)Math.Min(stream.Length, 256L * 1024)];
                stream.ReadExactly(head);
                disk = HardDisk.IsAkai(DriveBytes.FromMemory(head))
                    ? HardDisk.Read(path, DriveBytes.FromFile(stream)) // a sampler volume is read from the file itself
                    : HardDisk.Read(path, DriveBytes.FromMemory(head));
            }
            IReadOnlyList<Partition>? found = disk.Layout != DriveLayout.HardFile
                ? disk.Partitions
                : HardDisk.FoundPartitions(path);
            return found is { Count: > 0 }
                ? found.Select(p => path + ArchiveSeparator + p.Name).ToArray()
                : [path];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or DiskFormatException)
        {
            return [];
        }
    }

    /// <summary>Whether the path is a zip archive.</summary>
    public static bool IsArchive(string path) =>
        Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The supported members of a zip, as the paths the app carries them by: the zip and
    /// the entry's name joined. An empty list is a zip with nothing the core can read.
    /// </summary>
    public static IReadOnlyList<string> ArchiveEntries(string zipPath)
    {
        try
        {
            using System.IO.Compression.ZipArchive zip = System.IO.Compression.ZipFile.OpenRead(zipPath);
            return zip.Entries.Where(e => e.Length > 0 && IsSupported(e.FullName))
                .Select(e => zipPath + ArchiveSeparator + e.FullName).ToArray();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// The KryoFlux dump folder a path names: the folder itself when it is a dump, or the
    /// folder of a KryoFlux track file.
    /// </summary>
    public static string? KryoFluxFolder(string path)
    {
        if (Directory.Exists(path))
        {
            return Flux.KryoFluxDisk.IsDumpFolder(path) ? path : null;
        }
        if (Flux.KryoFluxDisk.IsTrackFile(path))
        {
            string? folder = Path.GetDirectoryName(path);
            if (folder != null)
            {
                return folder;
            }
        }
        return null;
    }

    /// <summary>
    /// The supported file inside a folder or an archive, for a window that names one:
    /// the first member the core would open, or the path itself when there can be none.
    /// </summary>
    public static string FirstImage(string path)
    {
        string? folder = KryoFluxFolder(path);
        if (folder != null)
        {
            return folder;
        }
        if (IsArchive(path) && File.Exists(path))
        {
            return ArchiveEntries(path).FirstOrDefault() ?? path;
        }
        if (IsHardDiskFile(path) && File.Exists(path))
        {
            return PartitionEntries(path).FirstOrDefault() ?? path;
        }
        return path;
    }

    /// <summary>
    /// Opens a disk image from a file, a KryoFlux dump folder, a member of a zip, a
    /// partition of a hard drive file or the second side of a flux image.
    /// </summary>
    public static DiskImage Open(
        string path, IProgress<(string Step, double Fraction)>? progress = null,
        CancellationToken cancel = default)
    {
        string? folder = KryoFluxFolder(path);  // a dump is a folder of .raw files
        if (folder != null)
        {
            return Flux.KryoFluxDisk.Read(folder, progress, cancel);
        }
        if (IsSideB(path))                       // this path only asks for the other side
        {
            string file = SideOf(path);
            string? fileFolder = KryoFluxFolder(file);
            if (fileFolder != null)
            {
                return Flux.KryoFluxDisk.ReadSideB(fileFolder, progress, cancel);
            }
            if (!Path.GetExtension(file).Equals(".scp", StringComparison.OrdinalIgnoreCase))
            {
                throw new DiskFormatException(Path.GetFileName(file) +
                    " is neither a KryoFlux dump nor an SCP: only their side 1 is read as side B");
            }
            int inside = file.IndexOf(ArchiveSeparator, StringComparison.Ordinal);
            List<KeyValuePair<string, string>> archive = [];
            byte[] bytes;
            if (inside > 0)
            {
                string entry = file[(inside + ArchiveSeparator.Length)..];
                bytes = ArchiveBytes(file[..inside], entry, out uint recorded);
                uint crc = Viruses.Crc32.Compute(bytes);
                archive.Add(new KeyValuePair<string, string>("Archive", Path.GetFileName(file[..inside]) + " › " + entry));
                archive.Add(new KeyValuePair<string, string>("Archive CRC32",
                    crc == recorded ? $"right ({crc:X8})" : $"wrong: the archive says {recorded:X8}, the image is {crc:X8}"));
            }
            else
            {
                bytes = ReadSource(file);
            }
            return Flux.ScpDisk.ReadSideB(file, bytes, Checksums.Of(bytes), archive, progress, cancel);
        }

        int cut = path.IndexOf(ArchiveSeparator, StringComparison.Ordinal);
        if (cut > 0 && IsHardDiskFile(path[..cut]))
        {
            HardDisk whole = ReadHardDisk(path[..cut], progress, cancel);
            string name = path[(cut + ArchiveSeparator.Length)..];
            Partition found = whole.Partitions.FirstOrDefault(p => p.Name == name)
                ?? throw new DiskFormatException(Path.GetFileName(path[..cut]) + " has no partition " + name);
            return whole.Open(found);
        }
        if (cut > 0)
        {
            return FromArchive(path, path[..cut], path[(cut + ArchiveSeparator.Length)..], progress, cancel);
        }
        if (IsHardDiskFile(path))
        {
            HardDisk disk = ReadHardDisk(path, progress, cancel);
            return disk.Open(disk.Partitions.FirstOrDefault()    // the first partition
                ?? throw new DiskFormatException(Path.GetFileName(path) + " has no partitions"));
        }
        byte[] data;
        using (FileStream stream = new(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            data = new byte[stream.Length];
            stream.ReadExactly(data);
        }
        return FromBytes(path, path, data, Checksums.Of(data), [], progress, cancel);
    }

    /// <summary>
    /// A hard drive file, opened as a stream together with the scan made while opening it.
    /// </summary>
    private static HardDisk ReadHardDisk(
        string path, IProgress<(string Step, double Fraction)>? progress, CancellationToken cancel)
    {
        (DriveBytes bytes, DriveScan scan) = DriveBytes.Open(path, progress, cancel);
        return HardDisk.Read(path, bytes, scan);
    }

    /// <summary>
    /// An image from its bytes, read by the reader its extension names; facts from the
    /// archive it came from are put before the image's own.
    /// </summary>
    private static DiskImage FromBytes(
        string path, string name, byte[] file, Checksums sha, List<KeyValuePair<string, string>> facts,
        IProgress<(string Step, double Fraction)>? progress, CancellationToken cancel)
    {
        DiskImage image = Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".adf" => ExtendedAdf.LooksLikeExtended(MaybeGunzip(name, file))
                ? ExtendedAdf.Read(path, MaybeGunzip(name, file), file.Length, sha)
                : Adf.Read(path, "ADF", file, file.Length, sha),
            ".adz" => ExtendedAdf.LooksLikeExtended(Gunzip(file))
                ? ExtendedAdf.Read(path, Gunzip(file), file.Length, sha)
                : Adf.Read(path, "ADZ", Gunzip(file), file.Length, sha),
            ".dms" => DmsDisk.Read(path, file, sha),
            ".scp" => Flux.ScpDisk.Read(path, file, sha, progress, cancel),
            ".ipf" => Flux.IpfDisk.Read(path, file, sha, progress, cancel),
            ".hfe" => Flux.HfeDisk.Read(path, file, sha, progress, cancel),
            // A .raw file is read here only as CT Raw.
            ".raw" => Flux.CtRawDisk.LooksLikeCtRaw(file)
                ? Flux.CtRawDisk.Read(path, file, sha, progress, cancel)
                : throw new DiskFormatException("this .raw file is neither CT Raw nor a KryoFlux track"),
            ".img" or ".ima" or ".st" => SectorImage.Read(path, name, file, file.Length, sha),
            ".d64" => Cbm.D64.Read(path, file, sha),
            ".d71" => Cbm.D71.Read(path, file, sha),
            ".d81" => Cbm.D81.Read(path, file, sha),
            ".g64" => Cbm.G64.Read(path, file, sha, progress, cancel),
            ".nib" => Cbm.Nib.Read(path, file, sha, progress, cancel),
            ".nbz" => Cbm.Nib.ReadPacked(path, file, sha, progress, cancel),
            _ => throw new DiskFormatException(Path.GetExtension(name) + " images cannot be read yet"),
        };
        if (facts.Count == 0)
        {
            return image;
        }
        IReadOnlyList<KeyValuePair<string, string>> existing = image.Facts;
        KeyValuePair<string, string>[] joined = new KeyValuePair<string, string>[facts.Count + existing.Count];
        int at = 0;
        ((ReadOnlySpan<KeyValuePair<string, string>>)System.Runtime.InteropServices.CollectionsMarshal.AsSpan(facts))
            .CopyTo(joined.AsSpan(at, facts.Count));
        at += facts.Count;
        foreach (KeyValuePair<string, string> fact in existing)
        {
            joined[at] = fact;
            at += 1;
        }
        return new DiskImage(image.Path, image.Format, image.Geometry, image.Sectors, image.FileSize, image.FileSums,
            image.HasReadResults, image.ReadsPerTrack, image.Notes, image.Tracks, joined)
        {
            Commodore = image.Commodore, IsHardDisk = image.IsHardDisk, Reserved = image.Reserved,
            DiskId = image.DiskId, DiskIdInBam = image.DiskIdInBam, FlipSideStart = image.FlipSideStart,
        };
    }

    private static byte[] MaybeGunzip(string name, byte[] file) =>
        Path.GetExtension(name).Equals(".adz", StringComparison.OrdinalIgnoreCase) ? Gunzip(file) : file;

    /// <summary>An image read from a member of a zip, with the archive's CRC check among its facts.</summary>
    private static DiskImage FromArchive(
        string path, string zipPath, string entryName,
        IProgress<(string Step, double Fraction)>? progress, CancellationToken cancel)
    {
        byte[] bytes = ArchiveBytes(zipPath, entryName, out uint recorded);
        uint crc = Viruses.Crc32.Compute(bytes);
        List<KeyValuePair<string, string>> archive =
        [
            new KeyValuePair<string, string>("Archive", Path.GetFileName(zipPath) + " › " + entryName),
            new KeyValuePair<string, string>("Archive CRC32",
                crc == recorded ? $"right ({crc:X8})" : $"wrong: the archive says {recorded:X8}, the image is {crc:X8}"),
        ];
        return FromBytes(path, entryName, bytes, Checksums.Of(bytes), archive, progress, cancel);
    }

    /// <summary>A member's bytes and the archive's own record of its CRC-32.</summary>
    private static byte[] ArchiveBytes(string zipPath, string entryName, out uint recorded)
    {
        try
        {
            using FileStream source = new(zipPath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using System.IO.Compression.ZipArchive zip = new(source, System.IO.Compression.ZipArchiveMode.Read);
            System.IO.Compression.ZipArchiveEntry entry = zip.GetEntry(entryName)
                ?? throw new DiskFormatException(entryName + " is not in " + Path.GetFileName(zipPath));
            recorded = entry.Crc32;                // the zip's own record, before any decompression
            using Stream content = entry.Open();
            using MemoryStream buffer = new();
            content.CopyTo(buffer);
            return buffer.ToArray();
        }
        catch (InvalidDataException ex)
        {
            throw new DiskFormatException("the archive could not be read: " + ex.Message);
        }
    }

    /// <summary>The bytes behind a path, whether it names the file or a member of a zip.</summary>
    internal static byte[] ReadSource(string path)
    {
        int cut = path.IndexOf(ArchiveSeparator, StringComparison.Ordinal);
        if (cut > 0)
        {
            return ArchiveBytes(path[..cut], path[(cut + ArchiveSeparator.Length)..], out uint _);
        }
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        byte[] bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>An image from its bytes, when something else has opened the file already.</summary>
    internal static DiskImage OpenBytes(
        string name, byte[] file, IProgress<(string Step, double Fraction)>? progress = null,
        CancellationToken cancel = default)
    {
        return FromBytes(name, name, file, Checksums.Of(file), [], progress, cancel);
    }

    internal static byte[] Gunzip(byte[] file)
    {
        try
        {
            using MemoryStream source = new(file);
            using System.IO.Compression.GZipStream gzip = new(source, System.IO.Compression.CompressionMode.Decompress);
            using MemoryStream output = new();
            gzip.CopyTo(output);
            return output.ToArray();
        }
        catch (InvalidDataException ex)
        {
            throw new DiskFormatException("not a gzip file: " + ex.Message);
        }
    }
}
