using Brarivo.Manifest;

namespace Brarivo.Core.Updating;

/// <summary>Tells whether anything is running from an install folder.</summary>
public interface IGameProcessGuard
{
    /// <summary>
    /// Checked per install folder, so a game running elsewhere does not count.
    /// </summary>
    bool IsGameRunning(string installRoot);
}

/// <summary>Where a release's files and patches are downloaded from.</summary>
public interface IReleaseFileSource
{
    /// <summary>
    /// When true, the file and patch URLs are fetched with credentials.
    /// </summary>
    bool RequiresAuthentication { get; }
    Uri FileUrl(GameManifest manifest, string relativePath);
    Uri PatchUrl(GameManifest manifest, PatchArtifact patch);
}

/// <summary>The binary patch formats this build can apply.</summary>
public interface IPatchApplierRegistry
{
    /// <summary>
    /// Callers check Supports before Get for a format named in a manifest.
    /// </summary>
    bool Supports(string format);
    IPatchApplier Get(string format);
}

/// <summary>Builds <paramref name="output"/> from the installed copy and a patch.</summary>
public interface IPatchApplier
{
    Task ApplyAsync(string installedCopy, string patchFile, string output, CancellationToken cancellationToken);
}
