namespace Brarivo.Core.Configuration;

/// <summary>
/// Where the launcher keeps its own state. Everything lives under %LOCALAPPDATA%\Brarivo\Launcher and never inside
/// the game folder, so reinstalling the launcher cannot delete a player's logs or sessions.
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string root)
    {
        Root = root;
    }

    /// <summary>
    /// Each access builds a new instance from the current user's local data folder.
    /// </summary>
    public static AppPaths Default => new(
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brarivo",
            "Launcher"));

    public string Root { get; }

    public string Settings => System.IO.Path.Combine(Root, "settings.json");

    public string Logs => System.IO.Path.Combine(Root, "logs");

    public string Cache => System.IO.Path.Combine(Root, "cache");

    /// <summary>
    /// Holds what FileTokenStore saves: the refresh token and display name, never the access token.
    /// </summary>
    public string Tokens => System.IO.Path.Combine(Root, "session.bin");

    public string LauncherUpdates => System.IO.Path.Combine(Root, "updates");

    /// <summary>The default install location for a game, on the drive that holds the user's local data.</summary>
    public static string DefaultInstallDirectory(string gameName)
    {
        // A local data folder on D: gives "D:\", so the default becomes D:\Games\Brarivo
        // Studios\<gameName>.
        var drive = System.IO.Path.GetPathRoot(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) ?? "C:\\";
        return System.IO.Path.Combine(drive, "Games", "Brarivo Studios", gameName);
    }
}
