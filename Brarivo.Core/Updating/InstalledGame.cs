using System.Text.Json;
using Brarivo.Manifest;

namespace Brarivo.Core.Updating;

/// <summary>What we know is installed for a game, kept in a state file.
/// The manifest on disk is what we <b>verify against</b>; this is what
/// we <b>start from</b>.</summary>
public sealed record InstalledGame
{
    /// <summary>
    /// Required members missing from the JSON make deserializing throw JsonException, which Load
    /// turns into null.
    /// </summary>
    public required string GameId { get; init; }
    public required string Version { get; init; }
    public required string ReleaseId { get; init; }
    public required string InstallPath { get; init; }
    public required string Channel { get; init; }
    /// <summary>
    /// Reads as 1 when the file omits it.
    /// </summary>
    public int ManifestVersion { get; init; } = 1;
    public required string InstallationId { get; init; }
    public DateTimeOffset InstalledAt { get; init; }
    public DateTimeOffset? LastVerified { get; init; }
    public string? PreviousVersion { get; init; }
    /// <summary>
    /// Empty rather than null when the file omits it.
    /// </summary>
    public IReadOnlyList<string> PrerequisitesRun { get; init; } = [];
}
