namespace Brarivo.Core.Api;

// Response models the api-gateway serves.

public sealed record PatchNote(string Version, string Title, string Body, DateTimeOffset PublishedAt);

public sealed record PatchNotesResponse(IReadOnlyList<PatchNote> Items);

public sealed record AccountInfo(string Id, string DisplayName, IReadOnlyList<string> OwnedGames);

/// <summary>
/// ExpiresIn and Interval are seconds; WaitForDeviceSignInAsync clamps them to 30-1800 and 2-30.
/// </summary>
public sealed record DeviceAuthorization(
    string DeviceCode,
    string UserCode,
    string VerificationUri,
    string VerificationUriComplete,
    int ExpiresIn,
    int Interval);

/// <summary>
/// ExpiresIn is seconds and is clamped to 60-86400 when stored. An empty access or refresh token
/// makes the whole answer invalid.
/// </summary>
public sealed record TokenResponse(
    string AccessToken,
    string RefreshToken,
    int ExpiresIn,
    string TokenType,
    string DisplayName);

/// <summary>
/// Only Error is read, from a 400 answer to a device poll.
/// </summary>
public sealed record OAuthError(string Error, string ErrorDescription);

// Result wrapper for fetch-with-offline-cache calls; FromCache tells the caller
// the payload came from the offline cache, not the api-gateway.
public sealed record Cached<T>(T Value, bool FromCache, DateTimeOffset FetchedAt);

// What a status check reads before anything else: whether the service is in maintenance,
// and the oldest launcher it still serves.
public sealed record ServerStatus(string? MinimumLauncherVersion, bool IsMaintenance, string? Message);

// The newest release of a game on one channel. GameId and ReleaseId are what its manifest
// and files are fetched by.
public sealed record ReleaseInfo(
    string GameId,
    string ReleaseId,
    string Version,
    string Channel,
    long TotalSize,
    string MinimumLauncherVersion,
    DateTimeOffset PublishedAt);

// The newest launcher package on a channel; Url is where the package is downloaded from.
public sealed record LauncherRelease(string Version, string? Channel, string Url, long Size, string Sha256);
