/*
 * Pairs a channel and its release with a label, displayed as label plus version.
 */
using Brarivo.Core.Api;

namespace VelneTia.ViewModels;

public sealed record ChannelBuildOption(string Channel, string Label, ReleaseInfo Release)
{
    public override string ToString() => $"{Label} · {Release.Version}";
}
