namespace Brarivo.Core.Auth;

using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Brarivo.Core.Configuration;
using Brarivo.Core.Api;
using Brarivo.Core.Networking;

/// <summary>A signed-in session as held in memory and, without its access token, on disk.</summary>
/// <param name="AccessToken">Null when none is held - never presented as valid.</param>
public sealed record StoredSession(string RefreshToken, string? AccessToken, DateTimeOffset AccessTokenExpires, string? DisplayName);

// --- sign-in -----------------------------------------------------------------------------

/// <summary>
/// A browser sign-in that has been started but not finished: what the app opened in the
/// browser, and the secrets it must present to prove the finish belongs to this start. Held
/// by the caller between <see cref="AuthSession.BeginBrowserSignIn"/> and
/// <see cref="AuthSession.CompleteBrowserSignInAsync"/> - the verifier never leaves the app.
/// </summary>
public sealed record PendingBrowserSignIn(Uri AuthorizeUrl, string State, string CodeVerifier, DateTimeOffset StartedAt);

/// <summary>
/// The signed-in account. Tokens can be in any state, including expired. The refresh
/// token is kept through the token store so we know whether we're signed in without a
/// network call.
/// </summary>
public sealed class AuthSession(LauncherConfig config, ITokenStore store, ILogger logger) : IAccessTokenProvider
{
    public const string ClientId = "brarivo-launcher";
    /// <summary>
    /// Must match what IsSignInCallback accepts. It is sent in both the authorize link and the
    /// token request, and the two must agree.
    /// </summary>
    public const string RedirectUri = "brarivo://auth";

    /// <summary>The variable the handoff code travels in when the launcher starts the game.</summary>
    public const string GameHandoffVariable = "BRARIVO_ACCOUNT_HANDOFF";

    /// <summary>
    /// How long a browser sign-in stays valid before it is treated as abandoned and a fresh
    /// one has to be started.
    /// </summary>
    public static readonly TimeSpan BrowserSignInLifetime = TimeSpan.FromMinutes(15);

    // Web defaults (camelCase, case-insensitive) so property names match what the server sends.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>The server's answer to the game sign-in handoff request.</summary>
    private sealed record HandoffResponse(string Code);

    // The refresh token lock has to span the network round-trip, so this is a
    // SemaphoreSlim rather than a lock.
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>
    /// A stored session never has an access token, because Save strips it. The first
    /// GetAccessTokenAsync after startup therefore refreshes.
    /// </summary>
    private StoredSession? _session = store.Load();
    private SecureHttpClient? _http;

    /// <summary>
    /// Until this is called, every network method throws InvalidOperationException through Http.
    /// </summary>
    public void Attach(SecureHttpClient http) => _http = http;

    /// <summary>
    /// Only says a refresh token is held; the server may still reject it at the next refresh.
    /// </summary>
    public bool IsSignedIn => _session is not null;
    public string? DisplayName => _session?.DisplayName;

    public event EventHandler? SignedOut;

    /// <summary>
    /// Starts a browser sign-in and returns what to open. The app opens a page in the
    /// default browser so the person signs in where they do everything else: their
    /// password and two-factor code are typed into the server's own pages and never reach
    /// the launcher. The page then hands the account back over the launcher's own address.
    /// </summary>
    public PendingBrowserSignIn BeginBrowserSignIn()
    {
        // The verifier is the secret the finish must present; its hash is what the start
        // reveals. Both are URL-safe so they travel in the authorize link unchanged.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // S256: base64url of the SHA-256 of the verifier's ASCII bytes. 32 random bytes give a
        // 43-character verifier.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // State binds the finish to this start: a link minted for another attempt is not
        // accepted, which is what stops a link from being replayed into the wrong sign-in.
        var state = Base64Url(RandomNumberGenerator.GetBytes(24));

        // Setting Query replaces any query already present on SignInUri.
        var builder = new UriBuilder(config.SignInUri)
        {
            Query = BuildQuery(
                ("response_type", "code"),
                ("client_id", ClientId),
                ("redirect_uri", RedirectUri),
                ("code_challenge", challenge),
                ("code_challenge_method", "S256"),
                ("state", state)),
        };
        // StartedAt is UTC, to be compared against BrowserSignInLifetime when the sign-in
        // finishes.
        return new PendingBrowserSignIn(builder.Uri, state, verifier, DateTimeOffset.UtcNow);
    }

    /// <summary>True for the address a sign-in finishes on: the launcher's own.</summary>
    public static bool IsSignInCallback(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "brarivo" && uri.Host == "auth";

    /// <summary>
    /// Finishes a browser sign-in: checks the link belongs to this attempt, trades the
    /// one-use code for a session, and stores it. The code is worthless to anyone who
    /// intercepts the address - the verifier it must be presented with never leaves the
    /// launcher, which is the whole point of PKCE.
    /// </summary>
    public async Task CompleteBrowserSignInAsync(PendingBrowserSignIn pending, string callback, CancellationToken cancellationToken)
    {
        if (!IsSignInCallback(callback))
        {
            throw SignInFailed("The sign-in link is not valid.");
        }
        // Checked before any request, so an abandoned attempt never reaches the server with its
        // code.
        if (DateTimeOffset.UtcNow - pending.StartedAt > BrowserSignInLifetime)
        {
            throw SignInFailed("This sign-in took too long. Start it again.");
        }

        // Duplicate names keep their first value, so "state=a&state=b" yields "a".
        var fields = ParseQuery(new Uri(callback).Query);
        // Refused, cancelled, locked: none of these want a second attempt with the same
        // link, and each has words the person can act on.
        if (fields.TryGetValue("error", out var error))
        {
            throw error == "access_denied"
                ? SignInFailed("The sign-in was cancelled in the browser.")
                : SignInFailed("The website could not sign you in.");
        }
        // FixedTimeEquals takes the same time wherever the bytes differ, and returns false for
        // different lengths.
        if (!fields.TryGetValue("state", out var state)
            || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(state), Encoding.ASCII.GetBytes(pending.State)))
        {
            throw SignInFailed("This sign-in link belongs to a different sign-in attempt. Start it again from the launcher.");
        }
        // The same 16-256 length bound the game handoff code is held to.
        if (!fields.TryGetValue("code", out var code) || code.Length is < 16 or > 256)
        {
            throw SignInFailed("The sign-in link is not valid.");
        }

        // Sent without a bearer token: the code together with the verifier is the credential.
        using var response = await Http.SendAsync(Post("auth/token", new
        {
            grant_type = "authorization_code",
            code,
            code_verifier = pending.CodeVerifier,
            redirect_uri = RedirectUri,
            client_id = ClientId,
            device_name = Environment.MachineName,
        }), authenticate: false, cancellationToken).ConfigureAwait(false);

        // Checked before EnsureSuccessAsync so a dead code gets this advice rather than the
        // generic refusal.
        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            // A code that was used, expired, or never existed: the sign-in is over, and
            // trying again produces the same failure. Send them to start it again.
            throw SignInFailed("The sign-in expired or was already used. Start it again.");
        }
        await SecureHttpClient.EnsureSuccessAsync(response).ConfigureAwait(false);
        await StoreTokensAsync(response, cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Signed in as {Name}", DisplayName);
    }

    /// <summary>
    /// NotSignedIn, so callers treat every sign-in failure as still being signed out.
    /// </summary>
    private static LauncherException SignInFailed(string advice) => new(
        LauncherErrorKind.NotSignedIn,
        "Sign-in did not complete.",
        advice,
        false);

    /// <summary>Unpadded, URL-safe base64 - no '+', '/' or '=' to escape on the way out.</summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Encodes parameters the way a form does. Names are fixed, values need escaping.</summary>
    private static string BuildQuery(params (string Name, string Value)[] pairs) =>
        string.Join('&', pairs.Select(p => Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(p.Value)));

    /// <summary>Parses a query string into name/value pairs, decoding both sides.</summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        // Empty pieces are dropped, so "a=1&&b=2" parses as two fields.
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            var name = Uri.UnescapeDataString(equals < 0 ? pair : pair[..equals]);
            // '+' is read as a space in values only, as form encoding does. A name with no '='
            // gets an empty value.
            var value = equals < 0 ? "" : Uri.UnescapeDataString(pair[(equals + 1)..].Replace('+', ' '));
            fields.TryAdd(name, value);
        }
        return fields;
    }

    public async Task<DeviceAuthorization> StartDeviceSignInAsync(CancellationToken cancellationToken)
    {
        using var response = await Http.SendAsync(Post("auth/device", new
        {
            client_id = ClientId,
            device_name = Environment.MachineName,
        }), authenticate: false, cancellationToken).ConfigureAwait(false);

        await SecureHttpClient.EnsureSuccessAsync(response).ConfigureAwait(false);

        var auth = await response.Content.ReadFromJsonAsync<DeviceAuthorization>(Json, cancellationToken)
            .ConfigureAwait(false);
        // Null when the body is the JSON literal null.
        if (auth is null)
        {
            throw new LauncherException(
                LauncherErrorKind.ServerUnavailable,
                "Sign-in is unavailable right now.",
                "Please try again later.",
                true);
        }

        // The verification address is why the person trusts the window in front of them.
        // One that is not https can never be that address, however the server was misconfigured:
        // a window on plain http would mean the session is negotiated where anyone can read it.
        if (!Uri.TryCreate(auth.VerificationUri, UriKind.Absolute, out var verificationUri) ||
            (verificationUri.Scheme != Uri.UriSchemeHttps && !config.AllowInsecureLocalhost))
        {
            throw new LauncherException(
                LauncherErrorKind.UnsafeContent,
                "The sign-in page address is not trusted.",
                "Please try again later.",
                false);
        }

        return auth;
    }

    /// <summary>Checks whether the person has finished signing in. Safe to call until expiry.</summary>
    public async Task<DevicePollResult> PollDeviceSignInAsync(DeviceAuthorization device, CancellationToken cancellationToken)
    {
        using var response = await Http.SendAsync(Post("auth/token", new
        {
            grant_type = "device_code",
            device_code = device.DeviceCode,
        }), authenticate: false, cancellationToken).ConfigureAwait(false);

        // An unknown error code or an unreadable body counts as Expired, which ends
        // WaitForDeviceSignInAsync.
        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            // The server reports progress through the error code, not the status line.
            return (await response.Content.ReadFromJsonAsync<OAuthError>(Json, cancellationToken).ConfigureAwait(false))?.Error switch
            {
                "authorization_pending" => DevicePollResult.Pending,
                "slow_down" => DevicePollResult.SlowDown,
                "access_denied" => DevicePollResult.Denied,
                _ => DevicePollResult.Expired,
            };
        }

        await SecureHttpClient.EnsureSuccessAsync(response).ConfigureAwait(false);
        await StoreTokensAsync(response, cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Signed in as {Name}", DisplayName);
        return DevicePollResult.Approved;
    }

    /// <summary>Polls until the person approves, denies, or the code runs out.</summary>
    public async Task<DevicePollResult> WaitForDeviceSignInAsync(DeviceAuthorization device, CancellationToken cancellationToken)
    {
        // The clamp keeps the deadline within bounds: ExpiresIn 0 gives 30 seconds and 3600 gives
        // 1800. It is counted from now, not from when the server issued the code.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(device.ExpiresIn, 30, 1800));
        // Interval 0 polls every 2 seconds, and 60 polls every 30.
        var interval = TimeSpan.FromSeconds(Math.Clamp(device.Interval, 2, 30));

        // The deadline is checked before the delay, so the last poll can land up to one interval
        // after it.
        while (DateTimeOffset.UtcNow < deadline)
        {
            // The first poll comes one interval after the start, never at once. Cancelling here
            // throws rather than returning a result.
            await Task.Delay(interval, cancellationToken).ConfigureAwait(false);

            var result = await PollDeviceSignInAsync(device, cancellationToken).ConfigureAwait(false);
            // There is no upper cap after the clamp: 5 seconds goes to 10, then 15.
            if (result == DevicePollResult.SlowDown)
            {
                // The server asks for fewer polls: five seconds more between them from now on.
                interval += TimeSpan.FromSeconds(5);
            }
            else if (result != DevicePollResult.Pending)
            {
                return result;
            }
        }

        return DevicePollResult.Expired;
    }

    /// <summary>
    /// Returns a bearer token for the API, refreshing if needed. Null means
    /// not signed in or the session is gone - callers surface that as such.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        var current = _session;
        if (current is null)
        {
            return null;
        }
        // A token with under two minutes left is refreshed now, so it cannot expire while a
        // request is in flight.
        if (current.AccessToken is not null && current.AccessTokenExpires > DateTimeOffset.UtcNow.AddMinutes(2))
        {
            return current.AccessToken;
        }

        // Only one refresh is in flight at a time. A valid token skips the lock entirely.
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A concurrent caller may have refreshed while we waited.
            current = _session;
            if (current is null)
            {
                return null;
            }
            if (current.AccessToken is not null && current.AccessTokenExpires > DateTimeOffset.UtcNow.AddMinutes(2))
            {
                return current.AccessToken;
            }

            // Sent without a bearer token; the refresh token in the body is the credential.
            using var response = await Http.SendAsync(Post("auth/token", new
            {
                grant_type = "refresh_token",
                refresh_token = current.RefreshToken,
            }), authenticate: false, cancellationToken).ConfigureAwait(false);

            // Only 400 and 401 end the session. Any other failure throws through
            // EnsureSuccessAsync and keeps the session, so a later call can refresh again.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.BadRequest)
            {
                // The refresh token is dead; the user has to sign in again.
                logger.LogInformation("Refresh token rejected; signing out");
                ClearSession();
                return null;
            }

            await SecureHttpClient.EnsureSuccessAsync(response).ConfigureAwait(false);
            await StoreTokensAsync(response, cancellationToken).ConfigureAwait(false);
            return _session?.AccessToken;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    public async Task SignOutAsync(CancellationToken cancellationToken)
    {
        // A refresh on its way would store the session again after it is cleared: wait for it.
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Captured before clearing so its refresh token can still be revoked below.
        var current = _session;
        try
        {
            ClearSession();
        }
        finally
        {
            _refreshLock.Release();
        }

        // Nothing was signed in, so there is nothing to revoke.
        if (current is null)
        {
            return;
        }

        // Revoking the session is a courtesy to the server's session count; the local
        // sign-out above is what the user experiences. Never make them wait or retry for it.
        try
        {
            // The status of this response is never checked; only thrown failures are caught.
            using var _ = await Http.SendAsync(Post("auth/logout", new { refresh_token = current.RefreshToken }),
                authenticate: false, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or LauncherException or TaskCanceledException)
        {
            logger.LogInformation("Server logout failed; local session cleared anyway");
        }
    }

    /// <summary>
    /// Turns the signed-in account into a one-use code for the game to redeem, so the
    /// game knows who is playing without the launcher handing it a login.
    ///
    /// Returns null - never an error - when the server declines or cannot be reached,
    /// so a missing handoff never keeps someone from playing.
    /// </summary>
    // Five seconds is enough for a server that is going to answer, and not nearly
    // enough to hold the game's launch hostage while a launcher that can no longer
    // reach its server carries on trying.
    public async Task<string?> CreateGameHandoffAsync(CancellationToken cancellationToken)
    {
        if (_session is null)
        {
            return null;
        }

        // Either the caller's token or the five-second timer cancels the request.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attempt.CancelAfter(TimeSpan.FromSeconds(5));

        try
        {
            using var response = await Http.SendAsync(Post("auth/game-handoff", new { }),
                authenticate: true, attempt.Token).ConfigureAwait(false);
            // A refusal is logged with its status and returned as null, never thrown.
            if (!response.IsSuccessStatusCode)
            {
                logger.LogInformation("Game sign-in handoff refused ({Status})", (int)response.StatusCode);
                return null;
            }

            var body = await response.Content.ReadFromJsonAsync<HandoffResponse>(Json, attempt.Token)
                .ConfigureAwait(false);

            // Only a base64url code of plausible length is passed on, so a malformed
            // response never reaches the game.
            var code = body?.Code;
            // A 43-character base64url code passes. One containing '+', '/' or '=' is dropped.
            return code is { Length: >= 16 and <= 256 } && code.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
                ? code
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or LauncherException
            or OperationCanceledException or JsonException or NotSupportedException)
        {
            // A cancellation the *caller* asked for is still a cancellation - do not
            // swallow it and quietly launch the game without a code.
            cancellationToken.ThrowIfCancellationRequested();

            // Every failure reduces to the same outcome; ex.Message is all worth saying.
            logger.LogInformation("Game sign-in handoff unavailable: {Error}", ex.Message);
            return null;
        }
    }

    private async Task StoreTokensAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var tokens = await response.Content.ReadFromJsonAsync<TokenResponse>(Json, cancellationToken).ConfigureAwait(false);
        if (tokens is null || string.IsNullOrEmpty(tokens.AccessToken) || string.IsNullOrEmpty(tokens.RefreshToken))
        {
            throw new LauncherException(
                LauncherErrorKind.ServerUnavailable,
                "Sign-in failed.",
                "The server sent an invalid response. Please try again.",
                true);
        }

        // A missing DisplayName keeps the previous one. ExpiresIn 0 becomes 60 seconds and 3600
        // becomes one hour.
        _session = new StoredSession(
            tokens.RefreshToken,
            tokens.AccessToken,
            DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(tokens.ExpiresIn, 60, 86400)),
            tokens.DisplayName ?? _session?.DisplayName);

        // Never persist the access token; only the refresh token and display name are stored.
        store.Save(_session with { AccessToken = null, AccessTokenExpires = DateTimeOffset.MinValue });
    }

    private void ClearSession()
    {
        // Memory is cleared first, then the file, then the event, so handlers already see
        // IsSignedIn as false.
        _session = null;
        store.Clear();
        SignedOut?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Builds a new message on every call, because an HttpRequestMessage cannot be sent twice.
    /// </summary>
    private HttpRequestMessage Post(string relative, object body) => new(HttpMethod.Post, config.ApiUri(relative))
    {
        Content = JsonContent.Create(body, options: Json),
    };

    private SecureHttpClient Http => _http ?? throw new InvalidOperationException("AuthSession is not attached to an HTTP client.");
}

/// <summary>Where a device sign-in stands.</summary>
public enum DevicePollResult
{
    Pending,
    /// <summary>Still pending, and the server asks the client to poll less often.</summary>
    SlowDown,
    Approved,
    Denied,
    Expired,
}
