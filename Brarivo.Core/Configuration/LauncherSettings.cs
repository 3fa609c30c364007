using System.Text.Json.Serialization;

using Brarivo.Manifest;

namespace Brarivo.Core.Configuration;

/// <summary>
/// Per-user launcher preferences. Defaults favour a new player: the stable channel and automatic game and launcher
/// updates.
/// </summary>
public sealed record LauncherSettings
{
    public string InstallDirectory { get; init; } = string.Empty;

    /// <summary>
    /// Channel names one channel, while Channels may list several; neither default is checked here
    /// against the other.
    /// </summary>
    public string Channel { get; init; } = ReleaseChannels.Stable;

    public IReadOnlyList<string> Channels { get; init; } = [];

    /// <summary>Bytes per second across all downloads, or 0 for no limit.</summary>
    public long DownloadLimit { get; init; }

    public int MaxConcurrentDownloads { get; init; } = 4;

    public bool AutoUpdateGame { get; init; } = true;

    public bool AutoUpdateLauncher { get; init; } = true;

    public bool CloseOnLaunch { get; init; }

    public bool MinimizeOnLaunch { get; init; } = true;

    public bool StartWithWindows { get; init; }

    public string Language { get; init; } = "en";

    /// <summary>
    /// PlayAsync reads this: when set, any missing or corrupted file blocks the launch.
    /// </summary>
    public bool VerifyBeforeLaunch { get; init; } = true;

    public bool CreateDesktopShortcut { get; init; } = true;

    public bool CreateStartMenuShortcut { get; init; } = true;
}
