namespace Brarivo.Core.Platform;

/// <summary>
/// An existing copy of the game on this machine.
/// </summary>
public sealed record InstallCandidate(
    string Path,
    InstallSource Source,
    string Version,
    bool IsWritable,
    bool HasExecutable)
{
    /// <summary>An installation we cannot write to.</summary>
    public bool NeedsMove => !IsWritable;
}

/// <summary>How an existing copy was found.</summary>
public enum InstallSource
{
    /// <summary>
    /// Reported whenever the directory holds the launcher's marker, whichever source found it.
    /// </summary>
    Launcher,
    WebInstaller,
    ExpectedPath,
    GameFolder,
}
