using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace VelneTia;

/// <summary>Hands an address or a folder to the desktop: the browser, Explorer (or their counterparts elsewhere).</summary>
public static class Platform
{
    /// <summary>Opens <paramref name="url"/> in the default browser; false when nothing could open it.</summary>
    public static bool OpenUrl(string url) => Open(url);

    /// <summary>Shows <paramref name="path"/> in the file manager; false when nothing could show it.</summary>
    public static bool OpenFolder(string path) => Open(path);

    private static bool Open(string target)
    {
        var start = OperatingSystem.IsWindows() ? new ProcessStartInfo(target) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", [target]);
        try
        {
            Process.Start(start)?.Dispose();
            return true;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }
}

/// <summary>Windows shortcuts (.lnk) through the shell. Where there is no Windows shell, making one fails with a
/// <see cref="COMException"/>, as it does when the shell refuses.</summary>
public static class ShellShortcuts
{
    public static void CreateDesktop(string name, string target, string workingDirectory, string description) =>
        Create(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name, target, workingDirectory, description);

    public static void CreateStartMenu(string name, string target, string workingDirectory, string description) =>
        Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Brarivo Studios"),
            name, target, workingDirectory, description);

    private static void Create(string folder, string name, string target, string workingDirectory, string description)
    {
        var shellType = OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("WScript.Shell") : null;
        if (shellType is null || string.IsNullOrEmpty(folder))
            throw new COMException("The Windows shell is not available to create shortcuts.");

        Directory.CreateDirectory(folder);
        dynamic shell = Activator.CreateInstance(shellType)!;
        var link = shell.CreateShortcut(Path.Combine(folder, name + ".lnk"));
        link.TargetPath = target;
        link.WorkingDirectory = workingDirectory;
        link.Description = description;
        link.Save();
    }
}
