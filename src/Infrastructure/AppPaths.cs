using System.IO;

namespace MediaAnalyzer.Infrastructure;

/// <summary>
/// Where the app keeps its files: its settings, its list of recently opened files, its window
/// position, its logs and its plug-ins' files.
/// </summary>
public static class AppPaths
{
    /// <summary>The name of the folder under <c>%LOCALAPPDATA%</c>.</summary>
    public const string ProductName = "SOLVONIAMediaAnalyzer";

    /// <summary>The folder holding the files: <c>%LOCALAPPDATA%\SOLVONIAMediaAnalyzer</c>.</summary>
    public static string Root { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLVONIAMediaAnalyzer");

    /// <summary>Where the app's own log files go.</summary>
    public static string LogDirectory => Path.Combine(Root, "logs");

    /// <summary>The settings file.</summary>
    public static string SettingsFile => Path.Combine(Root, "settings.json");

    /// <summary>The file listing the recently opened files.</summary>
    public static string RecentFile => Path.Combine(Root, "recent.json");

    /// <summary>The file remembering where the window was, and how big it was, last time.</summary>
    public static string WindowPlacementFile => Path.Combine(Root, "window.json");

    /// <summary>The folder holding the plug-ins' files.</summary>
    public static string PluginDirectory => Path.Combine(Root, "plugins");

    /// <summary>The folder the xvs plug-in keeps its files in.</summary>
    public static string XvsPluginFolder => Path.Combine(PluginDirectory, "xvs");

    /// <summary>The xvs plug-in's library file.</summary>
    public static string XvsLibraryFile => Path.Combine(XvsPluginFolder, "xvs.library");

    /// <summary>The folder the ADF workshop's support files are kept in.</summary>
    public static string AdfWorkshopFolder => Path.Combine(PluginDirectory, "adf-workshop");

    /// <summary>The folder holding the Commodore 64 ROMs.</summary>
    public static string C64RomFolder => Path.Combine(PluginDirectory, "c64");

    /// <summary>Where the Commodore 64 KERNAL ROM is read from.</summary>
    public static string KernalFile => Path.Combine(C64RomFolder, "kernal.bin");

    /// <summary>Where the Commodore 64 BASIC ROM is read from.</summary>
    public static string BasicFile => Path.Combine(C64RomFolder, "basic.bin");

    /// <summary>Where converted dat files are kept.</summary>
    public static string DatDirectory => Path.Combine(Root, "dats");

    /// <summary>Creates the folders that do not exist yet.</summary>
    public static void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(LogDirectory);
    }
}
