namespace Brarivo.Core.Configuration;

using System.Text.Json;
using Brarivo.Manifest;
using Brarivo.Core.Updating;

/// <summary>
/// The launcher's own preferences file. Missing or corrupt files produce defaults - they
/// are a cache, and losing one must never be a user-visible error.
/// </summary>
public sealed class SettingsStore(AppPaths paths)
{
    // Settings are a cache: a file that does not parse costs the user their preferences,
    // never their session. So deserialization failures fall back to defaults only when the
    // error actually indicates a bad file - otherwise the caller, who owns the decision of
    // how to report it, gets to see it.
    public LauncherSettings Load()
    {
        if (!File.Exists(paths.Settings))
        {
            return Sanitize(new LauncherSettings());
        }

        try
        {
            var loaded = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(paths.Settings), Json);
            // A file holding the literal JSON null deserializes to null rather than throwing, so
            // it gets defaults too.
            return Sanitize(loaded ?? new LauncherSettings());
        }
        catch (JsonException)
        {
            // Corrupt JSON: defaults.
            return Sanitize(new LauncherSettings());
        }
    }

    public void Save(LauncherSettings settings)
    {
        // Save can run before anything else has created the directory.
        Directory.CreateDirectory(paths.Root);
        // Sanitizing before writing means the file only ever holds clamped values.
        AtomicFile.WriteAllText(paths.Settings, JsonSerializer.Serialize(Sanitize(settings), Json));
    }

    public static LauncherSettings Sanitize(LauncherSettings s)
    {
        var channels = ReleaseChannels.Normalize(s.Channels, s.Channel);
        // Channel is forced to the first normalized entry so the two fields always agree. Limits
        // are clamped; for example, a concurrency of 0 becomes 1 and 40 becomes 16, and a negative
        // download limit becomes 0.
        return s with
        {
            Channels = channels,
            Channel = channels[0],
            DownloadLimit = Math.Max(0, s.DownloadLimit),
            MaxConcurrentDownloads = Math.Clamp(s.MaxConcurrentDownloads, 1, 16),
        };
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
