using System.Linq;

namespace Brarivo.Core.Networking;

/// <summary>
/// Decides which hosts the launcher is allowed to talk to and over what scheme. Manifest URLs, chunk
/// URLs and repair URLs all come from JSON the launcher downloads, so without this they would be an
/// open proxy for whatever the user points the updater at.
/// </summary>
public sealed class NetworkPolicy
{
    private readonly string[] _hosts;

    public NetworkPolicy(System.Collections.Generic.IEnumerable<string> allowedHosts, bool allowInsecureLocalhost = false)
    {
        // Entries are lowercased to match the lowercased host in IsAllowed. Blank and duplicate
        // entries are dropped.
        _hosts = [.. allowedHosts.Select(h => h.Trim().ToLowerInvariant()).Where(h => h.Length > 0).Distinct()];
        AllowInsecureLocalhost = allowInsecureLocalhost;
    }

    /// <summary>Plain HTTP is allowed to loopback. Only ever set to true by a local development build.</summary>
    public bool AllowInsecureLocalhost { get; }

    public static NetworkPolicy ForUrls(
        System.Collections.Generic.IEnumerable<string> urls,
        System.Collections.Generic.IEnumerable<string>? extraHosts = null,
        bool allowInsecureLocalhost = false)
    {
        // Blank URLs are skipped, and a relative or malformed URL throws here. Each URL
        // contributes its exact host, never a wildcard.
        var hosts = urls.Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => new System.Uri(u).Host).Concat(extraHosts ?? []);
        return new NetworkPolicy(hosts, allowInsecureLocalhost);
    }

    public bool IsAllowed(System.Uri uri, out string reason)
    {
        reason = "";
        if (!uri.IsAbsoluteUri)
        {
            reason = "URL is not absolute.";
            return false;
        }
        // User info is rejected outright, even on an allowed host.
        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            reason = "URL contains credentials.";
            return false;
        }

        var loopback = uri.IsLoopback;
        // HTTP passes only when the scheme is http, the host is loopback, and the flag is set.
        if (uri.Scheme != System.Uri.UriSchemeHttps
            && !(uri.Scheme == System.Uri.UriSchemeHttp && loopback && AllowInsecureLocalhost))
        {
            reason = "Only HTTPS connections are allowed.";
            return false;
        }

        var host = uri.Host.ToLowerInvariant();
        // With an empty allow-list, every host is rejected.
        if (!_hosts.Any(allowed => Matches(allowed, host)))
        {
            reason = "Host '" + host + "' is not an allowed update host.";
            return false;
        }
        return true;
    }

    public void EnsureAllowed(System.Uri uri)
    {
        if (!IsAllowed(uri, out var reason))
        {
            // Not retryable, because the same manifest would yield the same address again.
            throw new LauncherException(
                LauncherErrorKind.UnsafeContent,
                "The update server sent an address the launcher does not trust.",
                reason + " Please try again later or contact support.",
                retryable: false);
        }
    }

    private static bool Matches(string allowed, string host)
    {
        // Exact match always. A leading "*." additionally allows that host's subdomains only, never the
        // bare parent, and a lookalike host that merely ends with the same characters without the dot
        // separator does not match. An attacker who could publish a manifest pointing at their own
        // lookalike host must not be able to slip past the suffix check.
        if (!allowed.StartsWith("*.", System.StringComparison.Ordinal))
        {
            return host == allowed;
        }
        // For example, "*.example.com" keeps ".example.com", so "cdn.example.com" matches and
        // "badexample.com" lacks the dot. The length test rejects a host that is only the suffix.
        return host.EndsWith(allowed[1..], System.StringComparison.Ordinal) && host.Length > allowed.Length - 1;
    }

    /// <summary>Path/host only, for log lines. Never log query strings: they can carry session tokens.</summary>
    public static string Redact(System.Uri uri) => uri.IsAbsoluteUri ? uri.GetLeftPart(System.UriPartial.Path) : "(relative)";
}
