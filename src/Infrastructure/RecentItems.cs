using System.IO;
using System.Text.Json;

namespace MediaAnalyzer.Infrastructure;

/// <summary>
/// The images and folders opened lately, the most recent first, kept in <see cref="AppPaths.RecentFile"/>.
/// One that has since gone stays on the list: it is reported when it is chosen, not pruned silently.
/// </summary>
public static class RecentItems
{
    /// <summary>How many are kept.</summary>
    public const int Kept = 10;

    /// <summary>The list, the most recent first; empty when there is no file yet, or one that does not read.</summary>
    public static IReadOnlyList<string> Load()
    {
        try
        {
            return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(AppPaths.RecentFile)) ?? [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    /// <summary>Puts a path at the top of the list, taking it from further down when it was there already.</summary>
    public static void Add(string path)
    {
        List<string> list = [path, .. Load().Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)).Take(Kept - 1)];
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(AppPaths.RecentFile, JsonSerializer.Serialize(list));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning("The recent list could not be saved: {Reason}", e.Message);
        }
    }
}
