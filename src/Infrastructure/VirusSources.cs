using System.IO;
using System.IO.Compression;
using MediaAnalyzer.Amiga.Hunks;
using MediaAnalyzer.Viruses.Bootblocks;
using MediaAnalyzer.Viruses.Xvs;

namespace MediaAnalyzer.Infrastructure;

/// <summary>
/// One virus source found in what the user gave, unpacked into the stage folder and not installed yet.
/// </summary>
/// <param name="Kind">Which database it is.</param>
/// <param name="Path">The staged xvs.library (its signature, where it came with one, beside it with ".sig"
/// added), or the staged ADF-Workshop folder holding database_ABB and database_EXE.</param>
/// <param name="Refused">Why it is not to be installed, or null when it may be.</param>
/// <param name="Signature">What the library's signature says where it is not the author's own valid one;
/// null for a library the author signed, and for ADF-Workshop, which is not signed.</param>
/// <param name="Status">What was found, in a sentence for the user: the signature's verdict for a library.</param>
public sealed record StagedSource(VirusSourceKind Kind, string Path, string? Refused, SignatureStatus? Signature, string Status);

/// <summary>
/// Takes in a virus source the user adds in Settings: an LhA or zip archive holding xvs.library (with its
/// signature) or ADF-Workshop's databases, or both, or the bare xvs.library with its .sig beside it. What is
/// found is unpacked into a stage folder first, and only installed where <see cref="AppPaths"/> says once
/// the user has accepted it, so that a copy from before stays until then.
/// </summary>
public static class VirusSources
{
    private const string Library = "xvs.library";
    private const string Signature = Library + ".sig";
    private static readonly string[] DatabaseFolders = ["database_ABB", "database_EXE"];

    /// <summary>Whether the file may hold a source: an .lha, .lzh or .zip archive, or xvs.library itself.</summary>
    public static bool CanTry(string path) => File.Exists(path)
        && (Path.GetExtension(path).ToLowerInvariant() is ".lha" or ".lzh" or ".zip"
            || Path.GetFileName(path).Equals(Library, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Unpacks the sources the file holds into <paramref name="stageFolder"/>: none when it holds neither
    /// database. An archive that does not read throws, as the archive reader does.
    /// </summary>
    public static List<StagedSource> Prepare(string path, string stageFolder, CancellationToken cancel)
    {
        Directory.CreateDirectory(stageFolder);
        string library = Path.Combine(stageFolder, "xvs", Library);
        string databases = Path.Combine(stageFolder, "adf-workshop");

        if (Path.GetFileName(path).Equals(Library, StringComparison.OrdinalIgnoreCase))
        {
            Write(library, File.ReadAllBytes(path));
            if (File.Exists(path + ".sig")) Write(library + ".sig", File.ReadAllBytes(path + ".sig"));
        }
        else
        {
            foreach (var (name, read) in Entries(path))
            {
                cancel.ThrowIfCancellationRequested();
                // A folder's own entry holds nothing; a part that climbs out of the stage is dropped.
                string[] parts = name.Split('\0')[0].Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
                    .Where(p => p is not ("." or "..")).ToArray();
                if (parts.Length == 0 || name.EndsWith('/') || name.EndsWith('\\')) continue;
                int database = Array.FindIndex(parts, p => DatabaseFolders.Contains(p, StringComparer.OrdinalIgnoreCase));
                // The first library in the archive, and the signature that goes with it.
                if (parts[^1].Equals(Library, StringComparison.OrdinalIgnoreCase) && !File.Exists(library))
                    Write(library, read());
                else if (parts[^1].Equals(Signature, StringComparison.OrdinalIgnoreCase) && !File.Exists(library + ".sig"))
                    Write(library + ".sig", read());
                else if (database >= 0 && database < parts.Length - 1)
                    Write(Path.Combine([databases, DatabaseFolders.First(f => f.Equals(parts[database], StringComparison.OrdinalIgnoreCase)),
                        .. parts[(database + 1)..]]), read());
            }
        }

        List<StagedSource> found = [];
        if (File.Exists(library))
        {
            SignatureCheck check = XvsSignature.Verify(library);
            string? refused = HunkFile.IsLoadFile(File.ReadAllBytes(library)) ? null
                : "This xvs.library is not an Amiga library: it does not begin as an Amiga program does.";
            found.Add(new StagedSource(VirusSourceKind.Xvs, library, refused,
                check.Status == SignatureStatus.Valid ? null : check.Status,
                char.ToUpperInvariant(check.Detail[0]) + check.Detail[1..] + "."));
        }
        if (Directory.Exists(databases))
        {
            string? refused;
            string status = "";
            try
            {
                AdfWorkshopDatabase db = AdfWorkshopDatabase.Load(databases);
                refused = db.Abr is null && db.Bootblocks.Count == 0 && db.Files.Count == 0
                    ? "Its database_ABB and database_EXE folders hold no bootblocks and no programs." : null;
                status = $"{db.Bootblocks.Count:N0} bootblocks, {db.Files.Count:N0} programs" + (db.Abr is null ? "" : ", the ABR brain file");
            }
            catch (FormatException e)
            {
                refused = "Its databases do not read: " + e.Message;
            }
            found.Add(new StagedSource(VirusSourceKind.AdfWorkshop, databases, refused, null, status));
        }
        return found;
    }

    /// <summary>Puts a staged source where the program reads it, in place of any copy from before.</summary>
    public static void Install(StagedSource source)
    {
        if (source.Kind == VirusSourceKind.Xvs)
        {
            Directory.CreateDirectory(AppPaths.XvsPluginFolder);
            File.Move(source.Path, AppPaths.XvsLibraryFile, overwrite: true);
            // An old signature beside the new library would be judged against the wrong file.
            if (File.Exists(source.Path + ".sig"))
                File.Move(source.Path + ".sig", AppPaths.XvsLibraryFile + ".sig", overwrite: true);
            else
                File.Delete(AppPaths.XvsLibraryFile + ".sig");
        }
        else
        {
            Directory.CreateDirectory(AppPaths.PluginDirectory);
            if (Directory.Exists(AppPaths.AdfWorkshopFolder)) Directory.Delete(AppPaths.AdfWorkshopFolder, recursive: true);
            Directory.Move(source.Path, AppPaths.AdfWorkshopFolder);
        }
    }

    /// <summary>An archive's entries by their paths, each read only when it is wanted.</summary>
    private static IEnumerable<(string Name, Func<byte[]> Read)> Entries(string path)
    {
        if (Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            using ZipArchive zip = ZipFile.OpenRead(path);
            foreach (ZipArchiveEntry entry in zip.Entries)
                yield return (entry.FullName, () =>
                {
                    using Stream stream = entry.Open();
                    using MemoryStream bytes = new();
                    stream.CopyTo(bytes);
                    return bytes.ToArray();
                });
            yield break;
        }
        LhaArchive lha = new(File.ReadAllBytes(path));
        foreach (LhaEntry entry in lha.Entries)
            yield return (entry.Path, () => lha.Read(entry));
    }

    private static void Write(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }
}
