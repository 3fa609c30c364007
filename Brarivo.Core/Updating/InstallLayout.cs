using System.IO;
using Brarivo.Manifest;

namespace Brarivo.Core.Updating;

/// <summary>Where things go in an install folder.
///
/// Everything the launcher keeps about an install lives under
/// <c>.brarivo/</c>, so a player can delete a folder without leaving
/// scraps, and the folder stays movable.</summary>
public sealed class InstallLayout(string root)
{
    /// <summary>
    /// Resolved once here, so a relative root doesn't change meaning if the current directory
    /// changes later.
    /// </summary>
    public string Root { get; } = Path.GetFullPath(root);

    public string MetaDirectory => Path.Combine(Root, ".brarivo");
    public string ManifestPath  => Path.Combine(MetaDirectory, "manifest.json");
    public string MarkerPath    => Path.Combine(MetaDirectory, "install.json");
    public string JournalPath   => Path.Combine(MetaDirectory, "transaction.json");
    public string StagingRoot   => Path.Combine(MetaDirectory, "staging");
    public string BackupRoot    => Path.Combine(MetaDirectory, "backup");

    /// <summary>
    /// Ids go through SafeRelativePath.Normalize rather than straight into Path.Combine, where a
    /// rooted id would discard StagingRoot entirely.
    /// </summary>
    public string Staging(string releaseId)  => Path.Combine(StagingRoot, SafeRelativePath.Normalize(releaseId));
    public string Backup(string transactionId) => Path.Combine(BackupRoot, SafeRelativePath.Normalize(transactionId));

    /// <summary>Reads what's installed here, or null if nothing verified is
    /// here. A manifest that doesn't validate is not an install — trusting
    /// it would mean deciding what to download and what to leave alone from
    /// a file anyone could have written.</summary>
    public async Task<GameManifest?> ReadInstalledManifestAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(ManifestPath)) return null;
        try
        {
            var manifest = await ManifestSerializer.ReadFileAsync(ManifestPath, cancellationToken).ConfigureAwait(false);
            // Any validation error at all, not just a fatal one, makes this read as no install.
            return ManifestValidator.Validate(manifest).Count == 0 ? manifest : null;
        }
        catch (ManifestFormatException) { return null; }
    }
}
