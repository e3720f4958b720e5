using System.IO;
using System.Text.Json;

namespace MediaAnalyzer.Infrastructure;

/// <summary>
/// Keeps the <see cref="AppSettings"/> from one run to the next, as JSON in <see cref="AppPaths.SettingsFile"/>.
/// </summary>
public static class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>The settings as they were last saved: the defaults when there is no file yet, or one that
    /// does not read.</summary>
    public static AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), Options) ?? new AppSettings();
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return new AppSettings();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Serilog.Log.Warning("The settings could not be read, so the defaults are used: {Reason}", e.Message);
            return new AppSettings();
        }
    }

    /// <summary>Writes the settings, logging rather than throwing when they cannot be written.</summary>
    public static void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(settings, Options));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Serilog.Log.Warning("The settings could not be saved: {Reason}", e.Message);
        }
    }
}
