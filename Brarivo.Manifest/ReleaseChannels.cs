namespace Brarivo.Manifest;

/// <summary>The release channels a game is published on. The order of <see cref="All"/> is the tie-break
/// between releases of one version: the steadiest channel first.</summary>
public static class ReleaseChannels
{
    public const string Stable = "stable";

    public static IReadOnlyList<string> All { get; } = [Stable, "beta", "experimental"];

    public static bool IsValid(string? channel) => channel is not null && All.Contains(channel);

    /// <summary>The valid channels among <paramref name="channels"/>, once each and in <see cref="All"/> order;
    /// never empty: the fallback, else stable, when none is valid.</summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string>? channels, string? fallback = null)
    {
        var wanted = (channels ?? []).Select(c => c?.Trim().ToLowerInvariant()).ToHashSet();
        var selected = All.Where(wanted.Contains).ToList();
        var fallbackChannel = fallback?.Trim().ToLowerInvariant();
        if (selected.Count == 0) selected.Add(IsValid(fallbackChannel) ? fallbackChannel! : Stable);
        return selected;
    }

    public static string DisplayName(string channel) =>
        string.IsNullOrEmpty(channel) ? channel : char.ToUpperInvariant(channel[0]) + channel[1..];
}
