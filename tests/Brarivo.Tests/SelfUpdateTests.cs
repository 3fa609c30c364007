/*
 * Drives the launcher's self-update end to end against a StandIn server. Prepare makes a 1.0.0
 * folder holding the built Updater files and a shell-script launcher, and publishes a 1.1.0 zip
 * under launcher/stable. CheckAsync finds the newer version, DownloadAsync stages the package, and
 * HandOff starts the Updater. The Updater either swaps the files in and relaunches with --updated,
 * or, when the hash fails, keeps the old files and relaunches with --update-failed. Each script
 * writes its version and arguments to started.txt, which StartedAsync polls to see which launcher
 * ran.
 */
using System.IO.Compression;
using Brarivo.Core.Networking;

namespace Brarivo.Tests;

/// <summary>The launcher's self-update: check, download, hand-off to the Updater, which swaps the files and relaunches.</summary>
public class SelfUpdateTests
{
    /// <summary>A stand-in launcher executable: it records the version it is and the arguments it was started with.</summary>
    private static void WriteLauncher(string folder, string version)
    {
        var path = Path.Combine(folder, "VelneTia.exe");
        // The script writes its own version and every argument to started.txt beside itself, so a
        // relaunch reads back as, for example, "1.1.0 --updated".
        File.WriteAllText(path, $"#!/bin/sh\necho \"{version} $*\" > \"$(dirname \"$0\")/started.txt\"\n");
        // Without the user execute bit the script could not be started as a program.
        File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
    }

    /// <summary>A launcher folder at 1.0.0 with the Updater beside it, and a 1.1.0 package published on the stand-in.</summary>
    private static string Prepare(StandIn server)
    {
        var installed = StandIn.TempFolder();
        // Copies every Updater.* file from the test output, so the Updater sits beside the
        // launcher it replaces.
        foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory, "Updater.*"))
            File.Copy(file, Path.Combine(installed, Path.GetFileName(file)));
        WriteLauncher(installed, "1.0.0");

        var next = StandIn.TempFolder();
        WriteLauncher(next, "1.1.0");
        Directory.CreateDirectory(Path.Combine(server.Data, "launcher", "stable"));
        // The zip is written into the server's data folder as launcher/stable/1.1.0.zip, the
        // version CheckAsync on stable must report.
        ZipFile.CreateFromDirectory(next, Path.Combine(server.Data, "launcher", "stable", "1.1.0.zip"));
        return installed;
    }

    private static async Task<string> StartedAsync(string folder)
    {
        var started = Path.Combine(folder, "started.txt");
        // The length check also waits out the moment when the file exists but is still empty.
        await LauncherUi.UntilAsync(() => File.Exists(started) && File.ReadAllText(started).Length > 0, "the launcher to be started again");
        return File.ReadAllText(started).Trim();
    }

    [Fact]
    public async Task A_newer_launcher_is_downloaded_and_the_Updater_swaps_it_in_and_relaunches_it()
    {
        await using var server = await StandIn.StartAsync();
        var installed = Prepare(server);
        var profile = StandIn.TempFolder();
        using var host = server.NewHost(profile, "1.0.0", installed);

        var check = await host.SelfUpdater.CheckAsync("stable", default);
        Assert.Equal("1.1.0", check.AvailableUpdate!.Version);
        var reports = new List<TransferSnapshot>();
        var staged = await host.SelfUpdater.DownloadAsync(check.AvailableUpdate, new SyncProgress<TransferSnapshot>(reports.Add), default);
        // The last progress report must show the download complete.
        Assert.Equal(100, reports[^1].Percent);

        using (var updater = host.SelfUpdater.HandOff(staged, Path.Combine(profile, "updater.log"), waitForThisProcess: false))
            await updater.WaitForExitAsync();

        Assert.Equal("1.1.0 --updated", await StartedAsync(installed));
        // The Updater files remain after the swap.
        Assert.True(File.Exists(Path.Combine(installed, "Updater.exe")));

        // The next start, at 1.1.0, removes the package it was updated from.
        using var updated = server.NewHost(profile, "1.1.0", installed);
        // CleanUp at the new version removes the whole staged folder, not only the package file.
        updated.SelfUpdater.CleanUp();
        Assert.False(Directory.Exists(Path.GetDirectoryName(staged.PackagePath)));
    }

    [Fact]
    public async Task A_package_whose_hash_does_not_match_leaves_the_old_launcher_and_says_the_update_failed()
    {
        await using var server = await StandIn.StartAsync();
        var installed = Prepare(server);
        using var host = server.NewHost(installDirectory: installed);
        var check = await host.SelfUpdater.CheckAsync("stable", default);
        var staged = await host.SelfUpdater.DownloadAsync(check.AvailableUpdate!, null, default);
        // Bytes appended after the download change the package's hash, so the Updater must reject
        // it.
        await File.AppendAllTextAsync(staged.PackagePath, "tampered");

        using (var updater = host.SelfUpdater.HandOff(staged, Path.Combine(StandIn.TempFolder(), "updater.log"), waitForThisProcess: false))
            await updater.WaitForExitAsync();

        Assert.Equal("1.0.0 --update-failed", await StartedAsync(installed));
        // The script still carries 1.0.0, so nothing was swapped in.
        Assert.Contains("1.0.0", File.ReadAllText(Path.Combine(installed, "VelneTia.exe")));
    }
}
