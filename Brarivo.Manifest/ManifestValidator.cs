using System.Text.RegularExpressions;

namespace Brarivo.Manifest;

/// <summary>The checks a manifest passes before anything is placed by it.</summary>
public static partial class ManifestValidator
{
    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{0,62}[a-z0-9])?$")]
    private static partial Regex GameIdPattern();

    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex Sha256Pattern();

    public static bool IsValidGameId(string? gameId) => gameId is not null && GameIdPattern().IsMatch(gameId);

    /// <summary>Everything wrong with <paramref name="manifest"/>; empty when it is valid.</summary>
    public static IReadOnlyList<string> Validate(GameManifest manifest)
    {
        var problems = new List<string>();
        if (manifest.SchemaVersion != GameManifest.CurrentSchemaVersion) problems.Add($"Unsupported schema version {manifest.SchemaVersion}.");
        if (!IsValidGameId(manifest.GameId)) problems.Add("The game id is invalid.");
        if (!SemVersion.TryParse(manifest.Version, out _)) problems.Add($"'{manifest.Version}' is not a valid version.");
        if (!SemVersion.TryParse(manifest.MinimumLauncherVersion, out _)) problems.Add("The minimum launcher version is invalid.");
        if (string.IsNullOrWhiteSpace(manifest.ReleaseId) || !IsSafe(manifest.ReleaseId) || manifest.ReleaseId.Contains('/'))
            problems.Add("The release id is invalid.");
        if (!IsSafe(manifest.Executable)) problems.Add("The executable path is unsafe.");
        else if (manifest.Files.All(f => SafeRelativePath.CollisionKey(f.Path) != SafeRelativePath.CollisionKey(manifest.Executable)))
            problems.Add("The executable is not one of the files.");

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in manifest.Files)
        {
            if (!IsSafe(file.Path)) problems.Add($"'{file.Path}' is an unsafe path.");
            else if (!seen.Add(SafeRelativePath.CollisionKey(file.Path))) problems.Add($"'{file.Path}' is listed twice.");
            if (file.Size < 0) problems.Add($"'{file.Path}' has a negative size.");
            if (!Sha256Pattern().IsMatch(file.Sha256 ?? "")) problems.Add($"'{file.Path}' has an invalid SHA-256.");
            if (file.Compression is { } c && (c.Size < 0 || !Sha256Pattern().IsMatch(c.Sha256 ?? "")))
                problems.Add($"'{file.Path}' has invalid compression details.");
        }
        if (manifest.TotalSize != manifest.Files.Sum(f => f.Size)) problems.Add("The total size does not match the files.");

        foreach (var prerequisite in manifest.Prerequisites.Where(p => !IsSafe(p.Path)))
            problems.Add($"Prerequisite '{prerequisite.Path}' is an unsafe path.");
        foreach (var patch in manifest.Patches.Where(p => !IsSafe(p.Path) || !IsSafe(p.PatchUrl)
                     || !Sha256Pattern().IsMatch(p.BaseSha256 ?? "") || !Sha256Pattern().IsMatch(p.PatchHash ?? "")))
            problems.Add($"The patch for '{patch.Path}' is invalid.");
        return problems;
    }

    /// <exception cref="ManifestFormatException">The manifest is not valid.</exception>
    public static void EnsureValid(GameManifest manifest)
    {
        var problems = Validate(manifest);
        if (problems.Count > 0) throw new ManifestFormatException("The manifest is invalid: " + string.Join(" ", problems));
    }

    private static bool IsSafe(string? path)
    {
        try
        {
            SafeRelativePath.Normalize(path ?? "");
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
