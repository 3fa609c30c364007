using System.Text;

namespace Brarivo.Manifest;

/// <summary>
/// Paths that come from a manifest or a server are relative, forward-slashed and stay inside the folder
/// they are placed in. Anything that would leave it (.., a rooted path, a drive or stream name) is refused.
/// </summary>
public static class SafeRelativePath
{
    private static readonly char[] Forbidden = ['<', '>', ':', '"', '|', '?', '*', '\0'];

    /// <summary>The path with forward slashes and no empty or "." segments.</summary>
    /// <exception cref="ArgumentException">The path is empty, rooted, climbs out with "..", or names what Windows can't hold.</exception>
    public static string Normalize(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new ArgumentException("The path is empty.", nameof(relativePath));
        var path = relativePath.Replace('\\', '/');
        if (path.StartsWith('/') || Path.IsPathRooted(path) || path.IndexOfAny(Forbidden) >= 0 || path.Any(char.IsControl))
            throw new ArgumentException($"'{relativePath}' is not a safe relative path.", nameof(relativePath));
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Where(s => s != ".").ToList();
        if (segments.Count == 0 || segments.Any(s => s == ".." || s.Trim().Length == 0 || s.EndsWith('.') || s.EndsWith(' ')))
            throw new ArgumentException($"'{relativePath}' is not a safe relative path.", nameof(relativePath));
        return string.Join('/', segments);
    }

    /// <summary>The full path of <paramref name="relativePath"/> under <paramref name="root"/>.</summary>
    /// <exception cref="ArgumentException">The result would not be inside the root.</exception>
    public static string Resolve(string root, string relativePath)
    {
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var full = Path.GetFullPath(Path.Combine(fullRoot, Normalize(relativePath)));
        if (!full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"'{relativePath}' leaves the install folder.", nameof(relativePath));
        return full;
    }

    /// <summary>The key two paths collide under on a case-insensitive disk (Windows, macOS).</summary>
    public static string CollisionKey(string relativePath) =>
        string.Join('/', relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries).Where(s => s != "."))
            .Normalize(NormalizationForm.FormC).ToUpperInvariant();
}
