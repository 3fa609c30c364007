namespace Brarivo.Core.Auth;

using System.Text.Json;
using Brarivo.Core.Updating;

/// <summary>Where the signed-in session is kept between launcher runs.</summary>
public interface ITokenStore
{
    /// <summary>The stored session, or null when signed out.</summary>
    StoredSession? Load();
    void Save(StoredSession session);
    void Clear();
}

/// <summary>Keeps the session in one file (<see cref="Configuration.AppPaths.Tokens"/>). A missing or
/// unreadable file means signed out.</summary>
public sealed class FileTokenStore(string path) : ITokenStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public StoredSession? Load()
    {
        try
        {
            var session = JsonSerializer.Deserialize<StoredSession>(File.ReadAllText(path), Json);
            // A file holding JSON null or an empty refresh token reads as signed out.
            return string.IsNullOrEmpty(session?.RefreshToken) ? null : session;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing file throws FileNotFoundException, an IOException, and so also reads as
            // signed out.
            return null;
        }
    }

    public void Save(StoredSession session)
    {
        // GetFullPath makes sure a bare file name still has a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(session, Json));
    }

    public void Clear()
    {
        // Clearing when no file exists does nothing.
        if (File.Exists(path)) File.Delete(path);
    }
}
