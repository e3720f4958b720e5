using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MediaAnalyzer.Analysis;
using MediaAnalyzer.Dialogs;
using MediaAnalyzer.Emulation.C64;
using MediaAnalyzer.Emulators;
using MediaAnalyzer.Infrastructure;
using MediaAnalyzer.KnownDumps;
using Serilog;

namespace MediaAnalyzer;

public partial class App : Application
{
    public static AppSettings Settings { get; private set; } = new();

    public static bool Started { get; private set; }

    public static VirusChecker Viruses => viruses ??= new VirusChecker(AppPaths.XvsLibraryFile, AppPaths.AdfWorkshopFolder);

    private static VirusChecker? viruses;

    /// <summary>Call this to rebuild the scanner when the X-VS library changes.</summary>
    public static void VirusSourcesChanged() => viruses = null;

    public static C64Roms Roms
    {
        get
        {
            // the ROM files are walked a little into memory when they're used the next time
            // rather than when we start (which is not worth it if you aren't analysing C64 files)
            if (!romsRead)
            {
                roms = C64Roms.Load(AppPaths.KernalFile, AppPaths.BasicFile);
                romsRead = true;
            }
            return roms;
        }
    }

    /// <summary>Call this to read the ROM files again the next time we need them, eg when they change.</summary>
    public static void RomsChanged() => romsRead = false;

    private static C64Roms? roms;
    private static bool romsRead;

    public static DatLibrary Dats => dats ??= DatLibrary.Load(AppPaths.DatDirectory);

    /// <summary>Call this to read the dat files again the next time we need them.</summary>
    public static void DatsChanged() => dats = null;

    private static DatLibrary? dats;

    /// <summary>
    /// Put the settings as we have them on the disc, eg when one happens that we do not want to lose if
    /// someone kills this process. (And not from the shutdown, that might have been what killed us.)
    /// </summary>
    public static void SaveSettings()
    {
        if (Started) SettingsStore.Save(Settings);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        Started = true;
        AppPaths.EnsureCreated();

        // the log: a file a day, shared with other running copies, with a limit on its size and on how many we keep
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(AppPaths.LogDirectory, "mediaanalyzer-.log"),
                rollingInterval: RollingInterval.Day, fileSizeLimitBytes: 1 << 30, shared: true,
                retainedFileCountLimit: 14,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        Settings = SettingsStore.Load();

        // before any dialogs or windows are shown, so that even they use the colour scheme
        ColorSchemes.FollowEveryWindow();
        ColorSchemes.Apply(Settings.ColorScheme);
        Log.Information("SOLVONIA Media Analyzer {Version} starting", AppVersion.Current);

        // the temporary copies of things that were sent to the emulator from here do not need keeping
        Task.Run(SendToEmulator.ClearCopies);

        base.OnStartup(e);

        // checking for an update once the application is idle, so that it is not in the way of showing the window
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(AppUpdates.OnStartup));

        // being the application for some file types: the file arrives as the first argument
        if (e.Args.Length > 0)
        {
            Log.Information("Opening {Path} from the command line", string.Join(' ', e.Args));
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (MainWindow is MainWindow main) main.OpenPath(e.Args[0]);
            }));
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("SOLVONIA Media Analyzer exiting with code {Code}", e.ApplicationExitCode);
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Fatal(e.Exception, "Unhandled exception on the dispatcher thread");

        try { MessageDialog.Show(null, "SOLVONIA Media Analyzer", "Something went wrong", "It has been logged.\n\n" + e.Exception.Message); }
        catch (Exception fail) { Log.Error(fail, "The message about it could not be shown"); }
        e.Handled = true;
    }

    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        Log.Fatal(e.ExceptionObject as Exception, "Unhandled exception on a background thread");
        Log.CloseAndFlush();
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Unobserved task exception");
        e.SetObserved();
    }
}
