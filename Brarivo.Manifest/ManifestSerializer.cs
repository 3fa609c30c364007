using System.Text.Json;

namespace Brarivo.Manifest;

/// <summary>A manifest that can't be read as one.</summary>
public sealed class ManifestFormatException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Reads and writes manifests as JSON (camelCase, as the API serves them).</summary>
public static class ManifestSerializer
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<GameManifest> ReadAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<GameManifest>(stream, Json, cancellationToken).ConfigureAwait(false)
                   ?? throw new ManifestFormatException("The manifest is empty.");
        }
        catch (JsonException exception)
        {
            throw new ManifestFormatException("The manifest is not valid JSON: " + exception.Message, exception);
        }
    }

    public static async Task<GameManifest> ReadFileAsync(string path, CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(path);
        return await ReadAsync(stream, cancellationToken).ConfigureAwait(false);
    }

    public static async Task WriteFileAsync(string path, GameManifest manifest)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(manifest, Json)).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }
}
