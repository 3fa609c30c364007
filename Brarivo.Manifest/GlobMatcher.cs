using System.Text;
using System.Text.RegularExpressions;

namespace Brarivo.Manifest;

/// <summary>What a manifest generator leaves out of a release.</summary>
public sealed class ManifestGeneratorOptions
{
    /// <summary>Files an install may hold that no manifest lists: the shell's and the game's own leavings.</summary>
    public static IReadOnlyList<string> DefaultIgnore { get; } =
        ["**/Thumbs.db", "**/desktop.ini", "**/.DS_Store", "**/*.log", "**/*.dmp", "**/*.tmp"];
}

/// <summary>Matches forward-slashed relative paths against globs: <c>*</c> and <c>?</c> within a folder,
/// <c>**/</c> across any number of folders; case-insensitive.</summary>
public sealed class GlobMatcher(IEnumerable<string> patterns)
{
    private readonly Regex[] _patterns = patterns.Select(ToRegex).ToArray();

    public bool IsMatch(string relativePath)
    {
        var path = relativePath.Replace('\\', '/');
        return _patterns.Any(p => p.IsMatch(path));
    }

    private static Regex ToRegex(string glob)
    {
        var pattern = new StringBuilder("^");
        for (var i = 0; i < glob.Length; i++)
        {
            if (glob[i] == '*' && i + 2 < glob.Length && glob[i + 1] == '*' && glob[i + 2] == '/') { pattern.Append("(?:.*/)?"); i += 2; }
            else if (glob[i] == '*' && i + 1 < glob.Length && glob[i + 1] == '*') { pattern.Append(".*"); i++; }
            else if (glob[i] == '*') pattern.Append("[^/]*");
            else if (glob[i] == '?') pattern.Append("[^/]");
            else pattern.Append(Regex.Escape(glob[i].ToString()));
        }
        return new Regex(pattern.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
