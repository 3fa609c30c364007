/*
 * Applies a staged update to the live game folder as a transaction recorded in an on-disk journal,
 * the only state shared between runs. The expected order is Begin, then Commit, then Complete,
 * with Rollback when Commit fails. Begin writes a Staging journal, Commit rewrites it as
 * Committing with every planned file operation before moving anything, and Complete marks it
 * Committed before cleaning up. On the next start, Recover reads whatever journal is left and
 * rolls back, finishes cleanup, or reports an interrupted download according to its phase.
 */
using System.IO;
using System.Text.Json;
using Brarivo.Manifest;
using Microsoft.Extensions.Logging;

namespace Brarivo.Core.Updating;

/// <summary>
/// The all-or-nothing apply phase of an update.
/// Journal → backup → commit → rollback, so a crash, a locked file or a full disk never
/// leaves the game half new, half old — and a failed update is silently undone on the
/// next launch rather than left for the user to pick apart.
/// </summary>
public sealed class UpdateTransaction
{
    /// <summary>
    /// The same options are used for reading and writing, so property names round-trip between
    /// runs.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        { WriteIndented = true };

    private readonly InstallLayout _layout;
    private readonly ILogger _log;

    public UpdateTransaction(InstallLayout layout, ILogger logger)
    {
        _layout = layout;
        _log = logger;
    }

    /// <summary>
    /// Returns null both when there is no journal and when its JSON cannot be parsed, so Recover
    /// treats a corrupt journal like none; only JsonException is caught, so other read errors reach
    /// the caller.
    /// </summary>
    public TransactionJournal? ReadJournal()
    {
        if (!File.Exists(_layout.JournalPath))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<TransactionJournal>(
                File.ReadAllText(_layout.JournalPath), Json);
        }
        catch (JsonException ex)
        {
            _log.LogWarning("Unreadable update journal: {Error}", ex.Message);
            return null;
        }
    }

    public void WriteJournal(TransactionJournal journal)
    {
        Directory.CreateDirectory(_layout.MetaDirectory);
        AtomicFile.WriteAllText(_layout.JournalPath, JsonSerializer.Serialize(journal, Json));
    }

    public void DeleteJournal()
    {
        if (File.Exists(_layout.JournalPath))
        {
            File.Delete(_layout.JournalPath);
        }
    }

    public TransactionJournal Begin(string gameId, string? fromVersion, GameManifest target)
    {
        var current = ReadJournal();
        // A Committing journal may describe files already half moved; writing a new journal would
        // lose the operation list needed to undo them, so Recover must run first.
        if (current is { Phase: TransactionPhase.Committing })
        {
            throw new InvalidOperationException(
                "An interrupted update must be recovered first.");
        }

        // A download interrupted before commit is still useful: same release resumes,
        // a different one means the staged files are no longer the ones we want.
        var journal = current is { Phase: TransactionPhase.Staging or TransactionPhase.RolledBack }
            && current.ReleaseId == target.ReleaseId
                ? current with
                {
                    Phase = TransactionPhase.Staging,
                    Ops = Array.Empty<JournalOp>(),
                }
                : new TransactionJournal
                {
                    TransactionId = Guid.NewGuid().ToString("N"),
                    GameId = gameId,
                    FromVersion = fromVersion,
                    ToVersion = target.Version,
                    ReleaseId = target.ReleaseId,
                    Phase = TransactionPhase.Staging,
                    StartedAt = DateTimeOffset.UtcNow,
                };

        // For example, a Staging journal for release A with target B yields a new journal with a
        // new TransactionId and A's staging is deleted; with target A, the old journal is kept
        // with its ops cleared, so its staged files are reused.
        if (current is not null && current.ReleaseId != target.ReleaseId)
        {
            TryDeleteDirectory(_layout.Staging(current.ReleaseId));
        }

        // Backups from any earlier transaction are dropped, since the new Staging journal no
        // longer lists operations that refer to them.
        TryDeleteDirectory(_layout.BackupRoot);
        WriteJournal(journal);
        return journal;
    }

    /// <summary>
    /// Moves every staged file over its live counterpart. Each move is recorded first so
    /// recovery can undo exactly what happened and nothing else.
    /// </summary>
    public TransactionJournal Commit(TransactionJournal journal,
        IReadOnlyList<string> stagedPaths, IReadOnlyList<string> removals,
        IProgress<(int Done, int Total)>? progress = null)
    {
        // The kind is fixed from the live folder as it is now: staged ["a.dll", "new.pak"] with
        // only a.dll present, plus removal ["old.pak"], gives Replace a.dll, Add new.pak, Remove
        // old.pak.
        var ops = stagedPaths
            .Select(p => new JournalOp(p, File.Exists(SafeRelativePath.Resolve(_layout.Root, p))
                ? JournalOpKind.Replace
                : JournalOpKind.Add))
            .Concat(removals.Select(p => new JournalOp(p, JournalOpKind.Remove)))
            .ToList();

        journal = journal with { Phase = TransactionPhase.Committing, Ops = ops };
        // The full operation list is saved before the first move, so after a crash at any point
        // the journal covers every move made; Rollback checks each file, so operations not yet
        // reached are skipped harmlessly.
        WriteJournal(journal);

        _log.LogInformation("Committing {Count} file operations for {Release}",
            ops.Count, journal.ReleaseId);

        var staging = _layout.Staging(journal.ReleaseId);
        var backups = _layout.Backup(journal.TransactionId);

        for (var i = 0; i < ops.Count; i++)
        {
            var op = ops[i];
            var live = SafeRelativePath.Resolve(_layout.Root, op.Path);
            var fresh = SafeRelativePath.Resolve(staging, op.Path);
            var backup = SafeRelativePath.Resolve(backups, op.Path);

            switch (op.Kind)
            {
                case JournalOpKind.Replace:
                    // The old file is moved to backup first, so if the second move fails Rollback
                    // can still restore it.
                    Move(live, backup);
                    Move(fresh, live);
                    break;
                case JournalOpKind.Add:
                    Move(fresh, live);
                    break;
                case JournalOpKind.Remove:
                    Move(live, backup);
                    break;
            }

            // Reports Done from 1 up to Total, once per finished operation.
            progress?.Report((i + 1, ops.Count));
        }

        return journal;
    }

    public void Complete(TransactionJournal journal)
    {
        // Committed is written before any deletion, so a crash during cleanup makes Recover call
        // Complete again rather than roll back files that are already correct.
        WriteJournal(journal with { Phase = TransactionPhase.Committed });
        TryDeleteDirectory(_layout.Staging(journal.ReleaseId));
        TryDeleteDirectory(_layout.BackupRoot);
        DeleteJournal();
        _log.LogInformation("Update {Release} committed", journal.ReleaseId);
    }

    /// <summary>Reverses a commit that did not finish, newest operation first.</summary>
    public void Rollback(TransactionJournal journal)
    {
        _log.LogWarning("Rolling back update {Release}", journal.ReleaseId);

        var staging = _layout.Staging(journal.ReleaseId);
        var backups = _layout.Backup(journal.TransactionId);

        // Operations are undone newest first, and each case checks what actually exists, so a
        // partial commit or a repeated rollback is handled.
        foreach (var op in journal.Ops.Reverse())
        {
            var live = SafeRelativePath.Resolve(_layout.Root, op.Path);
            var fresh = SafeRelativePath.Resolve(staging, op.Path);
            var backup = SafeRelativePath.Resolve(backups, op.Path);

            switch (op.Kind)
            {
                case JournalOpKind.Replace:
                    // Without a backup the live file was never moved aside, so this operation did
                    // not start and there is nothing to undo.
                    if (File.Exists(backup))
                    {
                        if (File.Exists(live))
                        {
                            // The new version made it across; put the old one back. Keep the new
                            // file too, so a re-run does not have to download it again.
                            if (File.Exists(fresh))
                            {
                                File.Delete(live);
                            }
                            else
                            {
                                Move(live, fresh);
                            }
                        }
                        Move(backup, live);
                    }
                    break;

                case JournalOpKind.Add:
                    // The added file is moved back to staging only when staging has no copy of its
                    // own.
                    if (File.Exists(live) && !File.Exists(fresh))
                    {
                        Move(live, fresh);
                    }
                    break;

                case JournalOpKind.Remove:
                    if (File.Exists(backup))
                    {
                        if (File.Exists(live))
                        {
                            File.Delete(live);
                        }
                        Move(backup, live);
                    }
                    break;
            }
        }

        // Ops are cleared and staging is kept, so Begin can resume the same release without
        // downloading it again; the backups were all restored and can go.
        WriteJournal(journal with { Phase = TransactionPhase.RolledBack, Ops = Array.Empty<JournalOp>() });
        TryDeleteDirectory(backups);
    }

    public RecoveryResult Recover()
    {
        var journal = ReadJournal();
        switch (journal?.Phase)
        {
            case null:
                return RecoveryResult.Nothing;

            case TransactionPhase.Committing:
                Rollback(journal!);
                return RecoveryResult.RolledBack;

            case TransactionPhase.Committed:
                Complete(journal!);
                return RecoveryResult.Nothing;

            // Staging and RolledBack both land here; their staged files stay for Begin to reuse.
            default:
                return RecoveryResult.InterruptedDownload;
        }
    }

    private static void Move(string from, string to)
    {
        // Creates the destination folder so nested paths under the backup or live roots can be
        // moved into.
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);

        // Explorer or an antivirus scan holding a file is normal on Windows; a short retry
        // turns most of those into a non-event instead of a failed update.
        for (var attempt = 0;; attempt++)
        {
            try
            {
                File.Move(from, to, overwrite: true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                && attempt < 10 && File.Exists(from))
            {
                // Waits 200, 400 and so on up to 2000 ms, about 11 seconds over ten retries;
                // retrying stops once the source file is gone, and other exceptions are rethrown
                // at once.
                Thread.Sleep(200 * (attempt + 1));
            }
        }
    }

    /// <summary>
    /// Locked or denied deletions are logged and ignored, so cleanup never fails a commit or
    /// rollback; a leftover backup folder is removed by the next Begin or Complete.
    /// </summary>
    private void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning("Could not delete {Path}: {Error}", path, ex.Message);
        }
    }
}
