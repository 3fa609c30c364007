using Brarivo.Core.Api;
using Brarivo.Manifest;
using Microsoft.Extensions.Logging;

namespace Brarivo.Core.Updating;

/// <summary>
/// Picks releases by channel.
/// </summary>
/// <remarks>
/// The newest version wins, and where two releases share a version the order of
/// <see cref="ReleaseChannels.All"/> is the tie-break rather than an accident of the API's sort.
/// </remarks>
public static class ChannelReleasePicker
{
    /// <summary>
    /// The newest release, breaking version ties by <see cref="ReleaseChannels.All"/> order.
    /// </summary>
    /// <remarks>
    /// Versions are compared as <see cref="SemVersion"/> values; releases whose version does
    /// not parse are skipped.
    /// </remarks>
    public static ReleaseInfo? Newest(IEnumerable<ReleaseInfo> releases)
    {
        ReleaseInfo? newest = null;
        SemVersion? newestVersion = null;
        // Unknown channels rank last.
        int newestChannelRank = int.MaxValue;
        foreach (ReleaseInfo release in releases)
        {
            if (!SemVersion.TryParse(release.Version, out SemVersion? version)) continue;
            int channelRank = ChannelRank(release.Channel);
            // A newer version wins outright. An equal version wins only on a lower rank. Full ties
            // keep the first one seen.
            if (newest is null || version > newestVersion || (version == newestVersion && channelRank < newestChannelRank))
            {
                newest = release;
                newestVersion = version;
                newestChannelRank = channelRank;
            }
        }

        return newest;
    }

    /// <summary>The first release on a preferred channel, else the newest at all.</summary>
    public static ReleaseInfo? Select(IEnumerable<ReleaseInfo> releases, string? preferredChannel)
    {
        // Materialised once, because the sequence may be walked twice.
        IList<ReleaseInfo> all = releases as IList<ReleaseInfo> ?? releases.ToList();
        // Takes the first match in input order, not the newest, and ignores case. ChannelRank, by
        // contrast, matches case-sensitively.
        if (preferredChannel is not null &&
            all.FirstOrDefault(r => string.Equals(r.Channel, preferredChannel, StringComparison.OrdinalIgnoreCase)) is { } preferred)
            return preferred;
        return Newest(all);
    }

    private static int ChannelRank(string channel)
    {
        for (int i = 0; i < ReleaseChannels.All.Count; i++)
            if (ReleaseChannels.All[i] == channel) return i;
        return int.MaxValue;
    }
}
