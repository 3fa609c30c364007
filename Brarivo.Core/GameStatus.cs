using Brarivo.Core.Api;
using Brarivo.Core.Updating;

namespace Brarivo.Core;

/// <summary>
/// One snapshot of the game's state for the UI; Recovery and Account default to meaning there is
/// nothing to report.
/// </summary>
public sealed record GameStatus(
    GameState State,
    InstalledGame? Installed,
    ReleaseInfo? Latest,
    bool Offline,
    string? Message,
    RecoveryResult Recovery = RecoveryResult.Nothing,
    AccountProblem Account = AccountProblem.None,
    IReadOnlyList<ReleaseInfo>? ChannelReleases = null)
{
    /// <summary>
    /// Never null, so callers can enumerate without checking; a missing channel list reads as
    /// empty.
    /// </summary>
    public IReadOnlyList<ReleaseInfo> Releases => ChannelReleases ?? Array.Empty<ReleaseInfo>();
}

public enum GameState
{
    NotInstalled,
    UpdateAvailable,
    Ready,
    Playing,
    LauncherUpdateRequired,
    Maintenance,
    NoRelease,
    ComingSoon,
}

/// <summary>Why the release check needs the player's account.</summary>
public enum AccountProblem
{
    None,
    SignInRequired,
    NoLicense,
}

/// <summary>Where a launch is on its way to the game.</summary>
public enum PlayStage
{
    Prerequisites,
    Starting,
}
