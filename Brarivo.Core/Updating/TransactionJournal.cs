namespace Brarivo.Core.Updating;

/// <summary>
/// The crash-safety contract. Written to disk (atomically) *before* any live file moves: if power dies
/// between two renames, the journal says exactly which backups to put back, and the install folder is
/// never left half-replaced with no way back. An in-memory list of the same shape would buy nothing
/// the instant the process is killed.
/// </summary>
public sealed record TransactionJournal
{
    /// <summary>
    /// Names the backup folder, so a resumed journal keeps using the same one.
    /// </summary>
    public required string TransactionId { get; init; }
    public required string GameId { get; init; }
    public string? FromVersion { get; init; }
    public required string ToVersion { get; init; }
    /// <summary>
    /// Names the staging folder; Begin reuses a journal only when this matches the target release.
    /// </summary>
    public required string ReleaseId { get; init; }
    public required TransactionPhase Phase { get; init; }
    public required DateTimeOffset StartedAt { get; init; }
    /// <summary>
    /// Empty while staging and after a rollback; filled only once Commit starts.
    /// </summary>
    public IReadOnlyList<JournalOp> Ops { get; init; } = Array.Empty<JournalOp>();
}

/// <summary>
/// Path is relative, and is resolved the same way against the install, staging and backup roots.
/// </summary>
public sealed record JournalOp(string Path, JournalOpKind Kind);

public enum TransactionPhase
{
    Staging,
    Committing,
    Committed,
    RolledBack,
}

public enum JournalOpKind
{
    Add,
    Replace,
    Remove,
}

/// <summary>What <see cref="UpdateTransaction.Recover"/> found and did.</summary>
public enum RecoveryResult
{
    Nothing,
    RolledBack,
    /// <summary>
    /// The journal was left in Staging or RolledBack, so staged files can still be reused.
    /// </summary>
    InterruptedDownload,
}
