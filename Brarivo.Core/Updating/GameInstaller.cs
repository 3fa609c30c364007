/*
 * Installs a release update into a game directory by checking the manifest, creating and probing
 * the install root, and beginning an update transaction whose journal covers the rest of the run.
 * Files already complete in staging are skipped. The rest are fetched through patches where
 * possible, or in full through the download queue, while a background loop reports progress every
 * 250 ms and passes pause changes to the tracker. Once downloads finish and the game is not
 * running, the transaction commits the staged files and two verifier passes run, with any failure
 * rolling the journal back. Only then are the manifest, saved state and marker written and the
 * journal completed.
 */
using System.IO;
using Brarivo.Core.Networking;
using Brarivo.Core.Verification;
using Brarivo.Manifest;
using Microsoft.Extensions.Logging;

namespace Brarivo.Core.Updating;

public sealed class GameInstaller
{
    private readonly DownloadQueue downloads;
    private readonly FileDownloader downloader;
    private readonly InstallStateStore stateStore;
    private readonly IGameProcessGuard processGuard;
    private readonly ILogger logger;
    /// <summary>
    /// When null, every action is fetched in full, because DownloadAsync only tries a patch when a
    /// registry is set.
    /// </summary>
    private readonly IPatchApplierRegistry? patches;
    /// <summary>
    /// When null, the reporter loop never marks the tracker as paused.
    /// </summary>
    private readonly PauseGate? pause;

    public GameInstaller(
        DownloadQueue downloads,
        FileDownloader downloader,
        InstallStateStore stateStore,
        IGameProcessGuard processGuard,
        ILogger logger,
        IPatchApplierRegistry? patches = null,
        PauseGate? pause = null)
    {
        this.downloads = downloads;
        this.downloader = downloader;
        this.stateStore = stateStore;
        this.processGuard = processGuard;
        this.logger = logger;
        this.patches = patches;
        this.pause = pause;
    }

    /// <summary>Leaves this much spare space after an install.</summary>
    public const long SpaceMargin = 256L * 1024 * 1024;

    public async Task<InstalledGame> ApplyAsync(
        UpdatePlan plan,
        InstallLayout layout,
        IReleaseFileSource source,
        InstalledGame? current,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        var target = plan.Target;
        ManifestValidator.EnsureValid(target);

        Directory.CreateDirectory(layout.Root);
        EnsureWritable(layout.Root);

        // The journal begun here is what Rollback and Complete later receive; it is replaced by
        // the one Commit returns, so a rollback sees the committed state.
        var transaction = new UpdateTransaction(layout, logger);
        var journal = transaction.Begin(target.GameId, current?.Version, target);
        var staging = layout.Staging(target.ReleaseId);

        progress?.Report(new InstallProgress(InstallStage.Preparing, null, 0, 0));

        // Work out what is genuinely left. A file that is already complete
        // was fetched by a run that did not get as far as swapping it in, or
        // by the verifier restoring a file it had found wrong. Downloading it
        // again would be wasted bandwidth.
        var remaining = new List<FileAction>();
        long alreadyDownloaded = 0;
        var completed = 0;
        foreach (var action in plan.Actions)
        {
            // The length test runs first, so a file is hashed only when its size already matches;
            // a staged file counts as done only when both its size and its SHA-256 match the
            // manifest.
            var partial = SafeRelativePath.Resolve(staging, action.File.Path);
            if (File.Exists(partial) && new FileInfo(partial).Length == action.File.Size
                && FileHasher.HashesEqual(await FileHasher.HashFileAsync(partial, null, cancellationToken).ConfigureAwait(false),
                    action.File.Sha256))
            {
                // Its TransferSize is credited up front, so the tracker starts from what is
                // already on disk.
                alreadyDownloaded += action.TransferSize;
                completed++;
            }
            else
            {
                remaining.Add(action);
            }
        }

        // A resumed run only asks for the space it still needs. Bytes already
        // in the staging directory no longer have to be paid for twice.
        var neededNow = remaining.Sum(a => PartialLength(SafeRelativePath.Resolve(staging, a.File.Path)));
        var fullEstimate = remaining.Sum(a => a.File.Size + (a.File.Compression?.Size ?? 0));
        EnsureSpace(layout.Root, fullEstimate - neededNow);

        // The tracker starts from the plan's totals, with the complete files' bytes plus the
        // partial bytes already counted and the complete files already finished.
        var tracker = new TransferTracker(plan.DownloadBytes, plan.Actions.Count, alreadyDownloaded + neededNow, completed);
        // The using disposes the reporter's token source even if downloading throws. On success,
        // StopAsync waits for the loop to end, so the snapshot reported next is the last
        // Downloading report.
        using var reporter = StartReporting(tracker, progress, cancellationToken);

        await DownloadAsync(remaining, target, source, layout.Root, staging, tracker, cancellationToken).ConfigureAwait(false);
        await reporter.StopAsync().ConfigureAwait(false);
        progress?.Report(new InstallProgress(InstallStage.Downloading, tracker.Snapshot(), 0, 0));

        // The check comes after downloading, so a running game only blocks the swap and the staged
        // files stay for a retry.
        if (processGuard.IsGameRunning(layout.Root))
            throw new LauncherException(LauncherErrorKind.GameRunning, plan.Target.GameName + " is currently running.",
                "Please close the game before updating. Your download is kept and the update will finish once it closes.",
                retryable: true);

        // This is the last check of the caller's token; the verifier calls below are given
        // CancellationToken.None, so that token does not cut them short.
        cancellationToken.ThrowIfCancellationRequested();

        // Every planned file is listed, including ones skipped as already staged, because all of
        // them wait in staging for the swap.
        var changed = plan.Actions.Select(a => a.File.Path).ToList();
        try
        {
            // Each step of the commit is reported as Installing with Done and Total through
            // InlineProgress.
            journal = transaction.Commit(journal, changed, plan.Removals,
                new InlineProgress<(int Done, int Total)>(p => progress?.Report(
                    new InstallProgress(InstallStage.Installing, null, p.Done, p.Total))));

            // A cheap whole-tree check on top of the per-file check of the
            // changed files: the journal already saw every file move into place,
            // but it cannot see a file being modified afterwards.
            progress?.Report(new InstallProgress(InstallStage.Verifying, null, 0, plan.Actions.Count));
            // The full pass covers only the files this plan touched, using a copy of the target
            // whose file list is cut down to them. The quick pass then checks the whole tree.
            var full = await InstallationVerifier.VerifyAsync(target with { Files = [.. plan.Actions.Select(a => a.File)] },
                layout.Root, VerifyDepth.Full, cancellationToken: CancellationToken.None).ConfigureAwait(false);
            var quick = await InstallationVerifier.VerifyAsync(target,
                layout.Root, VerifyDepth.Quick, cancellationToken: CancellationToken.None).ConfigureAwait(false);
            if (!full.IsHealthy || !quick.IsHealthy)
                throw new LauncherException(LauncherErrorKind.VerificationFailed, "The update could not be verified after installing.",
                    "Your previous version has been restored. Try again, or run Repair.",
                    retryable: true);
        }
        catch
        {
            // Any failure in commit or verification, including the exception thrown just above,
            // restores the previous version from the journal before being rethrown.
            transaction.Rollback(journal);
            throw;
        }

        // These writes fall outside the rollback window. If one throws, the exception propagates,
        // and Complete is not called.
        await ManifestSerializer.WriteFileAsync(layout.ManifestPath, target).ConfigureAwait(false);

        // InstallationId is kept from the current install, or a new 32-hex-digit GUID is made.
        // LastVerified is refreshed only when the plan carried a verification. PreviousVersion
        // records the old version only when it changes: going from 1.2 to 1.3 stores 1.2, while
        // reinstalling 1.3 over 1.3 keeps the stored value.
        var installed = new InstalledGame
        {
            GameId = target.GameId,
            Version = target.Version,
            ReleaseId = target.ReleaseId,
            InstallPath = layout.Root,
            Channel = target.Channel,
            InstallationId = current?.InstallationId ?? Guid.NewGuid().ToString("N"),
            InstalledAt = DateTimeOffset.UtcNow,
            LastVerified = plan.Verification is not null ? DateTimeOffset.UtcNow : current?.LastVerified,
            PreviousVersion = current?.Version != target.Version ? current?.Version : current?.PreviousVersion,
            PrerequisitesRun = current?.PrerequisitesRun ?? [],
        };
        stateStore.Save(installed);
        InstallStateStore.WriteMarker(layout, installed);

        // Completing the journal last means an exception in any earlier step leaves the journal
        // uncompleted.
        transaction.Complete(journal);
        progress?.Report(new InstallProgress(InstallStage.Done, null, 0, 0));
        logger.LogInformation("{Game} {Version} installed at {Path}", target.GameId, target.Version, layout.Root);
        return installed;
    }

    private async Task DownloadAsync(
        IReadOnlyList<FileAction> actions,
        GameManifest target,
        IReleaseFileSource source,
        string root,
        string staging,
        TransferTracker tracker,
        CancellationToken cancellationToken)
    {
        // Patch attempts run one after another before any full download. Patches that fail fall
        // back to full requests, which are handed to the queue in one batch.
        var full = new List<DownloadRequest>();
        foreach (var action in actions)
        {
            if (action.Kind == FileActionKind.ApplyPatch && patches is not null)
            {
                var applied = await TryPatchAsync(action, target, source, root, staging, tracker, cancellationToken).ConfigureAwait(false);
                if (applied)
                    continue;
                logger.LogWarning("Patch for {Path} failed; downloading the full file", action.File.Path);
            }

            full.Add(FullRequest(action.File, target, source, staging));
        }

        await downloads.RunAsync(full, tracker, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// For a compressed file, the download is checked against the compressed size and hash, and the
    /// Final fields carry the decompressed size and hash. Otherwise the Final fields stay null.
    /// </summary>
    private static DownloadRequest FullRequest(ManifestFile file, GameManifest target, IReleaseFileSource source, string staging) => new()
    {
        Url = source.FileUrl(target, file.Path),
        Destination = SafeRelativePath.Resolve(staging, file.Path),
        DisplayPath = file.Path,
        ExpectedSize = file.Compression?.Size ?? file.Size,
        ExpectedSha256 = file.Compression?.Sha256 ?? file.Sha256,
        FinalSize = file.Compression is not null ? file.Size : null,
        FinalSha256 = file.Compression is not null ? file.Sha256 : null,
        Authenticate = source.RequiresAuthentication,
    };

    private async Task<bool> TryPatchAsync(
        FileAction action,
        GameManifest target,
        IReleaseFileSource source,
        string root,
        string staging,
        TransferTracker tracker,
        CancellationToken cancellationToken)
    {
        // The patch lands under staging/.patches with a .patch suffix. The result is written
        // beside the staged path as .patched and is moved into place only after its size and hash
        // match.
        var patch = action.Patch!;
        var patchFile = SafeRelativePath.Resolve(Path.Combine(staging, ".patches"), patch.Path) + ".patch";
        var output = SafeRelativePath.Resolve(staging, action.File.Path);
        long transferred = 0;
        tracker.FileStarted(action.File.Path);

        try
        {
            // transferred counts patch bytes as they arrive, so the tracker can be corrected
            // whichever way the patch ends.
            await downloader.DownloadAsync(new DownloadRequest
            {
                Url = source.PatchUrl(target, patch),
                Destination = patchFile,
                DisplayPath = patch.PatchUrl,
                ExpectedSize = patch.PatchSize,
                ExpectedSha256 = patch.PatchHash,
                Authenticate = source.RequiresAuthentication,
            }, n => { transferred += n; tracker.AddBytes(n); }, cancellationToken).ConfigureAwait(false);

            var installedCopy = SafeRelativePath.Resolve(root, action.File.Path);
            // The patch is applied to the copy currently installed under root, not to anything in
            // staging.
            await patches!.Get(patch.Format).ApplyAsync(installedCopy, patchFile, output + ".patched", cancellationToken).ConfigureAwait(false);

            var digest = await FileHasher.HashFileAsync(output + ".patched", null, cancellationToken).ConfigureAwait(false);
            if (new FileInfo(output + ".patched").Length != action.File.Size ||
                !FileHasher.HashesEqual(digest, action.File.Sha256))
                throw new DownloadVerificationException("Patched file does not match the manifest.");

            File.Move(output + ".patched", output, overwrite: true);

            // Reconcile what was counted up with the real cost of this file:
            // the full size, minus the patch that already counted in.
            tracker.AddBytes(action.TransferSize - transferred);
            tracker.FileFinished(action.File.Path, completed: true);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning("Patch failed for {Path}: {Error}", action.File.Path, ex.Message);
            tracker.AddBytes(-transferred);
            tracker.FileFinished(action.File.Path, completed: false);
            TryDelete(output + ".patched");
            return false;
        }
        finally
        {
            // The patch file is removed whether the patch worked, failed or was cancelled.
            TryDelete(patchFile);
        }
    }

    /// <summary>
    /// Returns the length of the downloader's part file for a staged path, or 0 when there is none.
    /// </summary>
    private static long PartialLength(string staged)
    {
        var partial = FileDownloader.PartPath(staged);
        return File.Exists(partial) ? new FileInfo(partial).Length : 0;
    }

    /// <summary>
    /// Confirms there is enough room for this installation before a byte is downloaded.
    /// </summary>
    public static void EnsureSpace(string root, long requiredBytes)
    {
        // The drive comes from the root of the full path. Math.Max clamps a negative request to
        // zero, so the margin is still required.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!);
        var needed = Math.Max(0, requiredBytes) + SpaceMargin;
        if (drive.AvailableFreeSpace < needed)
            throw LauncherException.DiskFull(needed, drive.AvailableFreeSpace);
    }

    private static void EnsureWritable(string root)
    {
        // A uniquely named empty file is written and deleted to show the root accepts writes.
        // Access and IO errors become an access-denied launcher error.
        var probe = Path.Combine(root, ".brarivo-write-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            throw LauncherException.AccessDenied(root, ex);
        }
    }

    /// <summary>
    /// Only IOException is swallowed, so other exceptions, such as UnauthorizedAccessException,
    /// still propagate.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// The loop runs on the thread pool, reports a snapshot every 250 ms, and tells the tracker
    /// about pause only when the state flips. It ends when the linked source is cancelled by
    /// StopAsync, Dispose or the caller's token; Task.Run gets CancellationToken.None so the task
    /// always starts.
    /// </summary>
    private Reporter StartReporting(TransferTracker tracker, IProgress<InstallProgress>? progress, CancellationToken cancellationToken)
    {
        var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var task = Task.Run(async () =>
        {
            var wasPaused = false;
            while (!stop.IsCancellationRequested)
            {
                var paused = pause?.IsPaused == true;
                if (paused != wasPaused)
                {
                    tracker.SetPaused(paused);
                    wasPaused = paused;
                }

                progress?.Report(new InstallProgress(InstallStage.Downloading, tracker.Snapshot(), 0, 0));
                try
                {
                    await Task.Delay(250, stop.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }, CancellationToken.None);

        return new Reporter(stop, task);
    }

    /// <summary>
    /// Calls the delegate directly on the reporting thread, unlike Progress&lt;T&gt;, which posts
    /// to a captured context.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    private sealed class Reporter(CancellationTokenSource stop, Task task) : IDisposable
    {
        /// <summary>
        /// StopAsync cancels the loop and waits for it to end, while Dispose only cancels and
        /// disposes without waiting.
        /// </summary>
        public async Task StopAsync()
        {
            stop.Cancel();
            await task.ConfigureAwait(false);
        }

        public void Dispose()
        {
            stop.Cancel();
            stop.Dispose();
        }
    }
}
