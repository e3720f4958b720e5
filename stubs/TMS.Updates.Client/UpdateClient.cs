// A stand-in for the maker's update client (TMS.Updates.Client), which can't be had. It has only the
// members the program calls. The service it asks can't be had either: the form of its answer below
// is this stand-in's own. With no service to answer, a check reports the error it got.
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TMS.Updates.Client;

/// <summary>Where the service is, which product to ask about, the keys its installers are signed
/// with (by key id, each a base64 SubjectPublicKeyInfo of an ECDSA key), and the folder the client
/// keeps its downloads and its record of the last install in.</summary>
public sealed class UpdateClientOptions
{
    public string BaseUrl { get; init; } = "";
    public string Product { get; init; } = "";
    public Dictionary<string, string> PublicKeys { get; init; } = new();
    public string StateDirectory { get; init; } = "";
}

/// <summary>What a check found.</summary>
public enum UpdateCheckOutcome
{
    UpToDate,
    UpdateAvailable,
    Error,
}

/// <summary>The latest release as the service describes it: its version, its notes, whether every
/// older version must take it, where its installer is, and the installer's signature (base64, DER)
/// with the id of the key that made it.</summary>
public sealed record ReleaseInfo(string Version, string? NotesMarkdown, bool Mandatory, string InstallerUrl,
    string? KeyId, string? Signature);

/// <summary>What a check came to; <see cref="Error"/> says why it failed.</summary>
public sealed record UpdateCheckResult(UpdateCheckOutcome Outcome, ReleaseInfo? Latest, string? Error, string ServiceUrl)
{
    public bool Succeeded => Outcome != UpdateCheckOutcome.Error;
    public bool UpdateAvailable => Outcome == UpdateCheckOutcome.UpdateAvailable;
    public bool Mandatory => UpdateAvailable && Latest!.Mandatory;
}

/// <summary>How far a download is; <see cref="TotalBytes"/> is 0 when the service did not say.</summary>
public sealed record DownloadProgress(long BytesReceived, long TotalBytes)
{
    /// <summary>The part downloaded, from 0 to 1.</summary>
    public double Fraction => TotalBytes > 0 ? (double)BytesReceived / TotalBytes : 0;
}

/// <summary>An installer downloaded and found signed with one of the keys.</summary>
public sealed record DownloadedUpdate(string FilePath, string Version);

/// <summary>How the last installer started by <see cref="UpdateClient.LaunchInstaller"/> ended, as
/// Windows Installer's log tells it.</summary>
public sealed record InstallResult(string Version, bool Succeeded, bool Cancelled, int ExitCode, string? LogPath);

/// <summary>Asks the service for the product's latest release, downloads its installer, checks the
/// signature and starts it with Windows Installer.</summary>
public sealed class UpdateClient(UpdateClientOptions options)
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The file recording the installer last started, until its result has been read.</summary>
    string PendingFile => Path.Combine(options.StateDirectory, "last-install.json");

    /// <summary>The service asked.</summary>
    public string ServiceUrl => options.BaseUrl;

    /// <summary>The version running, from the program's assembly.</summary>
    public string CurrentVersion { get; } =
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0";

    /// <summary>Asks for the latest release (GET <c>{BaseUrl}/products/{Product}/latest</c>, answered
    /// with a <see cref="ReleaseInfo"/> as JSON) and compares it with <see cref="CurrentVersion"/>.</summary>
    public async Task<UpdateCheckResult> CheckAsync()
    {
        try
        {
            using var reply = await http.GetAsync(new Uri(Base, $"products/{Uri.EscapeDataString(options.Product)}/latest"));
            if (!reply.IsSuccessStatusCode)
                return Failed($"The update service answered {(int)reply.StatusCode} {reply.ReasonPhrase}.");
            var latest = await reply.Content.ReadFromJsonAsync<ReleaseInfo>(Json);
            if (latest is null || !System.Version.TryParse(latest.Version, out var offered))
                return Failed("The update service's answer names no version.");
            bool newer = System.Version.TryParse(CurrentVersion, out var running) && offered > running;
            return new UpdateCheckResult(newer ? UpdateCheckOutcome.UpdateAvailable : UpdateCheckOutcome.UpToDate, latest, null, ServiceUrl);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or UriFormatException or NotSupportedException)
        {
            return Failed(e.Message);
        }
    }

    UpdateCheckResult Failed(string error) => new(UpdateCheckOutcome.Error, null, error, ServiceUrl);

    Uri Base => new(options.BaseUrl.TrimEnd('/') + "/");

    /// <summary>Downloads the release's installer into the state folder and checks its signature; an
    /// installer that is not signed with one of the keys is deleted and refused.</summary>
    public async Task<DownloadedUpdate> DownloadAsync(ReleaseInfo release, IProgress<DownloadProgress> progress, CancellationToken cancel)
    {
        Directory.CreateDirectory(options.StateDirectory);
        var file = Path.Combine(options.StateDirectory, $"{options.Product}-{System.Version.Parse(release.Version)}.msi");
        using (var reply = await http.GetAsync(new Uri(Base, release.InstallerUrl), HttpCompletionOption.ResponseHeadersRead, cancel))
        {
            reply.EnsureSuccessStatusCode();
            long total = reply.Content.Headers.ContentLength ?? 0, received = 0;
            await using var from = await reply.Content.ReadAsStreamAsync(cancel);
            await using var to = File.Create(file);
            var buffer = new byte[81920];
            for (int n; (n = await from.ReadAsync(buffer, cancel)) > 0;)
            {
                await to.WriteAsync(buffer.AsMemory(0, n), cancel);
                received += n;
                progress.Report(new DownloadProgress(received, total));
            }
        }
        if (!SignedByKey(file, release))
        {
            File.Delete(file);
            throw new InvalidDataException("The downloaded installer is not signed with the update service's key.");
        }
        return new DownloadedUpdate(file, release.Version);
    }

    /// <summary>Whether the file's signature is the one the release names, made with a known key.</summary>
    bool SignedByKey(string file, ReleaseInfo release)
    {
        if (release.KeyId is null || release.Signature is null || !options.PublicKeys.TryGetValue(release.KeyId, out var key)) return false;
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
        using var data = File.OpenRead(file);
        try { return ecdsa.VerifyData(data, Convert.FromBase64String(release.Signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence); }
        catch (FormatException) { return false; }
    }

    /// <summary>Starts Windows Installer on the download, with a log, and records the install so
    /// that the next start can tell how it ended.</summary>
    public void LaunchInstaller(DownloadedUpdate update)
    {
        var log = Path.Combine(options.StateDirectory, $"install-{update.Version}.log");
        File.WriteAllText(PendingFile, JsonSerializer.Serialize(new Pending(update.Version, log), Json));
        var start = new ProcessStartInfo("msiexec.exe") { UseShellExecute = false };
        foreach (var argument in new[] { "/i", update.FilePath, "/passive", "/norestart", "/l*v", log }) start.ArgumentList.Add(argument);
        Process.Start(start);
    }

    /// <summary>How the last install ended, from Windows Installer's log (0 and 3010 are success, 1602
    /// a cancel); <c>null</c> when none is recorded. A log with no result (-1) counts as success only
    /// when the version running is the one installed.</summary>
    public InstallResult? GetLastInstallResult()
    {
        Pending? pending;
        try { pending = JsonSerializer.Deserialize<Pending>(File.ReadAllText(PendingFile), Json); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
        if (pending is null) return null;
        var text = File.Exists(pending.LogPath) ? File.ReadAllText(pending.LogPath).Replace("\0", "") : "";
        var status = Regex.Match(text, @"success or error status: (\d+)");
        int code = status.Success ? int.Parse(status.Groups[1].Value) : -1;
        bool succeeded = code is 0 or 3010 || code == -1 && pending.Version == CurrentVersion;
        return new InstallResult(pending.Version, succeeded, code == 1602, code, File.Exists(pending.LogPath) ? pending.LogPath : null);
    }

    /// <summary>Forgets the last install, once it has been told.</summary>
    public void ClearLastInstallResult() => File.Delete(PendingFile);

    /// <summary>The record of an installer started and not yet told.</summary>
    sealed record Pending(string Version, string LogPath);
}
