using System.ComponentModel;
using Brarivo.Core.Api;
using Brarivo.Core.Auth;
using Brarivo.Core.Configuration;
using Brarivo.Core.Platform;
using Brarivo.Core.Updating;
using Brarivo.Core.Verification;
using Brarivo.Manifest;
using Microsoft.Extensions.Logging;

namespace Brarivo.Core;

/// <summary>
/// The launcher's engine. Knows nothing about screens — everything a screen or the headless
/// client needs: status, installing, verifying, repairing, updating and launching.
///
/// One instance serves one installation on this machine.
/// </summary>
public sealed class GameService
{
    private readonly LauncherConfig config;
    private readonly LauncherApiClient api;
    private readonly InstallStateStore states;
    private readonly GameInstaller installer;
    private readonly GameRunner runner;
    private readonly SemVersion launcherVersion;
    private readonly ILogger logger;

    /// <summary>How long a prerequisite may keep the launch waiting before the game opens anyway.</summary>
    public static TimeSpan PrerequisiteTimeout { get; set; } = TimeSpan.FromMinutes(3);

    public GameService(LauncherConfig config, LauncherApiClient api, InstallStateStore states,
        GameInstaller installer, GameRunner runner, SemVersion launcherVersion, ILogger logger)
    {
        this.config = config;
        this.api = api;
        this.states = states;
        this.installer = installer;
        this.runner = runner;
        this.launcherVersion = launcherVersion;
        this.logger = logger;
    }

    public string GameId => config.GameId;

    public Task<GameStatus> RefreshAsync(string channel, CancellationToken cancellationToken) =>
        RefreshAsync([channel], cancellationToken, null);

    /// <summary>
    /// Determines what the launcher should show at startup: whether a game is installed,
    /// whether an update is available, maintenance, required launcher updates, and an
    /// interrupted update to roll back. The caller renders the returned
    /// <see cref="GameStatus"/>.
    /// </summary>
    /// <param name="channels">
    /// Every channel the player may receive, in any order. Every one of them is asked and
    /// one release is picked from what they return.
    /// </param>
    /// <param name="preferredChannel">
    /// The one the player is playing on, when there is one; passed to ChannelReleasePicker.
    /// </param>
    public async Task<GameStatus> RefreshAsync(IReadOnlyList<string> channels,
        CancellationToken cancellationToken, string? preferredChannel = null)
    {
        var selected = ReleaseChannels.Normalize(channels);
        var installed = states.Load(config.GameId);

        // Always recover: a crash mid-update must not leave the real folder missing.
        var recovery = RecoveryResult.Nothing;
        if (installed is not null)
        {
            var layout = new InstallLayout(installed.InstallPath);
            // Runs before the running-game check, and its result travels in every status returned
            // below.
            recovery = new UpdateTransaction(layout, logger).Recover();
            if (recovery == RecoveryResult.RolledBack)
            {
                logger.LogWarning("An interrupted update was rolled back on startup");
            }
        }

        // A running game is reported as playing.
        if (runner.IsRunning)
        {
            // Returned before any server contact, so no release is fetched while the game runs.
            return new GameStatus(GameState.Playing, installed, null, false, null, recovery);
        }

        ServerStatus? server = null;
        try
        {
            // Only these kinds are swallowed; any other failure propagates. A null server later
            // prevents the "nothing released" answer.
            server = await api.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (LauncherException ex) when (ex.Kind is LauncherErrorKind.Offline
            or LauncherErrorKind.Network or LauncherErrorKind.ServerUnavailable)
        {
            logger.LogInformation("Update server unreachable: {Reason}", ex.Title);
        }

        var minimum = server?.MinimumLauncherVersion;
        // A minimum that does not parse is ignored rather than blocking.
        if (minimum is not null && SemVersion.TryParse(minimum, out var needed) && launcherVersion < needed)
        {
            return new GameStatus(GameState.LauncherUpdateRequired, installed, null, false,
                "A launcher update is required.", recovery);
        }

        // An installed game stays Ready during maintenance so it can still be played.
        if (server is { IsMaintenance: true })
        {
            return new GameStatus(
                installed is null ? GameState.Maintenance : GameState.Ready,
                installed,
                null,
                false,
                server.Message ?? "The update server is under maintenance.",
                recovery);
        }

        // Ask EVERY selected channel — in any order.
        var found = new List<ReleaseInfo>();
        var anyFromCache = false;
        var anyLive = false;
        var account = AccountProblem.None;
        var comingSoon = false;
        var emptyChannels = 0;

        {
            foreach (var channel in selected)
            {
                try
                {
                    var fetched = await api.GetReleaseAsync(channel, cancellationToken).ConfigureAwait(false);
                    found.Add(fetched.Value);
                    if (fetched.FromCache) anyFromCache = true; else anyLive = true;
                }
                catch (LauncherException ex) when (ex.Kind is LauncherErrorKind.NotSignedIn
                    or LauncherErrorKind.NoLicense)
                {
                    account = ex.Kind == LauncherErrorKind.NoLicense
                        ? AccountProblem.NoLicense : AccountProblem.SignInRequired;
                    logger.LogInformation("Release check needs the player's account: {Reason}", ex.Title);
                    // The remaining channels are not asked. Releases already found are dropped,
                    // because the account branch returns before they are used.
                    break; // the answer is the same on every channel
                }
                catch (LauncherException ex) when (ex.Kind == LauncherErrorKind.NotFound
                    && ex.ServerCode == LauncherException.NotReleasedCode)
                {
                    // No break: other channels may still have a release. This filter must stay
                    // above the plain NotFound one, because the first matching catch wins and both
                    // are 404s.
                    comingSoon = true;
                    logger.LogInformation("{Game} is not released yet", config.GameId);
                }
                catch (LauncherException ex) when (ex.Kind == LauncherErrorKind.NotFound)
                {
                    // Only plain 404s count. A coming-soon answer or a network failure leaves this
                    // below selected.Count, which blocks the NoRelease answer below.
                    emptyChannels++;
                    logger.LogInformation("Nothing is published on the {Channel} channel", channel);
                }
                catch (LauncherException ex) when (ex.Kind is LauncherErrorKind.Offline
                    or LauncherErrorKind.Network)
                {
                    // One channel being unreachable must not hide the others.
                    logger.LogInformation("Release check failed on {Channel}: {Reason}", channel, ex.Title);
                }
            }
        }

        // An account problem wins even over releases already found.
        if (account != AccountProblem.None)
        {
            var message = account == AccountProblem.NoLicense
                ? "This account does not own DEAD AIR."
                : "Sign in to check for updates.";
            return new GameStatus(installed is null ? GameState.NotInstalled : GameState.Ready,
                installed, null, false, message, recovery, account);
        }

        // The studio has not pressed the button yet. Not an error, not the same as
        // "no releases".
        //
        // Checked BEFORE the "nothing published" answer, because the server answers
        // both with a 404 and the only thing that tells them apart is the code.
        if (found.Count == 0 && comingSoon)
        {
            return new GameStatus(installed is null ? GameState.ComingSoon : GameState.Ready,
                installed, null, false,
                "DEAD AIR is releasing soon. You'll be able to install it here on release day.",
                recovery);
        }

        // Only say "nothing has been released" when the server actually answered and every
        // selected channel came back empty. A network failure must not reset the status to
        // "Check for updates", which would hide whether the installed version works.
        if (found.Count == 0 && server is not null && emptyChannels == selected.Count)
        {
            var label = selected.Count == 1 ? selected[0] : "selected channels";
            var message = selected.Count == 1
                ? $"Nothing has been released on the {selected[0]} channel yet. Choose another channel in Settings."
                : "Nothing has been released on the selected channels yet. Choose another channel in Settings.";
            logger.LogInformation("Nothing published on {Label}", label);
            return new GameStatus(installed is null ? GameState.NoRelease : GameState.Ready,
                installed, null, false, message, recovery);
        }

        // Null when found is empty.
        ReleaseInfo? latestRelease = ChannelReleasePicker.Select(found, preferredChannel);
        // Sorted by position in ReleaseChannels.All, so the second known channel gets 1 and an
        // unknown channel gets 99 and goes last. OrderBy is stable, so ties keep the order they
        // were fetched in.
        var channelReleases = found
            .OrderBy(r =>
            {
                var index = 0;
                foreach (var known in ReleaseChannels.All)
                {
                    if (known == r.Channel)
                    {
                        return index;
                    }
                    index++;
                }
                return 99;
            })
            .ToList();
        // Offline when nothing was found, or when every answer came from the cache. One cached and
        // one live answer is not offline.
        var offline = latestRelease is null || (anyFromCache && !anyLive);

        // Only live answers enforce this; a cached release's minimum never blocks.
        if (latestRelease is not null && anyLive &&
            SemVersion.Parse(latestRelease.MinimumLauncherVersion) > launcherVersion)
        {
            return new GameStatus(GameState.LauncherUpdateRequired, installed, latestRelease, false,
                "This update needs a newer launcher.", recovery, ChannelReleases: channelReleases);
        }

        if (installed is null)
        {
            return new GameStatus(GameState.NotInstalled, null, latestRelease, offline,
                offline ? "Connect to the internet to install." : null, recovery,
                ChannelReleases: channelReleases);
        }

        // Ready even with no release found: the installed copy stays playable.
        if (latestRelease is null || offline)
        {
            return new GameStatus(GameState.Ready, installed, latestRelease, true,
                "Offline — playing the installed version.", recovery, ChannelReleases: channelReleases);
        }

        // Compares release ids, not versions, so any different release counts as an update.
        var update = latestRelease.ReleaseId != installed.ReleaseId;
        return new GameStatus(update ? GameState.UpdateAvailable : GameState.Ready, installed,
            latestRelease, false, null, recovery, ChannelReleases: channelReleases);
    }

    /// <summary>
    /// The manifest of <paramref name="release"/>, kept for the release asked about last.
    /// Refuses a manifest that needs a newer launcher.
    /// </summary>
    public async Task<GameManifest> GetManifestAsync(ReleaseInfo release, CancellationToken cancellationToken)
    {
        // Only the last manifest is kept. It passed the launcher-version check before being
        // stored, because a rejected one throws before the assignment below.
        if (_latestManifest?.ReleaseId == release.ReleaseId)
        {
            return _latestManifest;
        }

        var manifest = await api.GetManifestAsync(release, cancellationToken).ConfigureAwait(false);
        if (SemVersion.Parse(manifest.MinimumLauncherVersion) > launcherVersion)
        {
            throw new LauncherException(LauncherErrorKind.LauncherTooOld,
                "This update needs a newer launcher.", "Restart the launcher to update it.");
        }

        return _latestManifest = manifest;
    }

    private GameManifest? _latestManifest;

    /// <summary>Installs or updates the installation at <paramref name="installPath"/>.</summary>
    public async Task<InstalledGame> InstallAsync(ReleaseInfo release, string installPath,
        VerifyDepth depth, IProgress<InstallProgress>? progress, IProgress<VerifyProgress>? verifyProgress,
        CancellationToken cancellationToken)
    {
        var manifest = await GetManifestAsync(release, cancellationToken).ConfigureAwait(false);
        var layout = new InstallLayout(installPath);

        var current = states.Load(config.GameId);
        // Compared with SamePath, so case and a trailing separator do not make a new record.
        if (current is not null && !SamePath(current.InstallPath, layout.Root))
        {
            current = null; // installing somewhere else: this one becomes another record
        }

        // May be null for a fresh folder; the planner works from whatever this folder holds.
        var installedManifest = await layout.ReadInstalledManifestAsync(cancellationToken).ConfigureAwait(false);
        var plan = await UpdatePlanner.PlanAsync(manifest, layout.Root, installedManifest, depth,
            cancellationToken: cancellationToken, progress: verifyProgress).ConfigureAwait(false);

        logger.LogInformation("Plan for {Version}: {Files} files ({Bytes} bytes), {Removals} removals",
            manifest.Version, plan.Actions.Count, plan.DownloadBytes, plan.Removals.Count);

        // A null current record makes the installer treat this as a new installation.
        return await installer.ApplyAsync(plan, layout, api.FileSource(manifest), current, progress,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Checks the installed files against the record.</summary>
    public async Task<VerificationReport> VerifyAsync(IProgress<VerifyProgress>? progress,
        CancellationToken cancellationToken)
    {
        var installed = states.Load(config.GameId) ?? throw NotInstalled();
        var layout = new InstallLayout(installed.InstallPath);
        var manifest = await layout.ReadInstalledManifestAsync(cancellationToken).ConfigureAwait(false)
            ?? throw new LauncherException(LauncherErrorKind.VerificationFailed,
            "The installation record is missing.", "Run Repair while online.", retryable: true);

        var report = await InstallationVerifier.VerifyAsync(manifest, layout.Root, VerifyDepth.Full,
            progress, cancellationToken).ConfigureAwait(false);
        if (report.IsHealthy)
        {
            // LastVerified moves only on a healthy report.
            states.Save(installed with { LastVerified = DateTimeOffset.UtcNow });
        }

        return report;
    }

    /// <summary>Marks an existing installation (found in another location) as installed, verifying it.</summary>
    public Task<InstalledGame> ImportAsync(InstallCandidate candidate, ReleaseInfo release,
        IProgress<InstallProgress>? progress, IProgress<VerifyProgress>? verifyProgress,
        CancellationToken cancellationToken)
    {
        // Candidates that need moving go through MoveAndImportAsync instead.
        if (candidate.NeedsMove)
        {
            throw new LauncherException(LauncherErrorKind.AccessDenied,
                "This installation is in a protected folder.",
                "Choose a new location (for example C:\\Games) and the launcher will move the game there.",
                retryable: false);
        }

        return InstallAsync(release, candidate.Path, VerifyDepth.Full, progress, verifyProgress,
            cancellationToken);
    }

    /// <summary>
    /// Copies the files of an existing installation into a new location and verifies them
    /// there, converging whatever the copies discover. Nothing at the source is modified.
    /// </summary>
    public async Task<InstalledGame> MoveAndImportAsync(InstallCandidate candidate, string destination,
        ReleaseInfo release, IProgress<InstallProgress>? progress, IProgress<VerifyProgress>? verifyProgress,
        CancellationToken cancellationToken)
    {
        var manifest = await GetManifestAsync(release, cancellationToken).ConfigureAwait(false);
        Directory.CreateDirectory(destination);

        // Only files present at the source are copied and counted for space. InstallAsync's full
        // check then fetches the rest.
        var present = manifest.Files.Where(f => File.Exists(SafeRelativePath.Resolve(candidate.Path, f.Path)))
            .ToList();
        GameInstaller.EnsureSpace(destination, present.Sum(f => f.Size));

        for (var index = 0; index < present.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = present[index];
            var source = SafeRelativePath.Resolve(candidate.Path, file.Path);
            var target = SafeRelativePath.Resolve(destination, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Overwriting lets a repeated move into the same folder replace partial copies.
            File.Copy(source, target, overwrite: true);
            progress?.Report(new InstallProgress(InstallStage.Preparing, null, index + 1, present.Count));
        }

        return await InstallAsync(release, destination, VerifyDepth.Full, progress, verifyProgress,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Moves the installation to another folder: copy, verify, switch records, remove the old copy.</summary>
    public async Task<InstalledGame> RelocateAsync(string destination, ReleaseInfo release,
        IProgress<InstallProgress>? progress, IProgress<VerifyProgress>? verifyProgress,
        CancellationToken cancellationToken)
    {
        var current = states.Load(config.GameId) ?? throw NotInstalled();
        // Made full before comparison and before it reaches InstallAsync.
        destination = Path.GetFullPath(destination);

        // Same folder: reinstall in place, and nothing is removed.
        if (SamePath(current.InstallPath, destination))
        {
            return await InstallAsync(release, destination, VerifyDepth.Full, progress, verifyProgress,
                cancellationToken).ConfigureAwait(false);
        }

        // Checks both this runner and any process started from the old folder.
        if (runner.IsRunning || GameProcessGuard.FindRunning(current.InstallPath).Count > 0)
        {
            throw new LauncherException(LauncherErrorKind.GameRunning,
                "The game is running.", "Close the game before moving it.");
        }

        // If Inspect finds nothing, the candidate is built from the stored record.
        var candidate = ExistingInstalls.Inspect(current.InstallPath, InstallSource.Launcher, current.Version,
                "DeadAir.exe")
            ?? new InstallCandidate(current.InstallPath, InstallSource.Launcher, current.Version,
                ExistingInstalls.IsWritable(current.InstallPath), true);

        // InstallAsync sees a path other than the recorded one and passes no current record.
        var result = await MoveAndImportAsync(candidate, destination, release, progress, verifyProgress,
            cancellationToken).ConfigureAwait(false);

        // Remove the old copy only after the new one verified — at worst we keep both,
        // which is recoverable; never remove first.
        try
        {
            // Reads the old folder's own manifest, so only its manifest files go.
            await RemoveInstallFilesAsync(candidate.Path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access failures are swallowed; the move itself already succeeded.
            logger.LogWarning(ex, "Moved to {Destination} but could not fully remove the old folder at {Old}",
                destination, candidate.Path);
        }

        return result;
    }

    /// <summary>Launches the installed game.</summary>
    public async Task PlayAsync(LauncherSettings settings, CancellationToken cancellationToken,
        IProgress<PlayStage>? stage = null, string? accountHandoff = null)
    {
        var installed = states.Load(config.GameId) ?? throw NotInstalled();
        var layout = new InstallLayout(installed.InstallPath);

        // The signature on the installed manifest is what makes the file checks below meaningful.
        var manifest = await layout.ReadInstalledManifestAsync(cancellationToken).ConfigureAwait(false);
        if (manifest is null)
        {
            throw new LauncherException(LauncherErrorKind.VerificationFailed,
                "The installation record is missing.", "Run Repair while online.", retryable: true);
        }
        // The signature is checked first; the integrity check below trusts this manifest's hashes.
        if (!ManifestSigner.Verify(manifest, config.TrustedKeys))
        {
            logger.LogWarning("Play blocked: installed manifest signature is missing or invalid");
            throw new LauncherException(LauncherErrorKind.VerificationFailed,
                "The game install manifest failed verification.",
                "The install record looks tampered with. Click Verify / repair files, or reinstall.",
                retryable: true);
        }

        // Integrity depth, not Full, keeps the pre-launch check shorter.
        if (settings.VerifyBeforeLaunch)
        {
            var report = await InstallationVerifier.VerifyAsync(manifest, layout.Root,
                VerifyDepth.Integrity, cancellationToken: cancellationToken).ConfigureAwait(false);
            if (!report.IsHealthy)
            {
                logger.LogWarning("Play blocked: {Missing} missing, {Corrupted} corrupted (integrity check)",
                    report.Missing.Count, report.Corrupted.Count);
                throw new LauncherException(LauncherErrorKind.VerificationFailed,
                    "Game files were modified or are damaged.",
                    $"{report.Missing.Count + report.Corrupted.Count} file(s) failed the integrity check. Click Verify / repair files to restore them.",
                    retryable: true);
            }

            // Reassigned and not just saved, so the prerequisite step below saves from this
            // record; otherwise its `with` copy would write back the old LastVerified.
            states.Save(installed = installed with { LastVerified = DateTimeOffset.UtcNow });
        }

        // Prerequisites run after verification and before the game starts.
        await RunPrerequisitesAsync(installed, manifest, layout, stage, cancellationToken)
            .ConfigureAwait(false);

        stage?.Report(PlayStage.Starting);
        // The game gets the account through its environment rather than its command line:
        // anything on the command line shows up in Task Manager, crash dumps and the log.
        Dictionary<string, string>? environment = accountHandoff is null
            ? null
            : new Dictionary<string, string> { [AuthSession.GameHandoffVariable] = accountHandoff };
        await runner.LaunchAsync(manifest, layout.Root, [], verifyHash: false, environment: environment, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the manifest's missing prerequisites and records them done.
    ///
    /// The installed record's list of prerequisites already run keeps a repeat from running
    /// them again.
    ///
    /// A prerequisite not finishing within PrerequisiteTimeout does not hold the launch.
    /// </summary>
    public async Task EnsurePrerequisitesAsync(IProgress<PlayStage>? stage,
        CancellationToken cancellationToken)
    {
        var installed = states.Load(config.GameId) ?? throw NotInstalled();
        var layout = new InstallLayout(installed.InstallPath);
        var manifest = await layout.ReadInstalledManifestAsync(cancellationToken).ConfigureAwait(false);
        if (manifest is not null)
        {
            await RunPrerequisitesAsync(installed, manifest, layout, stage, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private async Task RunPrerequisitesAsync(InstalledGame installed, GameManifest manifest,
        InstallLayout layout, IProgress<PlayStage>? stage, CancellationToken cancellationToken)
    {
        // Keyed by the installer file's SHA-256, compared ordinally, so a prerequisite whose file
        // changes runs again.
        var done = installed.PrerequisitesRun.ToHashSet(StringComparer.Ordinal);
        var ran = new List<string>();

        foreach (var prerequisite in manifest.Prerequisites)
        {
            // Single throws unless exactly one manifest file has this path.
            var hash = manifest.Files.Single(f => f.Path == prerequisite.Path).Sha256;
            if (done.Contains(hash))
            {
                continue;
            }

            // The Visual C++ runtime this prerequisite installs may already be on the machine.
            if (VcRuntime.SatisfiesUnrealPrerequisites(prerequisite.Path))
            {
                logger.LogInformation(
                    "Skipping {Path}: the Visual C++ runtime it installs is already present",
                    prerequisite.Path);
                ran.Add(hash);
                continue;
            }

            logger.LogInformation("Running prerequisite {Path}", prerequisite.Path);
            stage?.Report(PlayStage.Prerequisites);

            // Fires on the caller's cancellation or on the timeout. The catch filter below tells
            // the two apart.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cancel.CancelAfter(PrerequisiteTimeout);

            try
            {
                var exitCode = await GameRunner.RunPrerequisiteAsync(manifest, prerequisite, layout.Root,
                    cancel.Token).ConfigureAwait(false);
                logger.LogInformation("Prerequisite exited with {Code}", exitCode);

                // 3010: installed, the installer wants a reboot before the game runs.
                if (exitCode is 0 or 1638 or 3010)
                {
                    ran.Add(hash);
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                logger.LogWarning("Prerequisite elevation was declined");
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                logger.LogWarning("Prerequisite {Path} still running after {Timeout}; starting the game anyway",
                    prerequisite.Path, PrerequisiteTimeout);
                // A timed-out prerequisite counts as done and is not retried.
                ran.Add(hash);
            }
        }

        if (ran.Count > 0)
        {
            // Distinct keeps the list free of duplicates if the same hash is added twice.
            states.Save(
                installed with
                {
                    PrerequisitesRun = installed.PrerequisitesRun.Concat(ran).Distinct().ToList()
                });
        }
    }

    /// <summary>Removes the installed game, its record and everything the launcher created for it.</summary>
    public async Task UninstallAsync(CancellationToken cancellationToken)
    {
        var installed = states.Load(config.GameId) ?? throw NotInstalled();
        var layout = new InstallLayout(installed.InstallPath);

        if (runner.IsRunning || GameProcessGuard.FindRunning(layout.Root).Count > 0)
        {
            throw new LauncherException(LauncherErrorKind.GameRunning,
                "The game is running.", "Close the game before uninstalling.");
        }

        // Files go before the record, so if removal throws, the record stays and uninstall can be
        // retried.
        await RemoveInstallFilesAsync(layout.Root, cancellationToken).ConfigureAwait(false);
        states.Remove(config.GameId);
        logger.LogInformation("Uninstalled {Game} from {Path}", config.GameId, layout.Root);
    }

    /// <summary>
    /// Removes the launcher-owned parts of an installation. Files not in the manifest stay;
    /// folders that are now empty are removed too.
    /// </summary>
    private async Task RemoveInstallFilesAsync(string installRoot, CancellationToken cancellationToken)
    {
        var layout = new InstallLayout(installRoot);
        var manifest = await layout.ReadInstalledManifestAsync(cancellationToken).ConfigureAwait(false);
        // Without a manifest, no game files are deleted, only the meta folder and an empty root.
        if (manifest is not null)
        {
            foreach (var file in manifest.Files)
            {
                var path = SafeRelativePath.Resolve(layout.Root, file.Path);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }

            // Remove any folder left empty by manifest-file deletion, deepest first — but
            // never anything with content.
            if (Directory.Exists(layout.Root))
            {
                // A child path is always longer than its parent, so "Root/a/b" is tried before
                // "Root/a". OrderByDescending buffers the whole list before any deletion.
                foreach (var directory in Directory
                    .EnumerateDirectories(layout.Root, "*", SearchOption.AllDirectories)
                    .OrderByDescending(d => d.Length))
                {
                    if (!Directory.EnumerateFileSystemEntries(directory).Any())
                    {
                        Directory.Delete(directory);
                    }
                }
            }
        }

        // Removed whole, whether or not a manifest was read.
        if (Directory.Exists(layout.MetaDirectory))
        {
            Directory.Delete(layout.MetaDirectory, recursive: true);
        }

        // Player files outside the manifest keep the root in place.
        if (Directory.Exists(layout.Root) && !Directory.EnumerateFileSystemEntries(layout.Root).Any())
        {
            Directory.Delete(layout.Root);
        }
    }

    private static LauncherException NotInstalled() =>
        new(LauncherErrorKind.Unknown, "The game is not installed.", "Click Install to download it.");

    /// <summary>
    /// Trailing separators are trimmed and case is ignored, so "C:\Games\" equals "c:\games".
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
}
