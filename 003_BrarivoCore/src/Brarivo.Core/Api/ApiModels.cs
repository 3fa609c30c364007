namespace Brarivo.Core.Api;

// Response models the api-gateway serves.

public sealed record PatchNote(string Version, string Title, string Body, DateTimeOffset PublishedAt);

public sealed record PatchNotesResponse(IReadOnlyList<PatchNote> Items);

public sealed record AccountInfo(string Id, string DisplayName, IReadOnlyList<string> OwnedGames);

public sealed record DeviceAuthorization(
    string DeviceCode,
    string UserCode,
    string VerificationUri,
    string VerificationUriComplete,
    int ExpiresIn,
    int Interval);

public sealed record TokenResponse(
    string AccessToken,
    string RefreshToken,
    int ExpiresIn,
    string TokenType,
    string DisplayName);

public sealed record OAuthError(string Error, string ErrorDescription);

// Result wrapper for fetch-with-offline-cache calls; FromCache tells the caller
// the payload came from the offline cache, not the api-gateway.
public sealed record Cached<T>(T Value, bool FromCache, DateTimeOffset FetchedAt);
