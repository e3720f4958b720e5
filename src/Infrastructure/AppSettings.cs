namespace MediaAnalyzer.Infrastructure;

/// <summary>
/// What the user has chosen and the app remembers between runs.
/// </summary>
public sealed class AppSettings
{
    /// <summary>The folder last used, empty when none has been used yet.</summary>
    public string LastFolder { get; set; } = "";

    /// <summary>The Windows folder, empty when none has been set yet.</summary>
    public string WindowsFolder { get; set; } = "";

    /// <summary>Whether the app checks for updates by itself, on by default.</summary>
    public bool AutoUpdate { get; set; } = true;

    /// <summary>When the service was last asked, UTC, to decide whether a day has gone by.</summary>
    public DateTime LastUpdateCheck { get; set; }

    /// <summary>The VICE folder, empty until the user sets it.</summary>
    public string ViceFolder { get; set; } = "";

    /// <summary>The WinUAE program, empty until the user sets it.</summary>
    public string WinUaeProgram { get; set; } = "";

    /// <summary>The WinUAE configuration, empty until the user sets it.</summary>
    public string WinUaeConfiguration { get; set; } = "";

    /// <summary>The colour scheme last chosen.</summary>
    public ColorScheme ColorScheme { get; set; }
}
