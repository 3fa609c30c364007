using Brarivo.Core.Api;
using Brarivo.Core.Updating;

namespace Brarivo.Core;

public sealed record GameStatus(
    GameState State,
    InstalledGame? Installed,
    ReleaseInfo? Latest,
    bool Offline,
    string Message,
    RecoveryResult Recovery = RecoveryResult.Nothing,
    AccountProblem Account = AccountProblem.None,
    IReadOnlyList<ReleaseInfo>? ChannelReleases = null)
{
    public IReadOnlyList<ReleaseInfo> Releases => ChannelReleases ?? Array.Empty<ReleaseInfo>();
}
