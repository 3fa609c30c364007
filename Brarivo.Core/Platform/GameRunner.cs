/*
 * Starts the manifest's game executable only after its on-disk copy matches the manifest entry's
 * size (and, when asked, its SHA-256), is not a reparse point, and nothing from the install
 * directory is already running. After a successful start, an unawaited watcher waits for the
 * started process to exit, then polls every two seconds until no process runs from the install
 * directory; only then does it clear IsRunning and raise Exited. RunPrerequisiteAsync hashes a
 * prerequisite and starts it through the shell, requesting elevation on Windows, then returns its
 * exit code. OwnerWindow is static and shared by every instance.
 */
using Brarivo.Manifest;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO;

namespace Brarivo.Core.Platform;

/// <summary>
/// The logger records each start and each final exit.
/// </summary>
public sealed class GameRunner(ILogger logger)
{
    /// <summary>
    /// Becomes true after a successful launch and false only when the watcher finishes.
    /// </summary>
    public bool IsRunning { get; private set; }
    /// Parent window for the error dialog shown when an elevated prerequisite
    /// installer cannot be started.
    public static IntPtr OwnerWindow { get; set; }
    /// <summary>
    /// Raised from the watcher after ConfigureAwait(false), so handlers may run on a different
    /// thread from the one that called LaunchAsync.
    /// </summary>
    public event EventHandler? Exited;

    public async Task<Process> LaunchAsync(
        GameManifest manifest,
        string installRoot,
        IEnumerable<string> extraArguments,
        bool verifyHash,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        // Single throws unless exactly one manifest file matches the executable path, compared
        // ordinally, so letter case must match.
        var entry = manifest.Files.Single(f => string.Equals(f.Path, manifest.Executable, StringComparison.Ordinal));
        var exe = SafeRelativePath.Resolve(installRoot, manifest.Executable);

        var info = new FileInfo(exe);
        // Missing files, size mismatches and reparse points (such as symbolic links) all fail here
        // without any hashing.
        if (!info.Exists || info.Length != entry.Size || (info.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new LauncherException(LauncherErrorKind.VerificationFailed, "The game files are incomplete.",
                "Run Repair to restore them.", retryable: true);

        // The hash check reads the whole executable, so it runs only when verifyHash is set.
        if (verifyHash && !FileHasher.HashesEqual(
            await FileHasher.HashFileAsync(exe, cancellationToken: cancellationToken).ConfigureAwait(false),
            entry.Sha256))
        {
            throw new LauncherException(LauncherErrorKind.VerificationFailed,
                "The game executable has been modified or damaged.", "Run Repair to restore it.", retryable: true);
        }

        // A second copy is not started while anything from this install is running.
        if (GameProcessGuard.FindRunning(installRoot).Count > 0)
            throw new LauncherException(LauncherErrorKind.GameRunning, $"{manifest.GameName} is already running.",
                "Switch to the game window.");

        // UseShellExecute must be false for the Environment entries below to be applied.
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
        };
        // Manifest arguments come before caller arguments, each passed as a separate argument.
        foreach (var argument in manifest.LaunchArguments.Concat(extraArguments))
            start.ArgumentList.Add(argument);
        // Supplied variables override inherited ones of the same name; a null dictionary leaves
        // the environment unchanged.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
            start.Environment[name] = value;

        var process = Process.Start(start)
            ?? throw new LauncherException(LauncherErrorKind.Unknown, "The game could not be started.",
                "Try again, or run Repair.", retryable: true);

        logger.LogInformation("Started {Exe} (pid {Pid})", manifest.Executable, process.Id);
        IsRunning = true;
        // The watcher is not awaited, so LaunchAsync returns as soon as the process has started.
        _ = WatchAsync(process, installRoot);
        return process;
    }

    private async Task WatchAsync(Process process, string installRoot)
    {
        try
        {
            await process.WaitForExitAsync().ConfigureAwait(false);

            // The bootstrap may leave other processes running from the install
            // directory; the game counts as running until none remain.
            while (GameProcessGuard.FindRunning(installRoot).Count > 0)
                await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);

            // The logged exit code belongs to the started bootstrap, not to any process still
            // running after it.
            logger.LogInformation("Game exited (bootstrap exit code {Code})", process.ExitCode);
        }
        finally
        {
            // Running this in finally means IsRunning is cleared and Exited is raised even if the
            // polling throws.
            process.Dispose();
            IsRunning = false;
            Exited?.Invoke(this, EventArgs.Empty);
        }
    }

    public static async Task<int> RunPrerequisiteAsync(GameManifest manifest, Prerequisite prerequisite,
        string installRoot, CancellationToken cancellationToken)
    {
        // The same single-entry rule as for the executable applies to the prerequisite's path.
        var entry = manifest.Files.Single(f => string.Equals(f.Path, prerequisite.Path, StringComparison.Ordinal));
        var path = SafeRelativePath.Resolve(installRoot, prerequisite.Path);

        // This check is the last line before elevation.
        if (!FileHasher.HashesEqual(
            await FileHasher.HashFileAsync(path, cancellationToken: cancellationToken).ConfigureAwait(false),
            entry.Sha256))
        {
            throw new LauncherException(LauncherErrorKind.VerificationFailed,
                "A required component failed verification.", "Run Repair and try again.", retryable: true);
        }

        // A Verb is used only with shell execution; on Windows "runas" asks for elevation, and the
        // error dialog is shown only when an owner window has been set.
        var start = new ProcessStartInfo(path)
        {
            UseShellExecute = true,
            Verb = OperatingSystem.IsWindows() ? "runas" : "", // elevation is a Windows verb; elsewhere there is only "open"
            WorkingDirectory = Path.GetDirectoryName(path)!,
            ErrorDialog = OwnerWindow != 0,
            ErrorDialogParentHandle = OwnerWindow,
        };
        foreach (var argument in prerequisite.Arguments)
            start.ArgumentList.Add(argument);

        using var process = Process.Start(start)
            ?? throw new LauncherException(LauncherErrorKind.Unknown,
                "A required component could not be installed.", "Try again.", retryable: true);

        // Cancellation stops the wait but does not end the started installer.
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        return process.ExitCode;
    }
}
