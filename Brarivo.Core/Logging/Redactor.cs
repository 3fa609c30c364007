using System.Text.RegularExpressions;

namespace Brarivo.Core.Logging;

/// <summary>
/// Removes anything that could authenticate a player before a log line is written. Tokens must never reach a log or
/// a crash report.
/// </summary>
public static partial class Redactor
{
    public static string Redact(string text)
    {
        // Runs first: on "Authorization: Bearer abc" the field pattern would replace only
        // "Bearer", and the token would then survive.
        text = Bearer().Replace(text, "Bearer [redacted]");
        text = SecretField().Replace(text, m => m.Groups["name"].Value + m.Groups["sep"].Value + "[redacted]");
        text = UrlQuery().Replace(text, m => m.Groups["url"].Value + "?[redacted]");
        text = Pem().Replace(text, "[redacted key]");
        return text;
    }

    [GeneratedRegex(@"Bearer\s+[A-Za-z0-9\-._~+/=]+", RegexOptions.IgnoreCase)]
    private static partial Regex Bearer();

    /// <summary>
    /// The value stops at a quote, whitespace, comma, ampersand or brace, so JSON and form
    /// delimiters stay.
    /// </summary>
    [GeneratedRegex(@"(?<name>""?(?:access_?token|refresh_?token|id_?token|device_?code|password|passwd|secret|api_?key|private_?key|authorization|signature|x-amz-[a-z-]+)""?)(?<sep>\s*[:=]\s*""?)[^""\s,&}]+", RegexOptions.IgnoreCase)]
    private static partial Regex SecretField();

    [GeneratedRegex(@"(?<url>https?://[^\s?""']+)\?[^\s""']+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlQuery();

    /// <summary>
    /// Lazy, so text between two PEM blocks survives.
    /// </summary>
    [GeneratedRegex(@"-----BEGIN [A-Z ]+-----[\s\S]*?-----END [A-Z ]+-----")]
    private static partial Regex Pem();
}
