using System.Net.Http;
using System.Text.Json;
using Brarivo.Core.Configuration;
using Brarivo.Core.Networking;
using Brarivo.Core.Updating;
using Brarivo.Manifest;
using Microsoft.Extensions.Logging;

namespace Brarivo.Core.Api;

/// <summary>
/// The Brarivo Studios launcher API: service status, releases, manifests, files, launcher releases and the account.
/// Every address is built from the configured API base and goes through the one <see cref="SecureHttpClient"/>.
/// A server that can't be reached comes out as <see cref="LauncherErrorKind.Offline"/> or
/// <see cref="LauncherErrorKind.Network"/>; what the server refuses, as <see cref="SecureHttpClient.EnsureSuccessAsync"/> says.
/// </summary>
public sealed class LauncherApiClient(LauncherConfig config, SecureHttpClient http, string cacheDirectory, ILogger logger)
{
    /// <summary>
    /// JSON answers are capped at 1 MiB; manifests get their own 32 MiB cap.
    /// </summary>
    private const int MaxJsonBytes = 1024 * 1024;
    private const int MaxManifestBytes = 32 * 1024 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public Task<ServerStatus> GetStatusAsync(CancellationToken cancellationToken) =>
        GetJsonAsync<ServerStatus>(config.ApiUri("launcher/v1/status"), authenticate: false, cancellationToken);

    /// <summary>
    /// The newest release on <paramref name="channel"/>. When the server can't be reached, the last release it
    /// answered with is read from the cache instead; only a successful answer is ever cached.
    /// </summary>
    public async Task<Cached<ReleaseInfo>> GetReleaseAsync(string channel, CancellationToken cancellationToken)
    {
        // One cache entry per game and channel, overwritten by every successful answer.
        var cache = Path.Combine(cacheDirectory, $"release-{config.GameId}-{channel}.json");
        byte[] body;
        try
        {
            body = await GetBytesAsync(config.ApiUri($"launcher/v1/games/{config.GameId}/channels/{Uri.EscapeDataString(channel)}/release"),
                authenticate: true, MaxJsonBytes, cancellationToken).ConfigureAwait(false);
        }
        catch (LauncherException ex) when (ex.Kind is LauncherErrorKind.Offline or LauncherErrorKind.Network && File.Exists(cache))
        {
            logger.LogInformation("Using the cached {Channel} release: {Reason}", channel, ex.Title);
            // The cached copy goes through the same Parse, so a damaged cache file surfaces as
            // ServerUnavailable. FetchedAt is the file's last write time, which is when it was
            // cached.
            var cached = Parse<ReleaseInfo>(await File.ReadAllBytesAsync(cache, cancellationToken).ConfigureAwait(false));
            return new Cached<ReleaseInfo>(cached, true, File.GetLastWriteTimeUtc(cache));
        }

        // Parsed before caching: an answer that does not parse throws here and leaves the previous
        // cache entry in place.
        var release = Parse<ReleaseInfo>(body);
        try
        {
            Directory.CreateDirectory(cacheDirectory);
            // The parsed record is re-serialized, not the raw body, so the cache holds only fields
            // ReleaseInfo knows.
            AtomicFile.WriteAllText(cache, JsonSerializer.Serialize(release, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Another check is writing the same entry; the cache only has to hold one good answer.
            logger.LogInformation("Could not cache the {Channel} release: {Reason}", channel, ex.Message);
        }
        return new Cached<ReleaseInfo>(release, false, DateTimeOffset.UtcNow);
    }

    public async Task<GameManifest> GetManifestAsync(ReleaseInfo release, CancellationToken cancellationToken)
    {
        var body = await GetBytesAsync(ReleaseUri(release.GameId, release.ReleaseId, "manifest"), authenticate: true,
            MaxManifestBytes, cancellationToken).ConfigureAwait(false);
        try
        {
            // The body is already bounded by MaxManifestBytes, so the reader never sees more than
            // 32 MiB.
            return await ManifestSerializer.ReadAsync(new MemoryStream(body), cancellationToken).ConfigureAwait(false);
        }
        catch (ManifestFormatException ex)
        {
            throw new LauncherException(LauncherErrorKind.InvalidManifest, "The release information is damaged.",
                "Please try again later.", inner: ex);
        }
    }

    /// <summary>Where the files of <paramref name="manifest"/>'s release are downloaded from.</summary>
    public IReleaseFileSource FileSource(GameManifest manifest) =>
        new BaseUrlFileSource(ReleaseUri(manifest.GameId, manifest.ReleaseId, "files/"), !config.AnonymousDownloads);

    public Uri LauncherLatestUri(string channel) =>
        config.ApiUri($"launcher/v1/launcher/{Uri.EscapeDataString(channel)}/latest");

    /// <summary>The newest launcher on <paramref name="channel"/>, or null when none is published.</summary>
    public async Task<LauncherRelease?> GetLauncherReleaseAsync(string channel, CancellationToken cancellationToken)
    {
        try
        {
            return await GetJsonAsync<LauncherRelease>(LauncherLatestUri(channel), authenticate: false, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (LauncherException ex) when (ex.Kind == LauncherErrorKind.NotFound)
        {
            // NotFound means nothing is published on this channel. Every other failure still
            // propagates.
            return null;
        }
    }

    public Task<AccountInfo> GetAccountAsync(CancellationToken cancellationToken) =>
        GetJsonAsync<AccountInfo>(config.ApiUri("launcher/v1/account"), authenticate: true, cancellationToken);

    /// <summary>
    /// gameId and releaseId are escaped; rest is appended as-is, so callers pass only fixed path
    /// text.
    /// </summary>
    private Uri ReleaseUri(string gameId, string releaseId, string rest) =>
        config.ApiUri($"launcher/v1/games/{Uri.EscapeDataString(gameId)}/releases/{Uri.EscapeDataString(releaseId)}/{rest}");

    private async Task<T> GetJsonAsync<T>(Uri uri, bool authenticate, CancellationToken cancellationToken) =>
        Parse<T>(await GetBytesAsync(uri, authenticate, MaxJsonBytes, cancellationToken).ConfigureAwait(false));

    private async Task<byte[]> GetBytesAsync(Uri uri, bool authenticate, int maxBytes, CancellationToken cancellationToken)
    {
        try
        {
            return await http.GetBytesAsync(uri, authenticate, maxBytes, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (ex.StatusCode is null)
        {
            // No status code means no response arrived at all, such as a failed name lookup or a
            // refused connection.
            throw LauncherException.Offline(ex);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException
                                   && !cancellationToken.IsCancellationRequested)
        {
            // A timeout or I/O failure the caller caused by cancelling is not rewrapped. It
            // propagates as it is.
            throw new LauncherException(LauncherErrorKind.Network, "The connection to the Brarivo update server failed.",
                "Check your internet connection and try again.", inner: ex);
        }
    }

    private static T Parse<T>(byte[] body)
    {
        try
        {
            // A body that is the JSON literal null deserializes to null and is treated like
            // malformed JSON. Both become ServerUnavailable.
            return JsonSerializer.Deserialize<T>(body, Json) ?? throw new JsonException("The answer is empty.");
        }
        catch (JsonException ex)
        {
            throw new LauncherException(LauncherErrorKind.ServerUnavailable, "The Brarivo update server sent an invalid answer.",
                "Please try again in a few minutes.", inner: ex);
        }
    }
}
