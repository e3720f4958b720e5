namespace MediaAnalyzer.Disks;

/// <summary>
/// A hard drive file as it is now: its full path, length and last write time, so that what was
/// found on it is not taken for the file once it has changed.
/// </summary>
public readonly record struct DriveKey(string Path, long Length, DateTime Written)
{
    /// <summary>The key of the file at the path; an IOException where it is not there.</summary>
    public static DriveKey Of(string path)
    {
        FileInfo file = new(System.IO.Path.GetFullPath(path));
        return new DriveKey(file.FullName, file.Length, file.LastWriteTimeUtc);
    }
}
