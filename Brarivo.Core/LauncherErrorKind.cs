namespace Brarivo.Core;

/// <summary>What kind of failure a <see cref="LauncherException"/> reports.</summary>
public enum LauncherErrorKind
{
    /// <summary>
    /// Unknown is the zero value, so a kind that was never set reads as Unknown.
    /// </summary>
    Unknown,
    Offline,
    Network,
    NetworkUnavailable,
    ServerUnavailable,
    Timeout,
    NotFound,
    NotSignedIn,
    NoLicense,
    AccessDenied,
    DiskFull,
    VerificationFailed,
    InvalidManifest,
    UnsafeContent,
    LauncherTooOld,
    GameRunning,
    BrowserLaunchFailed,
    UpdateUnavailable,
}
