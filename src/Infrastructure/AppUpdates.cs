using System.IO;
using System.Windows;
using MediaAnalyzer.Dialogs;
using TMS.Updates.Client;

namespace MediaAnalyzer.Infrastructure;

/// <summary>
/// Asks the update service for a newer version and installs one, through
/// <see cref="UpdateClient"/>, which downloads the signed installer and checks it and starts it.
/// Installing closes the app, then starts the new version. Checked at most once a day from a
/// start, the setting turning that off.
/// </summary>
public static class AppUpdates
{
    const string Product = "solvonia-diskanalyzer";
    const string DisplayName = "SOLVONIA Media Analyzer";

    /// <summary>The service.</summary>
    const string ServiceUrl = "https://updates.example";

    /// <summary>
    /// Each key the service signs with, the public half here.
    /// </summary>
    static readonly Dictionary<string, string> PublicKeys = new()
    {
        ["2026-01"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEjyBAb+lNw+AzdzWv89jl5ATNx4mt1myLI1j/kTxpcxquzNbbKxaIV193CGe/StFZx1fJJ38Ng1IhPVZTrJrPcw==",
    };

    static UpdateClient? client;

    /// <summary>The update client, made on first use.</summary>
    static UpdateClient Client => client ??= new UpdateClient(new UpdateClientOptions
    {
        BaseUrl = ServiceUrl,
        Product = Product,
        PublicKeys = PublicKeys,
        StateDirectory = Path.Combine(AppPaths.Root, "updates"),
    });

    /// <summary>Tells the last install what happened, and once the check is due, asks in the background after a day.</summary>
    public static void OnStartup()
    {
        if (Client is not { } updates) return;
        if (updates.GetLastInstallResult() is { } result)
        {
            updates.ClearLastInstallResult();
            if (result.Succeeded) Serilog.Log.Information("Updated to {Version}", result.Version);
            else if (result.Cancelled) Serilog.Log.Information("The update to {Version} was cancelled", result.Version);
            else
            {
                Serilog.Log.Warning("The update to {Version} failed with exit code {Code}; installer log: {LogPath}", result.Version, result.ExitCode, result.LogPath);
                MessageDialog.Show(Application.Current.MainWindow, DisplayName, $"The update to {result.Version} did not install",
                    $"Windows Installer stopped with error {result.ExitCode}.{(result.LogPath == null ? "" : $"\n\nIts log: {result.LogPath}")}");
            }
        }
        if (App.Settings.AutoUpdate && DateTime.UtcNow - App.Settings.LastUpdateCheck > TimeSpan.FromHours(24))
            _ = QuietCheckAsync();
    }

    /// <summary>Checks now, saying so when the answer is that the version is the latest.</summary>
    public static async Task CheckNowAsync(Window owner)
    {
        if (Client is not { } updates)
        {
            MessageDialog.Show(owner, "Check for updates", "This build does not check for updates", "Only a build made by the installer script checks.");
            return;
        }
        UpdateCheckResult result;
        try { result = await updates.CheckAsync(); }
        catch (Exception e) when (e is not OperationCanceledException) { result = new UpdateCheckResult(UpdateCheckOutcome.Error, null, e.Message, updates.ServiceUrl); }
        if (!result.Succeeded)
        {
            Serilog.Log.Information("Update check failed: {Error}", result.Error);
            MessageDialog.Show(owner, "Check for updates", "Could not check for updates", result.Error ?? "");
            return;
        }
        Checked();
        if (result.UpdateAvailable) await OfferAsync(owner, result);
        else MessageDialog.Show(owner, "Check for updates", $"{DisplayName} {updates.CurrentVersion} is the latest version", "");
    }

    /// <summary>The startup check, with nobody waiting for an answer to wait for.</summary>
    static async Task QuietCheckAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(10)); // not while the app is still opening
        try
        {
            var result = await Client.CheckAsync();
            if (!result.Succeeded)
            {
                Serilog.Log.Information("Update check failed: {Error}", result.Error);
                return;
            }
            Checked();
            if (result.UpdateAvailable && Application.Current.MainWindow is { IsLoaded: true } owner) await OfferAsync(owner, result);
        }
        catch (Exception e)
        {
            Serilog.Log.Information(e, "Update check failed");
        }
    }

    /// <summary>Remembers when the service last answered a check.</summary>
    static void Checked()
    {
        App.Settings.LastUpdateCheck = DateTime.UtcNow;
        App.SaveSettings();
    }

    /// <summary>Asks before downloading, then closes the app and starts the installer.</summary>
    static async Task OfferAsync(Window owner, UpdateCheckResult result)
    {
        var updates = Client;
        var latest = result.Latest!;
        var notes = string.IsNullOrWhiteSpace(latest.NotesMarkdown) ? "" : latest.NotesMarkdown.Trim() + "\n\n";
        var mandatory = result.Mandatory ? "This update is required: this version is no longer supported.\n\n" : "";
        if (MessageDialog.Ask(owner, "Update available", $"{DisplayName} {latest.Version} is available",
                $"You have {updates.CurrentVersion}.\n\n{notes}{mandatory}Installing closes {DisplayName}. Windows asks for permission, and it starts again afterwards.",
                "Install", cancel: "Not now") != 0) return;

        DownloadedUpdate? update = null;
        var dialog = ProgressDialog.Determinate(owner, "Downloading the update", async (progress, token) =>
            update = await updates.DownloadAsync(latest, new Progress<DownloadProgress>(p =>
            {
                progress.Report(new ProgressReport($"{p.BytesReceived / 1048576.0:0.0} of {p.TotalBytes / 1048576.0:0.0} MB", p.Fraction * 100));
            }), token));
        dialog.ShowDialog();
        if (dialog.WasCancelled) return;
        if (dialog.Error != null || update == null)
        {
            Serilog.Log.Warning(dialog.Error, "The update could not be downloaded");
            MessageDialog.Show(owner, "Update", "The update could not be downloaded", dialog.Error?.Message ?? "");
            return;
        }

        var main = Application.Current.MainWindow;
        main?.Close();
        if (main is { IsVisible: true }) return; // closing was declined
        Serilog.Log.Information("Installing {Version} from {Path}", latest.Version, update.FilePath);
        updates.LaunchInstaller(update);
        Application.Current.Shutdown();
    }
}
