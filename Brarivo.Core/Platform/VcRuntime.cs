/*
 * Lets an Unreal prerequisite installer be skipped when the HKLM registry record of the x64
 * runtime shows major.minor at or above Required.
 */
using Microsoft.Win32;
using System.IO;

namespace Brarivo.Core.Platform;

// The Unreal prerequisite installer needs no elevation when the x64 Visual C++
// runtime it installs is already present at Required or newer.
public static class VcRuntime
{
    /// <summary>
    /// Only major and minor are compared: 14.44 and 14.50 pass, 14.38 does not.
    /// </summary>
    public static readonly Version Required = new(14, 44);

    public static bool SatisfiesUnrealPrerequisites(string prerequisitePath)
    {
        // Any file whose name lacks this prefix (case-insensitive) returns false whatever runtime
        // is installed.
        if (!Path.GetFileName(prerequisitePath).StartsWith("UEPrereqSetup", StringComparison.OrdinalIgnoreCase))
            return false;

        var installed = InstalledVersion();
        return installed is not null && installed >= Required;
    }

    public static Version? InstalledVersion()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
            // The values must be DWORDs, read back as int, and Installed must equal 1.
            if (key?.GetValue("Installed") is not int installed || installed != 1)
                return null;
            if (key.GetValue("Major") is not int major || key.GetValue("Minor") is not int minor)
                return null;
            return new Version(major, minor);
        }
        catch (Exception exception) when (
            exception is System.Security.SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException)
        {
            // A registry that cannot be read is treated the same as a runtime that is not
            // installed.
            return null;
        }
    }
}
