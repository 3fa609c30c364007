using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.IO.Compression;
using Brarivo.Manifest;
using Microsoft.Extensions.Logging;

namespace Brarivo.Core.Networking;

/// <summary>
/// Every required member must be set in the object initializer.
/// </summary>
public sealed record DownloadRequest
{
    public required Uri Url { get; init; }
    public required string Destination { get; init; }
    public required string DisplayPath { get; init; }
    public required long ExpectedSize { get; init; }
    public required string ExpectedSha256 { get; init; }
    /// Overrides for downloaders that expand the bytes they transfer, where the
    /// recorded size is the size on disk rather than the size on the wire.
    public long? FinalSize { get; init; }
    public string? FinalSha256 { get; init; }
    /// <summary>
    /// Defaults to true, so a request that omits it still asks for authentication.
    /// </summary>
    public bool Authenticate { get; init; } = true;
}

/// <summary>
/// Values are init-only and fixed once the options object is built.
/// </summary>
public sealed class DownloaderOptions
{
    public int MaxVerificationAttempts { get; init; } = 3;
    public int MaxNetworkAttempts { get; init; } = 8;
    public TimeSpan ReadTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan BackoffBase { get; init; } = TimeSpan.FromSeconds(1);
}
