using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MediaAnalyzer.Volumes;

namespace MediaAnalyzer.Views;

/// <summary>One result: the path relative to the folder searched, its
/// size and date as shown, and the entry or file it stands for.</summary>
public sealed record SearchHit(string Name, string SizeText, string DateText, object Target);

/// <summary>Finds names under a folder, as the patterns describe them.
/// The walk is a plain enumeration kept off the UI thread by the caller;
/// it reports where it is and stops when told to.</summary>
public static class FileSearch
{
    /// <summary>The needle as Latin-1 bytes, folded to upper case as the
    /// bytes in a file are folded.</summary>
    public static byte[]? Needle(string text) => text.Length == 0 ? null
        : Encoding.Latin1.GetBytes(text).Select(Upper).ToArray();

    /// <summary>Folds a–z and the Latin-1 small letters à–þ to upper case,
    /// skipping ÷ (which does not fold).</summary>
    private static byte Upper(byte c) => c is >= (byte)'a' and <= (byte)'z' ||
        (c is >= 0xE0 and <= 0xFE && c is not 0xF7) ? (byte)(c - 32) : c;

    /// <summary>Where the needle first appears in the bytes, folded.</summary>
    private static int IndexOf(ReadOnlySpan<byte> hay, byte[] needle)
    {
        for (int i = 0; i + needle.Length <= hay.Length; i++)
        {
            int j = 0;
            while (j < needle.Length && Upper(hay[i + j]) == needle[j]) j++;
            if (j == needle.Length) return i;
        }
        return -1;
    }

    /// <summary>The name (and, when [needle] is set, a file whose bytes
    /// hold it) among the entries below [start]: '*' any run of
    /// characters, '?' any one.  A folder answers the name alone
    /// only when no needle is set; only files have bytes to search.
    /// The count of entries seen along the way.</summary>
    public static int Disk(DiskVolume volume, DiskEntry start, NamePattern names,
        byte[]? needle, System.Action<SearchHit> found, System.Action<string> at,
        CancellationToken cancel)
    {
        int seen = 0;
        string prefix = start.Path.Length == 0 ? "" : start.Path + "/";
        foreach (DiskEntry e in start.Descendants())
        {
            cancel.ThrowIfCancellationRequested();
            seen++;
            string here = e.Path.StartsWith(prefix, System.StringComparison.Ordinal)
                ? e.Path[prefix.Length..] : e.Path;
            if (seen % 50 == 0) at(here);
            if (!names.Matches(e.Name)) continue;
            if (needle != null &&
                !(e.Type == EntryType.File && IndexOf(volume.ReadFile(e), needle) >= 0))
                continue;
            found(new SearchHit(e.IsDirectory ? here + "/" : here,
                e.Type == EntryType.File ? e.Size.ToString("N0") : "",
                e.Date?.ToString("yyyy-MM-dd HH:mm") ?? "", e));
        }
        return seen;
    }

    /// <summary>The same over a Windows folder, through .NET's
    /// enumeration (which skips no attributes and passes over what it
    /// cannot open).</summary>
    public static int Windows(string folder, NamePattern names, byte[]? needle,
        System.Action<SearchHit> found, System.Action<string> at, CancellationToken cancel)
    {
        int seen = 0;
        var options = new System.IO.EnumerationOptions
        {
            RecurseSubdirectories = true, IgnoreInaccessible = true,
            AttributesToSkip = System.IO.FileAttributes.None,
        };
        foreach (System.IO.FileSystemInfo info in new DirectoryInfo(folder)
            .EnumerateFileSystemInfos("*", options))
        {
            cancel.ThrowIfCancellationRequested();
            seen++;
            string here = System.IO.Path.GetRelativePath(folder, info.FullName);
            if (seen % 50 == 0) at(here);
            if (!names.Matches(info.Name)) continue;
            bool isDir = info is DirectoryInfo;
            if (needle != null && (isDir || !FileHolds(info.FullName, needle, cancel))) continue;
            found(new SearchHit(isDir ? here + "\\" : here,
                info is FileInfo f ? f.Length.ToString("N0") : "",
                info.LastWriteTime.ToString("yyyy-MM-dd HH:mm"), info.FullName));
        }
        return seen;
    }

    /// <summary>Whether the file holds the needle, folded, scanning it a
    /// megabyte at a time with enough kept over that a crossing holds;
    /// a file that cannot be read fails the search.</summary>
    private static bool FileHolds(string path, byte[] needle, CancellationToken cancel)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var buffer = new byte[(1 << 20) + needle.Length];
            int start = 0;
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                int n = stream.Read(buffer, start, buffer.Length - start);
                if (n == 0) return false;
                int end = start + n;
                if (IndexOf(buffer.AsSpan(0, end), needle) >= 0) return true;
                int over = System.Math.Min(needle.Length - 1, end);
                buffer.AsSpan(end - over, over).CopyTo(buffer);
                start = over;
            }
        }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException)
        {
            return false;
        }
    }
}
