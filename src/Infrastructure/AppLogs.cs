using System.IO;

namespace MediaAnalyzer.Infrastructure;

/// <summary>The log files, kept in <see cref="AppPaths.LogDirectory"/>.</summary>
public static class AppLogs
{
    /// <summary>Every log file begins with this.</summary>
    public const string FilePrefix = "mediaanalyzer-";

    /// <summary>The log files from before today, oldest first.</summary>
    public static List<FileInfo> OldFiles()
    {
        var directory = new DirectoryInfo(AppPaths.LogDirectory);
        if (!directory.Exists) return [];
        var today = $"{FilePrefix}{DateTime.Now:yyyyMMdd}.log";
        return directory.GetFiles($"{FilePrefix}*.log")
            .Where(f => !f.Name.Equals(today, StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.Name).ToList();
    }

    /// <summary>Deletes the old log files, logging any exception. Returns the number deleted and the number kept.</summary>
    public static (int Deleted, int Kept) DeleteOld()
    {
        int deleted = 0, kept = 0;
        foreach (var file in OldFiles())
        {
            try
            {
                file.Delete();
                deleted++;
            }
            catch (Exception e)
            {
                // The file cannot be deleted, so say so in the log.
                Serilog.Log.Information("Log {File} not deleted: {Reason}", file.Name, e.Message);
                kept++;
            }
        }
        return (deleted, kept);
    }

    /// <summary>How big a log is, in bytes up to giga.</summary>
    public static string Describe(long bytes) =>
        bytes switch
        {
            < 1024L => $"{bytes} bytes",
            < 1024L * 1024 => $"{bytes / 1024.0:0.#} KB",
            < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
            _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
        };
}
