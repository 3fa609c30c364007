/*
 * Keeps per-game install state as JSON under the data directory, with a validated game id as the
 * folder name, and mirrors the same record into a marker inside the install folder. Save and
 * WriteMarker both write through AtomicFile with the shared serializer options. Load returns null
 * for a missing, malformed, wrong-id or bad-version file.
 */
using System.IO;
using System.Text.Json;
using Brarivo.Manifest;

namespace Brarivo.Core.Updating;

/// <summary>Reads and writes <c>installed.json</c>. The manifest on
/// disk is verified against; this is the <b>trusted start</b>.</summary>
public sealed class InstallStateStore(string dataDirectory)
{
    public string DataDirectory { get; } = dataDirectory;

    /// <summary>
    /// Load, Save and Remove all resolve their path here, so an id that fails IsValidGameId throws
    /// ArgumentException before any file is touched.
    /// </summary>
    private string PathFor(string gameId) =>
        ManifestValidator.IsValidGameId(gameId)
            ? Path.Combine(DataDirectory, "games", gameId, "installed.json")
            : throw new ArgumentException("Invalid game id.", nameof(gameId));

    public InstalledGame? Load(string gameId)
    {
        var path = PathFor(gameId);
        if (!File.Exists(path)) return null;
        try
        {
            var state = JsonSerializer.Deserialize<InstalledGame>(File.ReadAllText(path), Json);
            // A file whose GameId is "b", loaded as "a", returns null rather than another game's
            // state.
            return state is not null && state.GameId == gameId && SemVersion.TryParse(state.Version, out _) ? state : null;
        }
        catch (JsonException) { return null; }
    }

    public void Save(InstalledGame state)
    {
        var path = PathFor(state.GameId);
        // The game's folder may not exist on a first save, and AtomicFile writes its .tmp file
        // beside the target.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(state, Json));
    }

    public void Remove(string gameId)
    {
        var path = PathFor(gameId);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>The marker inside the install folder, so the state can be
    /// recovered if the data directory is lost.</summary>
    public static void WriteMarker(InstallLayout layout, InstalledGame state)
    {
        Directory.CreateDirectory(layout.MetaDirectory);
        AtomicFile.WriteAllText(layout.MarkerPath, JsonSerializer.Serialize(state, Json));
    }

    public static InstalledGame? ReadMarker(InstallLayout layout)
    {
        if (!File.Exists(layout.MarkerPath)) return null;
        // Unlike Load, the marker is returned without checking its id or version.
        try { return JsonSerializer.Deserialize<InstalledGame>(File.ReadAllText(layout.MarkerPath), Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reads, and both the state
    /// file and the marker use them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
