using System.Diagnostics;
using Brarivo.Core.Api;
using Brarivo.Core.Networking;
using Brarivo.Manifest;
using Microsoft.Extensions.Logging;

namespace Brarivo.Core.SelfUpdate;

public sealed record StagedLauncherUpdate(LauncherRelease Release, string PackagePath);

public sealed record LauncherUpdateCheck(
    LauncherRelease? AvailableUpdate,
    bool HasPublishedRelease,
    string? PublishedVersion);

/// <summary>
/// Checks for, downloads and applies launcher updates.
/// The launcher cannot overwrite VelneTia.exe (it is running from inside the install
/// directory), so applying an update is always a hand-off: the launcher copies Updater.*
/// out of the install directory and starts it, then exits. The updater waits for the launcher
/// to go away, swaps the files, and relaunches.
/// No launcher is ever downloaded without a published release.
/// </summary>
public sealed class LauncherSelfUpdater
{
    public const string LauncherExe = "VelneTia.exe";
    public const string UpdaterName = "Updater";

    private readonly LauncherApiClient _api;
    private readonly FileDownloader _downloader;
    private readonly string _updatesDir;
    private readonly string _installDirectory;
    private readonly SemVersion _currentVersion;
    private readonly ILogger _log;

    public LauncherSelfUpdater(
        LauncherApiClient api,
        FileDownloader downloader,
        string updatesDirectory,
        string installDirectory,
        SemVersion currentVersion,
        ILogger logger)
    {
        _api = api;
        _downloader = downloader;
        _updatesDir = updatesDirectory;
        _installDirectory = installDirectory;
        _currentVersion = currentVersion;
        _log = logger;
    }

    /// <summary>The address that reports the latest launcher release on a channel.</summary>
    public Uri LatestCheckUrl(string channel) => _api.LauncherLatestUri(channel);

    public async Task<LauncherUpdateCheck> CheckAsync(string channel, CancellationToken cancellationToken)
    {
        var release = await _api.GetLauncherReleaseAsync(channel, cancellationToken)
            .ConfigureAwait(false);

        if (release is null)
        {
            // No release at all. This is kept apart from being up to date with a published
            // release.
            return new LauncherUpdateCheck(null, false, null);
        }

        // An unparsable version is an error, not "no update".
        if (!SemVersion.TryParse(release.Version, out var remote))
        {
            throw new LauncherException(LauncherErrorKind.InvalidManifest,
                "The launcher update information is invalid.",
                "Please try again later.", retryable: true);
        }

        // Equal or older versions are never offered, so this path cannot downgrade.
        if (remote <= _currentVersion)
        {
            _log.LogInformation("Launcher is up to date ({Current}; server {Remote} on {Channel})",
                _currentVersion, remote, release.Channel ?? channel);
            return new LauncherUpdateCheck(null, true, release.Version);
        }

        _log.LogInformation("Launcher update available: {Current} -> {Version}",
            _currentVersion, remote);
        return new LauncherUpdateCheck(release, true, release.Version);
    }

    public async Task<StagedLauncherUpdate> DownloadAsync(LauncherRelease release,
        IProgress<TransferSnapshot>? progress, CancellationToken cancellationToken)
    {
        // The folder is named with the normalised version so CleanUp can parse it back. Parse
        // throws on a version CheckAsync would have rejected.
        var dir = Path.Combine(_updatesDir, SemVersion.Parse(release.Version).ToString());
        var package = Path.Combine(dir, "package.zip");

        var tracker = new TransferTracker(release.Size, totalFiles: 1, alreadyCompletedBytes: 0, alreadyCompletedFiles: 0);
        tracker.FileStarted("launcher");

        await _downloader.DownloadAsync(new DownloadRequest
        {
            Url = new Uri(release.Url),
            Destination = package,
            DisplayPath = "launcher " + release.Version,
            ExpectedSize = release.Size,
            ExpectedSha256 = release.Sha256,
            // The release bucket is public; the API key is for our server and must not be
            // handed to a third host.
            Authenticate = false,
        }, n =>
        {
            tracker.AddBytes(n);
            // A snapshot is reported for every chunk the downloader passes on.
            progress?.Report(tracker.Snapshot());
        }, cancellationToken).ConfigureAwait(false);

        tracker.FileFinished("launcher", true);
        progress?.Report(tracker.Snapshot());
        return new StagedLauncherUpdate(release, package);
    }

    /// <summary>
    /// Starts the updater detached and returns its process. The caller should exit promptly.
    /// The package is pre-staged in the updates folder — the updater gets a path and a hash,
    /// never a URL to fetch from.
    /// </summary>
    public Process HandOff(StagedLauncherUpdate update, string logFile, bool waitForThisProcess = true)
    {
        // The updater is copied out of the install directory. If it stayed there, its own file
        // lock would hold up the cleanup of the very install it is running from.
        var stage = Path.Combine(Path.GetTempPath(), "BrarivoUpdater-" + Guid.NewGuid().ToString("N"));
        // A fresh folder for each hand-off, so File.Copy below never meets an existing file.
        Directory.CreateDirectory(stage);

        var copied = 0;
        // Every file named Updater with any extension is copied, not just the executable.
        foreach (var file in Directory.EnumerateFiles(_installDirectory, UpdaterName + ".*"))
        {
            File.Copy(file, Path.Combine(stage, Path.GetFileName(file)));
            copied++;
        }

        var exe = Path.Combine(stage, UpdaterName + ".exe");
        if (copied == 0 || !File.Exists(exe))
        {
            throw new LauncherException(LauncherErrorKind.Unknown,
                "The launcher updater is missing.",
                "Reinstall the launcher from the website.");
        }

        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = stage,
        };
        // The package hash travels with the path, so the updater can check the package itself.
        foreach (var arg in new[]
        {
            "--install-dir", _installDirectory,
            "--package", update.PackagePath,
            "--sha256", update.Release.Sha256,
            "--launcher", LauncherExe,
            "--log", logFile,
        })
        {
            psi.ArgumentList.Add(arg);
        }
        // Without --pid the updater has no process to wait for. The caller must then be gone some
        // other way.
        if (waitForThisProcess)
        {
            psi.ArgumentList.Add("--pid");
            psi.ArgumentList.Add(Environment.ProcessId.ToString());
        }

        _log.LogInformation("Handing over to the updater for launcher {Version}", update.Release.Version);
        return Process.Start(psi) ?? throw new LauncherException(LauncherErrorKind.Unknown,
            "The launcher updater could not start.", "Try again.", retryable: true);
    }

    /// <summary>Removes package folders for versions already installed.</summary>
    public void CleanUp()
    {
        if (!Directory.Exists(_updatesDir))
        {
            return;
        }

        // Only folders whose names parse as versions at or below the current one are removed.
        // Newer and unparsable folders stay.
        foreach (var dir in Directory.EnumerateDirectories(_updatesDir))
        {
            if (SemVersion.TryParse(Path.GetFileName(dir), out var version)
                && version <= _currentVersion)
            {
                // A folder that is still locked is left for a later run.
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
