// The Updater: swaps the launcher's files for a downloaded package while the launcher is not running.
//
//   Updater.exe --install-dir DIR --package package.zip --sha256 HEX --launcher VelneTia.exe --log FILE [--pid N]
//
// Waits for --pid to exit, checks the package's SHA-256, puts every file of the package in place (the old ones are
// kept until all new ones are in, and put back if anything fails), then starts --launcher from --install-dir with
// --updated, or with --update-failed when the old files are back. What it does goes to --log.
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;

string Option(string name) =>
    Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : throw new ArgumentException("Missing " + name);

var installDir = Path.GetFullPath(Option("--install-dir"));
var package = Option("--package");
var launcher = Option("--launcher");
var logFile = Option("--log");
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFile))!);
void Log(string message) => File.AppendAllText(logFile, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}{Environment.NewLine}");

Log($"Updating {installDir} from {package}");
if (Array.IndexOf(args, "--pid") >= 0)
{
    try
    {
        using var running = Process.GetProcessById(int.Parse(Option("--pid")));
        Log($"Waiting for the launcher (pid {running.Id}) to exit");
        if (!running.WaitForExit(TimeSpan.FromMinutes(2)))
            Log("The launcher is still running; trying anyway");
    }
    catch (ArgumentException)
    {
        // Already gone.
    }
}

var outcome = "--update-failed";
var staging = Path.Combine(installDir, ".update-new");
var backup = Path.Combine(installDir, ".update-old");
var placed = new List<(string Live, bool HadOld)>();
var keepBackup = false;
try
{
    await using (var stream = File.OpenRead(package))
    {
        var actual = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
        if (!string.Equals(actual, Option("--sha256"), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"The package's SHA-256 is {actual}, not the one published.");
    }

    foreach (var folder in new[] { staging, backup })
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    ZipFile.ExtractToDirectory(package, staging); // refuses entries that would leave the folder

    foreach (var fresh in Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories))
    {
        var relative = Path.GetRelativePath(staging, fresh);
        var live = Path.Combine(installDir, relative);
        var hadOld = File.Exists(live);
        if (hadOld)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(backup, relative))!);
            File.Move(live, Path.Combine(backup, relative));
        }
        placed.Add((live, hadOld));
        Directory.CreateDirectory(Path.GetDirectoryName(live)!);
        File.Move(fresh, live);
    }

    Log($"Replaced {placed.Count} files");
    outcome = "--updated";
}
catch (Exception ex)
{
    Log("Update failed: " + ex.Message);
    foreach (var (live, hadOld) in Enumerable.Reverse(placed))
    {
        try
        {
            if (File.Exists(live)) File.Delete(live);
            if (hadOld) File.Move(Path.Combine(backup, Path.GetRelativePath(installDir, live)), live);
        }
        catch (Exception restore) when (restore is IOException or UnauthorizedAccessException)
        {
            Log($"Could not put back {live}: {restore.Message}");
            keepBackup = true;
        }
    }
    if (placed.Count > 0) Log(keepBackup ? $"Not every previous file is back; they are kept in {backup}" : "The previous files are back");
}
finally
{
    foreach (var folder in keepBackup ? new[] { staging } : new[] { staging, backup })
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
}

Log($"Starting {launcher} {outcome}");
Process.Start(new ProcessStartInfo(Path.Combine(installDir, launcher), [outcome]) { WorkingDirectory = installDir, UseShellExecute = false })?.Dispose();
return outcome == "--updated" ? 0 : 1;
