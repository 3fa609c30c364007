/*
 * Collects candidate game directories from the uninstall entry's InstallLocation across the
 * current-user and local-machine hives, in both 64-bit and 32-bit registry views, and passes each
 * one to Inspect. A directory is kept when it holds the game executable or the launcher's install
 * marker, and a marker replaces the registry's source and version. Find keeps the first occurrence
 * of each directory, so a later hive or view naming the same folder adds nothing. Each candidate
 * also records whether the directory is writable, which IsWritable tests by creating and deleting
 * a probe file.
 */
using Brarivo.Core.Updating;
using Microsoft.Win32;
using System.IO;
using System.Security;

namespace Brarivo.Core.Platform;

// Where the game already lives, as recorded by the web installer's uninstall entry.
// Inspection only: the registry is a hint naming a directory to look in, never proof
// of anything. A directory holding the launcher's own install marker is reported as
// a launcher installation.
public static class ExistingInstalls
{
    /// <summary>
    /// The uninstall key name that RegistryLocations appends to the Uninstall path in every hive
    /// and view.
    /// </summary>
    public const string WebInstallerAppId = "{A4DF8388-C4C4-4A61-855E-553E0D9D8328}_is1";

    public static IReadOnlyList<InstallCandidate> Find(string executableName)
    {
        var candidates = new List<InstallCandidate>();
        // Locations arrive in the order current-user 64-bit, current-user 32-bit, local-machine
        // 64-bit, local-machine 32-bit, so an earlier entry's version wins for a shared directory.
        foreach (var (path, source, version) in RegistryLocations())
        {
            var candidate = Inspect(path, source, version, executableName);
            // Inspect returns full paths and SamePath ignores case and a trailing separator, so
            // "C:\Games\X\" and "c:\games\x" count as one directory.
            if (candidate is not null && !candidates.Any(r => SamePath(r.Path, candidate.Path)))
                candidates.Add(candidate);
        }
        return candidates;
    }

    public static InstallCandidate? Inspect(string path, InstallSource source, string? version, string executableName)
    {
        // A blank or missing location yields null rather than an exception.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return null;

        var full = Path.GetFullPath(path);
        // A launcher marker outranks the registry hint: the source becomes Launcher and the
        // version comes from the marker.
        var marker = InstallStateStore.ReadMarker(new InstallLayout(full));
        if (marker is not null)
        {
            source = InstallSource.Launcher;
            version = marker.Version;
        }

        var hasExecutable = File.Exists(Path.Combine(full, executableName));
        // A marker without the executable is still reported, with hasExecutable false, so the
        // caller can tell the two cases apart.
        if (!hasExecutable && marker is null)
            return null;

        return new InstallCandidate(full, source, version, IsWritable(full), hasExecutable);
    }

    public static bool IsWritable(string directory)
    {
        // A fresh random name keeps concurrent probes from colliding with each other or with an
        // existing file.
        var probe = Path.Combine(directory, ".brarivo-write-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            File.WriteAllBytes(probe, Array.Empty<byte>());
            File.Delete(probe);
            return true;
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            // Only access and I/O failures mean "not writable"; any other exception reaches the
            // caller.
            return false;
        }
    }

    private static IEnumerable<(string Path, InstallSource Source, string? Version)> RegistryLocations()
    {
        // Four hive and view combinations are read, each independently.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            string? location = null;
            string? version = null;
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var key = root.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + WebInstallerAppId);
                // The "as string" casts turn a missing value, or a value of another type, into
                // null, so such an entry yields nothing.
                location = key?.GetValue("InstallLocation") as string;
                version = key?.GetValue("DisplayVersion") as string;
            }
            catch (Exception exception) when (
                exception is UnauthorizedAccessException or SecurityException or IOException or PlatformNotSupportedException)
            {
                // An unreadable hive contributes nothing; the other hives still count.
            }

            if (location is not null)
                yield return (location, InstallSource.WebInstaller, version);
        }
    }

    private static bool SamePath(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b),
            StringComparison.OrdinalIgnoreCase);
}
