/*
 * Saves settings and the recent list through the program's stores and reads them back. The files
 * lie under the folder that TestHome's module initializer set in XDG_DATA_HOME.
 */
using MediaAnalyzer.Infrastructure;

namespace MediaAnalyzer.Tests.Infrastructure;

public sealed class StoreTests
{
    [Fact]
    public void Settings_are_read_back_as_saved_and_a_damaged_file_gives_the_defaults()
    {
        var saved = new AppSettings
        {
            LastFolder = "/disks", AutoUpdate = false, ViceFolder = "/vice", ColorScheme = ColorScheme.Dark,
            LastUpdateCheck = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc),
        };
        SettingsStore.Save(saved);
        // Shows that the settings file lies in the temporary home, not the user's.
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, AppPaths.SettingsFile);
        Assert.Equivalent(saved, SettingsStore.Load());

        // A truncated JSON file makes Load fall back to new AppSettings().
        File.WriteAllText(AppPaths.SettingsFile, """{ "LastFolder": """);
        Assert.Equivalent(new AppSettings(), SettingsStore.Load());
    }

    [Fact]
    public void The_recent_list_has_the_latest_first_without_repeats()
    {
        foreach (var path in new[] { "/gone/a.adf", "/b.adf", "/GONE/A.ADF" })
            RecentItems.Add(path);
        // Paths are compared without regard to case: "/GONE/A.ADF" takes the place of
        // "/gone/a.adf" and moves to the front.
        Assert.Equal(["/GONE/A.ADF", "/b.adf"], RecentItems.Load());

        // Adding Kept new paths pushes every earlier one out.
        for (int i = 0; i < RecentItems.Kept; i++)
            RecentItems.Add($"/{i}.adf");
        Assert.Equal(Enumerable.Range(0, RecentItems.Kept).Reverse().Select(i => $"/{i}.adf"), RecentItems.Load());
    }
}
