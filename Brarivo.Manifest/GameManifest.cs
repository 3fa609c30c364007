/*
 * Immutable records describe a game release for serialization with System.Text.Json. A
 * GameManifest holds the release metadata, the file list, optional prerequisites and patch
 * artifacts, and an optional signature. A ManifestFile entry may carry a FileCompression with its
 * own algorithm, size and hash. Required members must be set in object initializers, while the
 * optional lists default to empty arrays rather than null. The nullable Signature and Compression
 * are left out of the written JSON when null.
 */
using System.Text.Json.Serialization;

namespace Brarivo.Manifest;

public sealed record GameManifest
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Defaults to CurrentSchemaVersion, so a manifest built in code is stamped 1 unless set, and
    /// JSON without this property also deserializes as 1.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required string GameId { get; init; }
    public required string GameName { get; init; }
    public required string Version { get; init; }
    public required string ReleaseId { get; init; }
    public required string Channel { get; init; }
    public required string MinimumLauncherVersion { get; init; }
    public required DateTimeOffset PublishedAt { get; init; }
    public required string Executable { get; init; }
    public IReadOnlyList<string> LaunchArguments { get; init; } = Array.Empty<string>();
    public IReadOnlyList<Prerequisite> Prerequisites { get; init; } = Array.Empty<Prerequisite>();
    public required long TotalSize { get; init; }
    public required long DownloadSize { get; init; }
    public required IReadOnlyList<ManifestFile> Files { get; init; }
    public IReadOnlyList<PatchArtifact> Patches { get; init; } = Array.Empty<PatchArtifact>();

    /// <summary>
    /// Omitting a null signature keeps unsigned manifest JSON free of a null signature entry.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManifestSignature? Signature { get; init; }
}

public sealed record ManifestFile
{
    public required string Path { get; init; }
    public required long Size { get; init; }
    public required string Sha256 { get; init; }
    public required string Type { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FileCompression? Compression { get; init; }
}

public sealed record FileCompression
{
    public required string Algorithm { get; init; }
    public required long Size { get; init; }
    public required string Sha256 { get; init; }
}

public sealed record PatchArtifact
{
    public required string Path { get; init; }
    public required string Format { get; init; }
    public required string BaseVersion { get; init; }
    public required string TargetVersion { get; init; }
    public required string BaseSha256 { get; init; }
    public required string PatchUrl { get; init; }
    public required string PatchHash { get; init; }
    public required long PatchSize { get; init; }
    public required long FullSize { get; init; }
}

public sealed record Prerequisite
{
    public required string Path { get; init; }
    public IReadOnlyList<string> Arguments { get; init; } = Array.Empty<string>();
    public string Description { get; init; } = "";
}
