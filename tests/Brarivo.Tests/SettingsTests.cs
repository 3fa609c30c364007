/*
 * Checks the Settings page view model over a real LauncherHost started against a StandIn server.
 * Each test body runs on the headless UI thread through LauncherUi.RunAsync. Setting a view-model
 * property is expected to write straight to the host's settings and take effect at once; a second
 * host over the same profile folder confirms what was saved. The tests cover saved settings,
 * following several release channels, sign-out, and launcher-update checks that find nothing or a
 * package whose hash fails. Membership of the xUnit "launcher" collection keeps these tests from
 * running in parallel with others in it.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using VelneTia.ViewModels;
using VelneTia.Views;

namespace Brarivo.Tests;

/// <summary>The Settings page over a real LauncherHost, as the launcher joins it.</summary>
[Collection("launcher")]
public class SettingsTests
{
    [Fact]
    public Task A_toggle_and_a_dropdown_are_saved_and_survive_a_new_launcher() => LauncherUi.RunAsync(async () =>
    {
        await using var server = await StandIn.StartAsync();
        var profile = StandIn.TempFolder();
        // The profile folder is kept so a second host can read the saved settings back.
        var ui = await LauncherUi.StartAsync(server, host: server.NewHost(profile));
        var settings = ui.Main.Settings;

        settings.AutoUpdateGame = false;
        settings.SelectedParallelDownloads = settings.ParallelDownloadOptions.Single(o => o.Value == 8);
        settings.SelectedBandwidth = settings.BandwidthOptions.Single(o => o.Label == "5 MB/s");

        // 5L << 20 is 5 × 1,048,576 = 5,242,880 bytes a second, so the "5 MB/s" option means
        // mebibytes, and the limiter picks it up without a restart.
        Assert.Equal(5L << 20, ui.Host.Limiter.BytesPerSecond);
        // A new host over the same profile sees only what was written to disk.
        using var again = server.NewHost(profile);
        Assert.False(again.Settings.AutoUpdateGame);
        Assert.Equal(8, again.Settings.MaxConcurrentDownloads);
        Assert.Equal(5L << 20, again.Settings.DownloadLimit);
    });

    [Fact]
    public Task Several_channels_can_be_followed_the_last_one_cannot_be_left_and_Home_checks_them() => LauncherUi.RunAsync(async () =>
    {
        await using var server = await StandIn.StartAsync();
        var beta = Path.Combine(server.GameFolder, "beta", "1.1.0-beta.1");
        // Copying the stable 1.0.0 files to beta/1.1.0-beta.1 publishes a beta build, giving Home
        // a second channel to list.
        StandIn.CopyFolder(Path.Combine(server.GameFolder, "stable", "1.0.0"), beta);
        var ui = await LauncherUi.StartAsync(server);
        var settings = ui.Main.Settings;
        Assert.False(settings.HasChannelWarning);

        settings.Channels.Single(c => c.Value == "beta").IsSelected = true;
        // Selecting beta is saved at once, in known-channel order after stable.
        Assert.Equal(["stable", "beta"], ui.Host.Settings.Channels);
        Assert.True(settings.HasChannelWarning);
        await ui.Home.RefreshAsync();
        // After a refresh, Home lists one build for each followed channel, in channel order.
        Assert.Equal(["1.0.0", "1.1.0-beta.1"], ui.Home.ChannelBuilds.Select(b => b.Release.Version));

        // While an install runs, the channel picker is hidden.
        ui.Main.NavigateCommand.Execute("home");
        ComboBox Picker() => ui.Find<HomeView>()!.GetVisualDescendants().OfType<ComboBox>().Single();
        Assert.True(Picker().IsVisible);
        // Pausing downloads first keeps the install busy long enough to see the picker hidden.
        ui.Host.Pause.Pause();
        var install = ui.Home.PrimaryCommand.ExecuteAsync(null);
        var dialog = await ui.DialogAsync<InstallLocationDialogViewModel>();
        dialog.Path = Path.Combine(StandIn.TempFolder(), "DEAD AIR");
        dialog.ConfirmCommand.Execute(null);
        await LauncherUi.UntilAsync(() => ui.Home.IsBusy, "the install to start");
        Assert.False(Picker().IsVisible);
        // Cancelling ends the install, so awaiting its task returns.
        ui.Home.CancelCommand.Execute(null);
        await install;

        settings.Channels.Single(c => c.Value == "stable").IsSelected = false;
        settings.Channels.Single(c => c.Value == "beta").IsSelected = false;
        // Clearing both channels leaves beta, because the last followed channel cannot be
        // deselected, and its checkbox turns back on.
        Assert.Equal(["beta"], ui.Host.Settings.Channels);
        Assert.True(settings.Channels.Single(c => c.Value == "beta").IsSelected);
    });

    [Fact]
    public Task Sign_out_clears_the_session() => LauncherUi.RunAsync(async () =>
    {
        await using var server = await StandIn.StartAsync();
        var ui = await LauncherUi.StartAsync(server);
        Assert.True(ui.Main.Settings.IsSignedIn);

        await ui.Main.Settings.SignOutCommand.ExecuteAsync(null);

        Assert.False(ui.Host.Auth.IsSignedIn);
        // Sign-out must also delete the tokens file, not only the in-memory session.
        Assert.False(File.Exists(ui.Host.Paths.Tokens));
        // The account label and Home's button change asynchronously, so the test polls for both.
        await LauncherUi.UntilAsync(() => ui.Main.AccountText == "Sign in" && ui.Home.PrimaryText == "SIGN IN", "the launcher to show signed out");
    });

    [Fact]
    public Task Checking_for_launcher_updates_with_none_published_says_so() => LauncherUi.RunAsync(async () =>
    {
        await using var server = await StandIn.StartAsync();
        var ui = await LauncherUi.StartAsync(server);

        await ui.Main.Settings.CheckLauncherUpdateCommand.ExecuteAsync(null);

        // With no launcher package published, the check reports a failure to check rather than an
        // up-to-date launcher.
        Assert.Equal("Couldn't check for updates", ui.Main.Toast);
    });

    [Fact]
    public Task A_launcher_package_that_fails_its_SHA256_leaves_the_launcher_on_its_pages() => LauncherUi.RunAsync(async () =>
    {
        await using var server = await StandIn.StartAsync();
        server.Write("launcher/stable/1.1.0.zip", "the 1.1.0 launcher package");
        var host = server.NewHost();
        // A download of 1.1.0 begun from other bytes: resumed, it does not match the published SHA-256.
        var package = Path.Combine(host.Paths.LauncherUpdates, "1.1.0", "package.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(package)!);
        // A .part file of other bytes is what a resumed download continues from, so the finished
        // package cannot match the published SHA-256.
        File.WriteAllText(Brarivo.Core.Networking.FileDownloader.PartPath(package), "other bytes");

        var ui = await LauncherUi.StartAsync(server, host: host);

        // The failed update is dropped: there is no update screen, Home still offers INSTALL, and
        // the mismatched package is not kept.
        Assert.False(ui.Main.IsUpdatingLauncher);
        Assert.Equal("INSTALL", ui.Home.PrimaryText);
        Assert.False(File.Exists(package));
    });
}
