using Brarivo.Core.Updating;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Brarivo.Core.Platform;

public sealed class GameProcessGuard : IGameProcessGuard
{
    public bool IsGameRunning(string installRoot) => FindRunning(installRoot).Count > 0;

    /// Tracks the bootstrap and everything else running from this install, including a
    /// game restarted by its own updater after the bootstrap exited.
    public static IReadOnlyList<(int Id, string Path)> FindRunning(string installRoot)
    {
        // The trailing separator stops a root "C:\Game" from matching "C:\Games\run.exe". Trimming
        // first avoids a doubled separator when the root already ends with one.
        var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot))
            + Path.DirectorySeparatorChar;
        var running = new List<(int, string)>();

        // Every process is disposed, including those skipped by the catch.
        foreach (var process in Process.GetProcesses())
        using (process)
        {
            try
            {
                var path = process.MainModule?.FileName;
                // Paths are compared case-insensitively.
                if (path is not null && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    running.Add((process.Id, path));
            }
            catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException)
            {
                // Exited mid-enumeration, or belongs to another session.
            }
        }
        return running;
    }
}
