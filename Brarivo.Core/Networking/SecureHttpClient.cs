namespace Brarivo.Core.Networking;

/// <summary>
/// HTTP client for the update transport. Redirects are followed manually so the host policy is checked
/// at every hop and a session bearer token is never forwarded anywhere but the API origin: presigned
/// storage URLs carry their own authorisation in the query string and must not receive ours.
/// </summary>
public sealed class SecureHttpClient : System.IDisposable
{
    /// <summary>
    /// Five redirects are followed; a sixth redirect response throws.
    /// </summary>
    public const int MaxRedirects = 5;

    private readonly System.Net.Http.HttpClient _client;
    private readonly IAccessTokenProvider _tokens;
    private readonly string? _apiHost;

    public NetworkPolicy Policy { get; }

    public SecureHttpClient(
        NetworkPolicy policy,
        string? apiBaseUrl,
        IAccessTokenProvider tokens,
        string userAgent,
        System.Net.Http.HttpMessageHandler? handler = null,
        int maxConnectionsPerServer = 8)
    {
        Policy = policy;
        _tokens = tokens;
        // Only the host name is compared later; with no base URL, GetAsync never attaches a token.
        _apiHost = apiBaseUrl is null ? null : new System.Uri(apiBaseUrl).Host;

        // No automatic decompression, so byte counts and hashes see exactly what the server sent;
        // gzip payloads are unpacked by the downloader. Cookies are off so no state rides along
        // between hosts.
        handler ??= new System.Net.Http.SocketsHttpHandler
        {
            // Redirects are handled here, one hop at a time, so the policy gets a vote on every target.
            AllowAutoRedirect = false,
            AutomaticDecompression = System.Net.DecompressionMethods.None,
            PooledConnectionLifetime = System.TimeSpan.FromMinutes(5),
            PooledConnectionIdleTimeout = System.TimeSpan.FromMinutes(1),
            MaxConnectionsPerServer = maxConnectionsPerServer,
            ConnectTimeout = System.TimeSpan.FromSeconds(15),
            UseCookies = false,
        };

        // The client-level timeout must not exist: big file bodies are read far longer than the
        // per-request timeout, which kills a resumable download every N minutes. Header waits are
        // bounded on the per-request token instead.
        _client = new System.Net.Http.HttpClient(handler, disposeHandler: true)
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
        _client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
    }

    /// <summary>
    /// Sends a request, following redirects under the policy. The response is returned unbuffered;
    /// the caller owns and disposes it. If a redirect crosses an origin, any Range header has still
    /// travelled with the request, so resume stays intact.
    /// </summary>
    public async System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage?> GetAsync(
        System.Uri uri,
        System.Net.Http.Headers.RangeHeaderValue? range,
        bool authenticate,
        System.Threading.CancellationToken cancellationToken,
        System.TimeSpan? headerTimeout = null)
    {
        var current = uri;
        for (var hop = 0; ; hop++)
        {
            // Checked on every hop, the first included, before any request leaves.
            Policy.EnsureAllowed(current);
            using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, current);
            // The same Range goes to every hop, so a resume survives a redirect to storage.
            request.Headers.Range = range;
            // Compared per hop, so a redirect away from the API host drops the token.
            if (authenticate && _tokens is not null && string.Equals(current.Host, _apiHost, System.StringComparison.OrdinalIgnoreCase))
            {
                var token = await _tokens.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
                if (token is not null)
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                }
            }

            // A fresh timer per hop, 30 seconds unless headerTimeout is given; it covers only the
            // wait for headers, because the body is read after this returns.
            using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeout.CancelAfter(headerTimeout ?? System.TimeSpan.FromSeconds(30));
            System.Net.Http.HttpResponseMessage response;
            // Only the timer's cancellation becomes a TimeoutException; the caller's cancellation
            // propagates unchanged.
            try
            {
                response = await _client.SendAsync(
                        request,
                        System.Net.Http.HttpCompletionOption.ResponseHeadersRead,
                        timeout.Token)
                    .ConfigureAwait(false);
            }
            catch (System.OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new System.TimeoutException("No response from " + current.Host + " within the timeout.");
            }

            // Only these five statuses are followed; 300 and 304 are returned to the caller like
            // any other response.
            if (response.StatusCode is System.Net.HttpStatusCode.MovedPermanently
                or System.Net.HttpStatusCode.Found or System.Net.HttpStatusCode.SeeOther
                or System.Net.HttpStatusCode.TemporaryRedirect or System.Net.HttpStatusCode.PermanentRedirect)
            {
                var location = response.Headers.Location;
                // Disposed before the next hop so its connection goes back to the pool.
                response.Dispose();
                if (location is null || hop >= MaxRedirects)
                {
                    // A missing Location and too many hops both surface as LoopDetected.
                    throw new System.Net.Http.HttpRequestException("Too many or invalid redirects.", null,
                        System.Net.HttpStatusCode.LoopDetected);
                }
                // A relative Location resolves against the current URL.
                var next = location.IsAbsoluteUri ? location : new System.Uri(current, location);
                // Downgrades are refused by the policy (plain HTTP is never allowed to a remote host).
                if (current.Scheme == System.Uri.UriSchemeHttps && next.Scheme != System.Uri.UriSchemeHttps)
                {
                    // Probes the policy with a plain-HTTP remote URL so the downgrade fails
                    // through the policy's own check.
                    Policy.EnsureAllowed(new System.Uri("http://downgrade.invalid/"));
                }
                current = next;
                continue;
            }
            return response;
        }
    }

    /// <summary>Reads a small response body fully, bounded by <paramref name="maxBytes"/>.</summary>
    public async System.Threading.Tasks.Task<byte[]> GetBytesAsync(
        System.Uri uri,
        bool authenticate,
        int maxBytes,
        System.Threading.CancellationToken cancellationToken)
    {
        using var response = await GetAsync(uri, null, authenticate, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response!).ConfigureAwait(false);
        // A declared Content-Length is rejected up front; the loop below still bounds bodies that
        // omit or misstate it.
        if (response!.Content.Headers.ContentLength > maxBytes)
        {
            throw new System.IO.InvalidDataException("The server response is larger than allowed.");
        }
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new System.IO.MemoryStream();
        var chunk = new byte[81920];
        using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The whole body must arrive within 60 seconds; running out surfaces as
        // OperationCanceledException, not TimeoutException.
        timeout.CancelAfter(System.TimeSpan.FromSeconds(60));
        int read;
        while ((read = await stream.ReadAsync(chunk, timeout.Token).ConfigureAwait(false)) > 0)
        {
            // Checked before writing, so the buffer never exceeds maxBytes.
            if (buffer.Length + read > maxBytes)
            {
                throw new System.IO.InvalidDataException("The server response is larger than allowed.");
            }
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// <summary>Sends a request to an allowed host with the session bearer attached when relevant.</summary>
    public async System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(
        System.Net.Http.HttpRequestMessage request,
        bool authenticate,
        System.Threading.CancellationToken cancellationToken)
    {
        Policy.EnsureAllowed(request.RequestUri!);
        // Unlike GetAsync, the token is attached whenever authenticate is set, whatever the host,
        // and the default handler returns redirects instead of following them.
        if (authenticate && _tokens is not null)
        {
            var token = await _tokens.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            if (token is not null)
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
        }
        using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(System.TimeSpan.FromSeconds(30));
        // ResponseContentRead buffers the whole body, so the 30-second limit covers the body as
        // well as the headers.
        return await _client.SendAsync(request, System.Net.Http.HttpCompletionOption.ResponseContentRead, timeout.Token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Throws a product-safe error for non-success responses. The manifest endpoint answers
    /// <c>{"error":"not_released"}</c> for an unreleased product; that is a normal, named state, so it
    /// is turned into a dedicated kind rather than surfacing as a connection failure.
    /// </summary>
    public static async System.Threading.Tasks.Task EnsureSuccessAsync(System.Net.Http.HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        var status = (int)response.StatusCode;
        // Only a 404 body is read for an error code; other statuses map by number alone.
        if (status == 404
            && await ReadErrorCodeAsync(response).ConfigureAwait(false) == LauncherException.NotReleasedCode)
        {
            throw new LauncherException(
                LauncherErrorKind.NotFound,
                "This game hasn't been released yet.",
                "It will be available to install here on release day.",
                retryable: false)
            {
                ServerCode = LauncherException.NotReleasedCode,
            };
        }
        var error = status switch
        {
            401 => new LauncherException(LauncherErrorKind.NotSignedIn, "Your sign-in has expired.", "Sign in again to continue.", retryable: false),
            403 => new LauncherException(LauncherErrorKind.NoLicense, "This account does not own the game.", "Sign in with the account you bought the game with, or buy it on the store.", retryable: false),
            404 => new LauncherException(LauncherErrorKind.NotFound, "A file is missing on the update server.", "The release may still be publishing. Try again in a few minutes.", retryable: true),
            int s when s >= 500 => LauncherException.Server(),
            _ => (System.Exception)new System.Net.Http.HttpRequestException(
                $"Server answered {status} {response.ReasonPhrase}.", null, response.StatusCode),
        };
        throw error;
    }

    private static async System.Threading.Tasks.Task<string?> ReadErrorCodeAsync(System.Net.Http.HttpResponseMessage response)
    {
        // Any failure reading or scanning the body counts as no code, so the status mapping still
        // runs.
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            var buffer = new byte[1024];
            // Only the first 1024 bytes are inspected; a marker past that reads as no code.
            var read = await stream.ReadAtLeastAsync(buffer, 2, throwOnEndOfStream: false).ConfigureAwait(false);
            var text = System.Text.Encoding.UTF8.GetString(buffer, 0, read);
            // A plain text scan, not a JSON parse: {"error": "not_released"} yields not_released,
            // the text between the first two quotes after the colon.
            const string Marker = "\"error\"";
            var at = text.IndexOf(Marker, System.StringComparison.Ordinal);
            if (at < 0)
            {
                return null;
            }
            var colon = text.IndexOf(':', at + Marker.Length);
            var quote = colon < 0 ? -1 : text.IndexOf('"', colon + 1);
            var end = quote < 0 ? -1 : text.IndexOf('"', quote + 1);
            return quote >= 0 && end > quote ? text[(quote + 1)..end] : null;
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        _client.Dispose();
    }
}
