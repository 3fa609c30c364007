using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

using Brarivo.Core.Networking;
using Brarivo.Manifest;

namespace Brarivo.Core.Configuration;

/// <summary>
/// Static, non-secret launcher settings baked into a build. Changing this file changes both the API the launcher
/// talks to and the keys it trusts, so it is validated before the launcher uses it at all.
/// </summary>
public sealed record LauncherConfig
{
    public const string FileName = "launcher.config.json";

    /// <summary>
    /// The config file may contain comments and trailing commas.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    public required string ApiBaseUrl { get; init; }

    /// <summary>
    /// Extra hosts downloads may come from, handed to the network policy alongside the API base.
    /// </summary>
    public IReadOnlyList<string> DownloadHosts { get; init; } = [];

    /// <summary>Keys are signing key ids; values are base64 SubjectPublicKeyInfo DER blobs.</summary>
    public IReadOnlyDictionary<string, string> TrustedKeys { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Used when the file omits gameId, and still validated like any other value.
    /// </summary>
    public string GameId { get; init; } = "dead-air";

    public string DefaultChannel { get; init; } = ReleaseChannels.Stable;

    public string? StoreUrl { get; init; }

    public string? SupportUrl { get; init; }

    public bool AllowInsecureLocalhost { get; init; }

    public bool AnonymousDownloads { get; init; }

    /// <summary>
    /// Where to send a player to sign in, when the configured API is on another origin and therefore has no HTML
    /// login page of its own. Optional; see <see cref="SignInUri"/>.
    /// </summary>
    public string? SignInUrl { get; init; }

    /// <summary>
    /// The sign-in page the launcher should open. Without an explicit <see cref="SignInUrl"/> it is
    /// /launcher/authorize on the API base; a hosted API is a different origin with no HTML page, so a hosted build
    /// sets this explicitly.
    /// </summary>
    public Uri SignInUri =>
        string.IsNullOrEmpty(SignInUrl)
            ? new Uri(new Uri(ApiBaseUrl), "/launcher/authorize")
            : new Uri(SignInUrl);

    /// <summary>Joins an absolute API path (for example /launcher/v1/games) onto the configured base URL.</summary>
    public Uri ApiUri(string relative) =>
        new(new Uri(ApiBaseUrl.TrimEnd('/') + "/"), relative.TrimStart('/'));

    /// <summary>
    /// Built anew on each call from ApiBaseUrl and DownloadHosts.
    /// </summary>
    public NetworkPolicy CreatePolicy() =>
        NetworkPolicy.ForUrls([ApiBaseUrl], DownloadHosts, AllowInsecureLocalhost);

    public static LauncherConfig Load(string path)
    {
        if (!File.Exists(path))
        {
            throw new LauncherException(
                LauncherErrorKind.Unknown,
                "The launcher configuration is missing.",
                "Reinstall the launcher. (" + FileName + " was not found next to Launcher.exe.)",
                false);
        }

        LauncherConfig? config;
        try
        {
            // System.Text.Json enforces required members, so a file without apiBaseUrl throws
            // JsonException here.
            config = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path), Json);
        }
        catch (JsonException exception)
        {
            throw new LauncherException(LauncherErrorKind.Unknown, "The launcher configuration is damaged.", "Reinstall the launcher.", false, exception);
        }

        // A file containing only null.
        if (config is null)
        {
            throw new LauncherException(LauncherErrorKind.Unknown, "The launcher configuration is empty.", "Reinstall the launcher.", false);
        }

        // Load never returns a configuration that has not passed Validate.
        config.Validate();
        return config;
    }

    /// <summary>Rejects configurations the launcher could not run safely. Called at startup so a bad build fails once.</summary>
    public void Validate()
    {
        if (!Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var api))
        {
            throw Invalid("apiBaseUrl is not a valid URL.");
        }

        // The base must pass the same network policy that every request is held to.
        if (!CreatePolicy().IsAllowed(api, out var reason))
        {
            throw Invalid(reason);
        }

        // Checked before SignInUri is read, because building it from a malformed value would throw
        // UriFormatException instead of Invalid.
        if (!string.IsNullOrEmpty(SignInUrl) && !Uri.TryCreate(SignInUrl, UriKind.Absolute, out _))
        {
            throw Invalid("signInUrl is not a valid URL.");
        }

        // Without signInUrl, the leading "/" in "/launcher/authorize" drops any path on ApiBaseUrl
        // and keeps only its scheme, host and port.
        if (!CreatePolicy().IsAllowed(SignInUri, out reason))
        {
            throw Invalid("signInUrl: " + reason);
        }

        if (!ManifestValidator.IsValidGameId(GameId))
        {
            throw Invalid("gameId is invalid.");
        }

        if (!ReleaseChannels.IsValid(DefaultChannel))
        {
            throw Invalid("defaultChannel is invalid.");
        }

        // With no keys configured, no release signature could ever be checked.
        if (TrustedKeys.Count == 0)
        {
            throw Invalid("No release signing keys are configured.");
        }

        // Each key is parsed once here so a bad key fails at startup, not at the first
        // verification. Key ids are not checked, and a key that is not ECDSA fails as
        // CryptographicException.
        foreach (var (keyId, spki) in TrustedKeys)
        {
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki), out _);
            }
            catch (Exception exception) when (exception is FormatException or CryptographicException)
            {
                throw Invalid("A trusted signing key is not a valid public key.");
            }
        }
    }

    /// <summary>
    /// Every configuration failure is LauncherErrorKind.Unknown and carries the same reinstall
    /// advice.
    /// </summary>
    private static LauncherException Invalid(string reason) =>
        new(LauncherErrorKind.Unknown, "The launcher configuration is invalid.", reason + " Reinstall the launcher.", false);
}
