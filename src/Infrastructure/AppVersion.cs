using System.Reflection;

namespace MediaAnalyzer.Infrastructure;

/// <summary>The version the app is, from the entry assembly.</summary>
public static class AppVersion
{
    /// <summary>The version, like <c>9.7</c>.</summary>
    public static string Current { get; } = GetVersion();

    static string GetVersion() =>
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] // a build adds "+{abbreviated commit}"; keep `9.7`
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)
        ?? "unknown";
}
