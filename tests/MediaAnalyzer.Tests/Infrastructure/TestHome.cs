using System.Runtime.CompilerServices;

namespace MediaAnalyzer.Tests.Infrastructure;

/// <summary>
/// Points the program's own folder, <c>AppPaths.Root</c>, at a new temporary folder before any test reads
/// it: on Linux, .NET finds the local application data folder through XDG_DATA_HOME.
/// </summary>
static class TestHome
{
    [ModuleInitializer]
    internal static void Start() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("home").FullName);
}
