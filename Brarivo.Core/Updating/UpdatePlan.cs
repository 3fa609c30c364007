using Brarivo.Manifest;
using Brarivo.Core.Verification;

namespace Brarivo.Core.Updating;

/// <summary>What an update would do, decided entirely by comparing
/// manifests.</summary>
public sealed record UpdatePlan(
    GameManifest Target,
    IReadOnlyList<FileAction> Actions,
    IReadOnlyList<string> Removals,
    VerificationReport Verification)
{
    /// <summary>
    /// Compressed size counts when present: a 100 MB file stored as 40 MB adds 40 MB.
    /// </summary>
    public long DownloadBytes => Actions.Sum(a => a.TransferSize);
    /// <summary>
    /// Only actions and removals count; a report with unexpected files still gives an empty plan.
    /// </summary>
    public bool IsEmpty       => Actions.Count == 0 && Removals.Count == 0;
}

/// <summary>One path and what has to happen to it.</summary>
public sealed record FileAction(
    ManifestFile File,
    FileActionKind Kind,
    PatchArtifact? Patch = null)
{
    /// <summary>What has to be <b>transferred</b> for this action. A patch
    /// transfers the patch, not the file it produces — the whole point of
    /// having one is that you don't pull the complete archive for a small
    /// change.</summary>
    public long TransferSize => Kind == FileActionKind.ApplyPatch
        ? Patch!.PatchSize
        : File.Compression?.Size ?? File.Size;
}

public enum FileActionKind
{
    DownloadFull,
    /// <summary>
    /// Requires Patch to be set; TransferSize reads it unchecked.
    /// </summary>
    ApplyPatch,
}
