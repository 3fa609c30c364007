/*
 * Drives GameService status checks and a first install against a local server that each test
 * starts with its own host, then checks the state, account problem, offline flag and latest
 * version it reports. Tests sign in and grant ownership in that order before the check they
 * target. They change the outcome by rewriting served JSON files or disposing the server between
 * refreshes, so one host sees several states in turn.
 */
using Brarivo.Core;
using Brarivo.Core.Updating;
using Brarivo.Core.Verification;

namespace Brarivo.Tests;

/// <summary>The status check and a first install through GameService as LauncherHost builds it, against the stand-in.</summary>
public class GameServiceTests
{
    [Fact]
    public async Task The_status_follows_the_account_signed_out_unowned_then_owned()
    {
        // await using disposes the server at the end of the test, so every test gets a fresh
        // server with the 1.0.0 stable release.
        await using var server = await StandIn.StartAsync();
        using var host = server.NewHost();

        // The channel list holds only stable; default passes no cancellation. Comparing state and
        // account as one tuple makes a failure show both values at once.
        var signedOut = await host.Game.RefreshAsync(["stable"], default);
        Assert.Equal((GameState.NotInstalled, AccountProblem.SignInRequired), (signedOut.State, signedOut.Account));

        await server.SignInAsync(host);
        var unowned = await host.Game.RefreshAsync(["stable"], default);
        Assert.Equal((GameState.NotInstalled, AccountProblem.NoLicense), (unowned.State, unowned.Account));

        // The grant only matters once signed in: the same refresh moves from NoLicense to None.
        await server.GrantAsync();
        var owned = await host.Game.RefreshAsync(["stable"], default);
        // Offline is false here because the server answered; compare the last test, where the same
        // release comes back with Offline true.
        Assert.Equal((GameState.NotInstalled, AccountProblem.None, false), (owned.State, owned.Account, owned.Offline));
        Assert.Equal("1.0.0", owned.Latest!.Version);
    }

    [Fact]
    public async Task Maintenance_not_released_and_an_empty_channel_each_have_their_state()
    {
        await using var server = await StandIn.StartAsync();
        using var host = server.NewHost();
        await server.SignInAsync(host);
        await server.GrantAsync();

        // The beta channel has no release on the server, so it reports NoRelease while stable,
        // checked next, still has one.
        Assert.Equal(GameState.NoRelease, (await host.Game.RefreshAsync(["beta"], default)).State);

        server.Write("games/dead-air/game.json", """{ "released": false }""");
        Assert.Equal(GameState.ComingSoon, (await host.Game.RefreshAsync(["stable"], default)).State);

        // game.json still says unreleased at this point, so the expected Maintenance shows that
        // maintenance is reported ahead of ComingSoon.
        server.Write("status.json", """{ "maintenance": true, "message": "Back at noon." }""");
        var maintenance = await host.Game.RefreshAsync(["stable"], default);
        Assert.Equal((GameState.Maintenance, "Back at noon."), (maintenance.State, maintenance.Message));
    }

    [Fact]
    public async Task A_release_that_needs_a_newer_launcher_asks_for_a_launcher_update()
    {
        await using var server = await StandIn.StartAsync();
        using var host = server.NewHost();
        await server.SignInAsync(host);
        await server.GrantAsync();
        var release = Path.Combine(server.GameFolder, "stable", "1.0.0", "release.json");
        // The plain text replace depends on the exact spacing in release.json; if the text doesn't
        // match, nothing changes and the state check fails instead.
        File.WriteAllText(release, File.ReadAllText(release).Replace("\"minimumLauncherVersion\": \"1.0.0\"", "\"minimumLauncherVersion\": \"2.0.0\""));

        var status = await host.Game.RefreshAsync(["stable"], default);

        Assert.Equal(GameState.LauncherUpdateRequired, status.State);
        // Latest is still filled in, so the release is known even though it can't be installed
        // yet.
        Assert.Equal("1.0.0", status.Latest!.Version);
    }

    [Fact]
    public async Task When_the_server_is_gone_after_a_good_check_the_cached_release_is_shown_offline()
    {
        // No await using here, because the test disposes the server itself part-way through to cut
        // the connection.
        var server = await StandIn.StartAsync();
        using var host = server.NewHost();
        await server.SignInAsync(host);
        await server.GrantAsync();
        // This first refresh must succeed online so that a release is cached for the offline
        // refresh after the server is gone.
        Assert.False((await host.Game.RefreshAsync(["stable"], default)).Offline);

        await server.DisposeAsync();
        var status = await host.Game.RefreshAsync(["stable"], default);

        Assert.True(status.Offline);
        Assert.Equal("1.0.0", status.Latest!.Version);
    }

    [Fact]
    public async Task A_first_install_downloads_every_file_and_verifies()
    {
        await using var server = await StandIn.StartAsync();
        using var host = server.NewHost();
        await server.SignInAsync(host);
        await server.GrantAsync();
        var status = await host.Game.RefreshAsync(["stable"], default);
        var folder = Path.Combine(StandIn.TempFolder(), "DEAD AIR");
        // Stages are collected in the order they are reported, so the last entry is the final
        // stage.
        var stages = new List<InstallStage>();

        // SyncProgress makes every stage land in the list before InstallAsync returns; a
        // Progress<T> could still be posting reports when the assertions run.
        var installed = await host.Game.InstallAsync(status.Latest!, folder, VerifyDepth.Quick,
            new SyncProgress<InstallProgress>(p => stages.Add(p.Stage)), null, default);

        Assert.Equal(("1.0.0", "stable"), (installed.Version, installed.Channel));
        // After a quick-verified install, a full VerifyAsync over the installed files is expected
        // to find nothing to fix.
        Assert.True((await host.Game.VerifyAsync(null, default)).IsHealthy);
        Assert.Equal(File.ReadAllBytes(Path.Combine(server.GameFolder, "stable", "1.0.0", "files", "DeadAir.exe")),
            File.ReadAllBytes(Path.Combine(folder, "DeadAir.exe")));
        Assert.Contains(InstallStage.Downloading, stages);
        // The last report must be Done, not just any report along the way.
        Assert.Equal(InstallStage.Done, stages[^1]);
        Assert.Equal(GameState.Ready, (await host.Game.RefreshAsync(["stable"], default)).State);
    }
}

/// <summary>Reports on the calling thread, so a test sees every report before the call returns.</summary>
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the callback directly on the reporting thread, whereas Progress&lt;T&gt; posts it
    /// through the captured SynchronizationContext or the thread pool.
    /// </summary>
    public void Report(T value) => report(value);
}
