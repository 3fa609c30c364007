using Brarivo.Core.Verification;
using Brarivo.Manifest;

namespace Brarivo.Core.Updating;

/// <summary>
/// Turns (installed manifest + target manifest + disk state) into a concrete, mentally-checkable set
/// of actions. Deliberately a pure-data step: nothing here writes to disk, so the result can be shown
/// to the user and unit-tested independently of the downloader and the rollback machinery.
/// </summary>
public static class UpdatePlanner
{
    /// <param name="installed">What was last known to be applied; null forces a full verification pass (first install / lost records).</param>
    /// <param name="depth">Quick trusts the recorded installed manifest for unchanged files (fast); Full re-reads and re-hashes every file.</param>
    /// <param name="patches">What this build can actually run; omit it to plan whole-file downloads only (the safe default).</param>
    public static async Task<UpdatePlan> PlanAsync(
        GameManifest target, string root, GameManifest? installed,
        VerifyDepth depth,
        IPatchApplierRegistry? patches = null,
        IProgress<VerifyProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // ToDictionary throws if two installed paths share a collision key. Keying by that key
        // lets a case-only rename still match its old entry.
        var installedByPath = installed?.Files.ToDictionary(f => SafeRelativePath.CollisionKey(f.Path), StringComparer.Ordinal)
                               ?? new Dictionary<string, ManifestFile>(StringComparer.Ordinal);

        VerificationReport report;
        if (depth == VerifyDepth.Quick && installed is not null)
        {
            // Quick trusts the recorded installed hashes — but only for files that *are* the previously
            // installed version. A renamed/added file isn't in the installed set, so it is never trusted
            // and a legitimately new download can't be misread as "still healthy".
            var trustedFiles = target.Files.Where(f =>
                installedByPath.TryGetValue(SafeRelativePath.CollisionKey(f.Path), out var prev)
                && FileHasher.HashesEqual(prev.Sha256, f.Sha256)).ToList();
            var trusted = await InstallationVerifier.VerifyAsync(target with { Files = trustedFiles },
                root, VerifyDepth.Quick, progress, cancellationToken).ConfigureAwait(false);

            // Anything the target manifest has but we *didn't* trust is counted as needing repair — else a
            // file that exists in the target but not in the installed set would be invisible to Quick.
            var untrusted = target.Files.Except(trustedFiles).ToList();
            // Untrusted files are reported as corrupted rather than missing. Sorting by ordinal
            // path keeps the report order stable between runs.
            report = new VerificationReport(target.Files.Count, trusted.Healthy, trusted.Missing,
                trusted.Corrupted.Concat(untrusted).OrderBy(f => f.Path, StringComparer.Ordinal).ToList(), Array.Empty<string>());
        }
        else
        {
            // Full (or Quick without an installed record, where nothing can be trusted) re-hashes everything.
            report = await InstallationVerifier.VerifyAsync(target, root,
                depth == VerifyDepth.Quick ? VerifyDepth.Full : depth, progress, cancellationToken).ConfigureAwait(false);
        }

        var fileActions = new List<FileAction>();
        // Actions are chosen one at a time, and each choice may re-hash a file from disk.
        foreach (var f in report.NeedsRepair)
            fileActions.Add(await ChooseActionAsync(f, target, root, installedByPath, patches, cancellationToken).ConfigureAwait(false));

        var targetKeys = target.Files.Select(f => SafeRelativePath.CollisionKey(f.Path)).ToHashSet(StringComparer.Ordinal);
        // Files are listed for removal only if they left the target and still exist on disk. With
        // no installed record nothing is removed, so unknown files are never deleted.
        var removed = installed?.Files
            .Where(f => !targetKeys.Contains(SafeRelativePath.CollisionKey(f.Path))
                     && File.Exists(SafeRelativePath.Resolve(root, f.Path)))
            .Select(f => f.Path).ToList() ?? new List<string>();

        // Ordinal path order gives the same plan for the same inputs.
        return new UpdatePlan(target,
            fileActions.OrderBy(a => a.File.Path, StringComparer.Ordinal).ToList(),
            removed, report);
    }

    /// <summary>
    /// Whole-file download, or a binary patch when that's both *possible* (a live copy exists with
    /// exactly the expected pre-image hash) and *cheaper* (the patch is smaller than the file itself).
    /// No viable patch is not a failure mode — it is always the safer default.
    /// </summary>
    private static async Task<FileAction> ChooseActionAsync(
        ManifestFile file, GameManifest target, string root,
        IReadOnlyDictionary<string, ManifestFile> installed,
        IPatchApplierRegistry? registry,
        CancellationToken cancellationToken)
    {
        var full = new FileAction(file, FileActionKind.DownloadFull);
        if (registry is null) return full;
        // A file with no installed record has no known pre-image to patch from.
        if (!installed.TryGetValue(SafeRelativePath.CollisionKey(file.Path), out var current)) return full;

        // A patch must be strictly smaller than the full transfer, so an equal-sized patch falls
        // back to download. Sorting smallest first makes the later FirstOrDefault pick the
        // cheapest one.
        var candidates = target.Patches
            .Where(p => string.Equals(p.Path, file.Path, StringComparison.Ordinal)
                        && FileHasher.HashesEqual(p.BaseSha256, current.Sha256)
                        && registry.Supports(p.Format)
                        && p.PatchSize < full.TransferSize)
            .OrderBy(p => p.PatchSize).ToList();
        if (candidates.Count == 0) return full;

        // Trust the hash recorded at the last verification exactly as little as it deserves — it can
        // have changed on disk since (a crashed session, AV quarantining mid-write). Re-hash the one
        // file that actually needs it, and only then commit to "the live copy is the pre-image".
        var live = SafeRelativePath.Resolve(root, file.Path);
        // The length check rules out a changed file without paying for a hash.
        if (!File.Exists(live) || new FileInfo(live).Length != current.Size) return full;
        var diskHash = await FileHasher.HashFileAsync(live, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Every candidate shares the same base hash, so this matches all of them or none.
        var patch = candidates.FirstOrDefault(p => FileHasher.HashesEqual(p.BaseSha256, diskHash));
        return patch is null ? full : new FileAction(file, FileActionKind.ApplyPatch, patch);
    }
}
