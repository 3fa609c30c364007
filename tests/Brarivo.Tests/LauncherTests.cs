/*
 * Drives the Avalonia launcher window through its view models against a local server, checking
 * button text, toasts, dialogs, files on disk and the saved install state. Each test runs inside
 * LauncherUi.RunAsync and starts a server and a UI bound to a host. Commands that raise dialogs
 * are started without awaiting. The test then takes each dialog from LauncherUi.DialogAsync and
 * confirms, closes or retries it before awaiting the command's task. Errors are provoked on disk:
 * a file where a folder must go, a missing execute bit, a newer version folder. The launcher
 * collection stops these tests from running in parallel with each other.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using Brarivo.Core;
using Brarivo.Core.Updating;
using Microsoft.Extensions.Logging.Abstractions;
using VelneTia.ViewModels;
using VelneTia.Views;

namespace Brarivo.Tests;

/// <summary>The launcher's jobs through MainViewModel and HomeViewModel as the window joins them.</summary>
[Collection("launcher")]
public class LauncherTests
{
    [Fact]
    public Task The_window_opens_on_Library_and_shows_each_page_and_dialog_from_its_template() => LauncherUi.RunAsync(async () =>
    {
        await using var server = await StandIn.StartAsync();
        // The window opens with no account and no ownership, so only navigation and dialogs are
        // exercised here.
        var ui = await LauncherUi.StartAsync(server, signedIn: false, owned: false);

        Assert.True(ui.Main.IsLibrary);
        Assert.NotNull(ui.Find<LibraryView>());
        // NavigateCommand takes a page key string; each page is found through the view built from
        // its template.
        ui.Main.NavigateCommand.Execute("home");
        Assert.NotNull(ui.Find<HomeView>());
        ui.Main.NavigateCommand.Execute("settings");
        Assert.NotNull(ui.Find<SettingsView>());

        // Starts the dialog without awaiting, waits until it is the current dialog, and finds its
        // view. It then closes it with false and expects the awaited result to be that same false,
        // so closing hands its value back through the task.
        async Task Shows<TView>(DialogViewModel dialog) where TView : Control
        {
            var shown = ui.Main.ShowDialogAsync(dialog);
            await LauncherUi.UntilAsync(() => ui.Main.Dialog == dialog, "the dialog");
            Assert.NotNull(ui.Find<TView>());
            dialog.Close(false);
            Assert.False(await shown);
        }
        await Shows<ErrorDialog>(ErrorDialogViewModel.From(new LauncherException(LauncherErrorKind.Unknown, "Title", "Advice")));
        await Shows<ConfirmDialog>(new ConfirmDialogViewModel("Sure?", "Really.", "Yes", destructive: true));
        await Shows<InstallLocationDialog>(new InstallLocationDialogViewModel(StandIn.TempFolder(), 1, "Where?", "Install"));
        await Shows<SignInDialog>(new SignInDialogViewModel(server.BaseUrl));
        // After four dialogs each closed in turn, none is left showing.
        Assert.False(ui.Main.HasDialog);

        ui.Main.ShowToast("Hello");
        Assert.True(ui.Main.HasToast);
    });

    [Fact]
    public Task Library_and_Home_follow_the_account_and_the_service() => LauncherUi.RunAsync(async () =>
    {
        await using var server = await StandIn.StartAsync();
        var ui = await LauncherUi.StartAsync(server, signedIn: false, owned: false);
        // Signed out, the home button asks for sign-in and the library shows no ownership.
        Assert.Equal("SIGN IN", ui.Home.PrimaryText);
        Assert.False(ui.Main.Library.HasOwnership);

        // Library and Home are refreshed by hand after each account change before their text is
        // checked.
        await server.SignInAsync(ui.Host);
        await ui.Main.Library.RefreshAsync();
        await ui.Home.RefreshAsync();
        Assert.Equal("NOT ON THIS ACCOUNT", ui.Main.Library.OwnershipText);
        Assert.Equal("GET DEAD AIR", ui.Home.PrimaryText);

        await server.GrantAsync();
        await ui.Main.Library.RefreshAsync();
        await ui.Home.RefreshAsync();
        Assert.Equal("IN YOUR LIBRARY", ui.Main.Library.OwnershipText);
        Assert.Equal("INSTALL", ui.Home.PrimaryText);

        // status.json is replaced whole, so maintenance shows until the next write, which drops
        // the flag.
        server.Write("status.json", """{ "maintenance": true, "message": "Back soon." }""");
        await ui.Home.RefreshAsync();
        Assert.Equal(("RETRY", "Servers under maintenance"), (ui.Home.PrimaryText, ui.Home.StatusTitle));

        // Only a minimum launcher version above the running one is served now, and the button
        // turns to UPDATE LAUNCHER.
        server.Write("status.json", """{ "minimumLauncherVersion": "9.0.0" }""");
        await ui.Home.RefreshAsync();
        Assert.Equal("UPDATE LAUNCHER", ui.Home.PrimaryText);
    });

    [Fact]
    public Task Install_goes_through_the_location_dialog_and_finishes_though_shortcuts_cannot_be_made() => LauncherUi.RunAsync(async () =>
    {
        await using var server = await StandIn.StartAsync();
        var ui = await LauncherUi.StartAsync(server);
        var folder = Path.Combine(StandIn.TempFolder(), "DEAD AIR");

        // Not awaited: the install waits on the location dialog, which the test fills in below.
        var install = ui.Home.PrimaryCommand.ExecuteAsync(null);
        var dialog = await ui.DialogAsync<InstallLocationDialogViewModel>();
        // An empty path raises a warning and keeps confirm disabled.
        dialog.Path = "";
        Assert.True(dialog.HasWarning);
        Assert.False(dialog.ConfirmCommand.CanExecute(null));
        var existing = StandIn.TempFolder();
        // A folder already holding DeadAir.exe triggers the visible already-installed text, found
        // among the dialog's visible TextBlocks.
        File.WriteAllText(Path.Combine(existing, "DeadAir.exe"), "");
        dialog.Path = existing;
        Assert.Contains(ui.Find<InstallLocationDialog>()!.GetVisualDescendants().OfType<TextBlock>(),
            t => t.IsVisible && t.Text?.StartsWith("DEAD AIR is already installed here") == true);
        dialog.Path = folder;
        // A fresh folder under a new temp folder is accepted.
        Assert.True(dialog.ConfirmCommand.CanExecute(null));
        dialog.ConfirmCommand.Execute(null);

        // The prerequisite can't run without its execute bit; TRY AGAIN after setting it finishes the install.
        var error = await ui.DialogAsync<ErrorDialogViewModel>();
        // The prerequisite error offers a retry, and the install task stays pending until it is
        // answered.
        Assert.True(error.CanRetry);
        LauncherUi.MakeExecutable(folder);
        error.RetryCommand.Execute(null);
        // The install finishes only after the retry, which runs the prerequisite once the execute
        // bit is set.
        await install;

        Assert.Equal("PLAY", ui.Home.PrimaryText);
        Assert.True(File.Exists(Path.Combine(folder, "DeadAir.exe")));
        Assert.True(File.Exists(Path.Combine(folder, "Redist", "prereq.log")));
        // The install still ends on PLAY; the failed shortcut only shows up as a toast.
        Assert.Contains("shortcut could not be created", ui.Main.Toast);
        // The chosen folder is saved as the install directory in settings.
        Assert.Equal(folder, ui.Host.Settings.InstallDirectory);
    });

    [Fact]
    public Task Play_hands_the_account_to_the_game_shows_it_running_and_notices_its_exit() => LauncherUi.RunAsync(async () =>
    {
        await using var server = await StandIn.StartAsync();
        var ui = await LauncherUi.StartAsync(server);
        var folder = Path.Combine(StandIn.TempFolder(), "DEAD AIR");
        // The prerequisite's failure at install, not tried again, leaves it to the first PLAY.
        var install = ui.Home.PrimaryCommand.ExecuteAsync(null);
        var dialog = await ui.DialogAsync<InstallLocationDialogViewModel>();
        dialog.Path = folder;
        dialog.ConfirmCommand.Execute(null);
        (await ui.DialogAsync<ErrorDialogViewModel>()).Close(false);
        await install;
        LauncherUi.MakeExecutable(folder);
        // The saved state is read before PLAY so its LastVerified can be compared with the one
        // saved after.
        var installed = ui.Host.States.Load("dead-air")!;

        // PLAY is expected to verify the files, which changes LastVerified, and to run the
        // prerequisite left over from install.
        await ui.Home.PrimaryCommand.ExecuteAsync(null);

        Assert.Equal("RUNNING", ui.Home.PrimaryText);
        Assert.True(File.Exists(Path.Combine(folder, "Redist", "prereq.log")));
        Assert.NotEqual(installed.LastVerified, ui.Host.States.Load("dead-air")!.LastVerified);
        Assert.Equal(WindowState.Minimized, ui.Window.WindowState);
        var handoff = Path.Combine(folder, "handoff.log");
        // The game writes handoff.log on start; its first space-separated token is the handoff
        // code, which must be at least 16 characters.
        await LauncherUi.UntilAsync(() => File.Exists(handoff) && File.ReadAllText(handoff).Length > 0, "the game to start");
        var code = File.ReadAllText(handoff).Split(' ')[0];
        Assert.True(code.Length >= 16, "the game got no handoff code: " + code);

        // Kills every process whose command line contains the install folder, so the game's exit
        // comes soon after it started.
        foreach (var process in System.Diagnostics.Process.GetProcesses().Where(p => CommandLine(p).Contains(folder)))
            process.Kill();
        await LauncherUi.UntilAsync(() => ui.Home.PrimaryText == "PLAY", "the exit to be noticed");
        // The quick exit is reported as a toast once the button is back to PLAY.
        Assert.Contains("closed right after starting", ui.Main.Toast);
    });

    /// <summary>
    /// Reads the command line from /proc, so this only works on Linux; the arguments are
    /// NUL-separated, but Contains still finds the folder. A process that exits between listing and
    /// reading raises IOException, and an empty string is returned.
    /// </summary>
    private static string CommandLine(System.Diagnostics.Process process)
    {
        try { return File.ReadAllText($"/proc/{process.Id}/cmdline"); }
        catch (IOException) { return ""; }
    }

    [Fact]
    public Task An_update_is_applied_automatically_and_repair_restores_a_damaged_file() => LauncherUi.RunAsync(async () =>
    {
        await using var server = await StandIn.StartAsync();
        var ui = await LauncherUi.StartAsync(server);
        var folder = Path.Combine(StandIn.TempFolder(), "DEAD AIR");
        await ui.InstallAsync(folder);

        // Publishes 1.1.0 as a copy of 1.0.0 with one file changed, so the update has exactly one
        // file to replace.
        var next = Path.Combine(server.GameFolder, "stable", "1.1.0");
        StandIn.CopyFolder(Path.Combine(server.GameFolder, "stable", "1.0.0"), next);
        File.WriteAllText(Path.Combine(next, "files", "Content", "level01.dat"), "level one, patched");
        // A plain refresh is expected to apply the update by itself, with no dialog, and leave the
        // saved version at 1.1.0.
        await ui.Home.RefreshAsync();
        Assert.Equal("1.1.0", ui.Host.States.Load("dead-air")!.Version);
        Assert.Equal("level one, patched", File.ReadAllText(Path.Combine(folder, "Content", "level01.dat")));

        File.WriteAllText(Path.Combine(folder, "Content", "level01.dat"), "level one, damaged");
        // Repair brings back the 1.1.0 content over the damaged file and reports completion in a
        // toast.
        await ui.Home.RepairAsync();
        Assert.Equal("level one, patched", File.ReadAllText(Path.Combine(folder, "Content", "level01.dat")));
        Assert.Equal("Repair complete.", ui.Main.Toast);

        // An update that died half-way through swapping files is undone at the next check.
        var layout = new InstallLayout(folder);
        // Begins a transaction for a stable-1.2.0 release (the installed manifest copied with only
        // ReleaseId changed), stages one file and commits it, but never finishes. The journal is
        // left behind as if the update had crashed while swapping files.
        var crashed = new UpdateTransaction(layout, NullLogger.Instance);
        var journal = crashed.Begin("dead-air", "1.1.0", (await layout.ReadInstalledManifestAsync())! with { ReleaseId = "stable-1.2.0" });
        Directory.CreateDirectory(Path.Combine(layout.Staging("stable-1.2.0"), "Content"));
        File.WriteAllText(Path.Combine(layout.Staging("stable-1.2.0"), "Content", "level01.dat"), "half-way");
        crashed.Commit(journal, ["Content/level01.dat"], []);
        // The next refresh is expected to undo it and restore the 1.1.0 file.
        await ui.Home.RefreshAsync();
        Assert.Contains("interrupted update was undone", ui.Main.Toast);
        Assert.Equal("level one, patched", File.ReadAllText(Path.Combine(folder, "Content", "level01.dat")));

        // Offline, repair only verifies and reports.
        File.WriteAllText(Path.Combine(folder, "Content", "level01.dat"), "level one, damaged");
        // The server is disposed and Home refreshed before repair, so Home knows it is offline and
        // repair can only count the damaged files.
        await server.DisposeAsync();
        await ui.Home.RefreshAsync();
        await ui.Home.RepairAsync();
        Assert.Equal("1 file(s) need repair. Connect to the internet and click Repair.", ui.Main.Toast);
    });

    [Fact]
    public Task An_automatic_update_that_fails_and_is_not_retried_is_not_started_again() => LauncherUi.RunAsync(async () =>
    {
        await using var server = await StandIn.StartAsync();
        var ui = await LauncherUi.StartAsync(server);
        var folder = Path.Combine(StandIn.TempFolder(), "DEAD AIR");
        await ui.InstallAsync(folder);
        // Publishes 1.1.0 so that the refresh below starts an automatic update.
        StandIn.CopyFolder(Path.Combine(server.GameFolder, "stable", "1.0.0"), Path.Combine(server.GameFolder, "stable", "1.1.0"));
        File.WriteAllText(Path.Combine(server.GameFolder, "stable", "1.1.0", "files", "Content", "level01.dat"), "level one, patched");
        // The update can't stage its files where a file already stands.
        var layout = new InstallLayout(folder);
        Directory.CreateDirectory(layout.StagingRoot);
        // An empty file at the staging path for stable-1.1.0 stops the update from creating its
        // staging folder, so it fails with an error dialog.
        File.WriteAllText(layout.Staging("stable-1.1.0"), "");

        var refresh = ui.Home.RefreshAsync();
        (await ui.DialogAsync<ErrorDialogViewModel>()).Close(false);
        // Waits for the refresh to end or for another undecided dialog. A new dialog means the
        // update was started again, and the next assertion fails.
        await LauncherUi.UntilAsync(() => refresh.IsCompleted || ui.Main.Dialog is { Result.IsCompleted: false }, "the update to end");

        Assert.True(refresh.IsCompleted, "the declined update was started again");
        // With the update declined, the button offers it by hand.
        Assert.Equal("UPDATE", ui.Home.PrimaryText);
    });

    [Fact]
    public Task A_download_pauses_resumes_and_when_cancelled_is_kept_for_the_next_install() => LauncherUi.RunAsync(async () =>
    {
        await using var server = await StandIn.StartAsync();
        // Adds a zero-filled file of 3 << 20 = 3,145,728 bytes. At the 1 MB/s limit set next,
        // downloading it takes about three seconds, long enough to pause, resume and cancel.
        File.WriteAllBytes(Path.Combine(server.GameFolder, "stable", "1.0.0", "files", "Content", "big.pak"), new byte[3 << 20]);
        var ui = await LauncherUi.StartAsync(server);
        ui.Main.Settings.SelectedBandwidth = ui.Main.Settings.BandwidthOptions.Single(o => o.Label == "1 MB/s");
        var folder = Path.Combine(StandIn.TempFolder(), "DEAD AIR");

        var install = ui.Home.PrimaryCommand.ExecuteAsync(null);
        var dialog = await ui.DialogAsync<InstallLocationDialogViewModel>();
        dialog.Path = folder;
        dialog.ConfirmCommand.Execute(null);
        // PauseCommand can run only once the download has started.
        await LauncherUi.UntilAsync(() => ui.Home.PauseCommand.CanExecute(null), "the download to start");
        ui.Home.PauseCommand.Execute(null);
        Assert.Equal(("Resume", "Paused"), (ui.Home.PauseText, ui.Home.StageText));
        // A second press resumes, so the shared pause flag is cleared again.
        ui.Home.PauseCommand.Execute(null);
        Assert.False(ui.Host.Pause.IsPaused);
        // Cancel waits for the .part file, so some downloaded data exists to be kept.
        await LauncherUi.UntilAsync(() => Directory.EnumerateFiles(folder, "big.pak.part", SearchOption.AllDirectories).Any(), "a part file");
        ui.Home.CancelCommand.Execute(null);
        await install;

        // Cancelling is expected to leave the install not done, with INSTALL offered again.
        Assert.Contains("cancelled. Downloaded data is kept", ui.Main.Toast);
        Assert.Equal("INSTALL", ui.Home.PrimaryText);
        Assert.NotEmpty(Directory.EnumerateFiles(folder, "big.pak.part", SearchOption.AllDirectories));

        // The first bandwidth option is chosen again before the second install.
        ui.Main.Settings.SelectedBandwidth = ui.Main.Settings.BandwidthOptions[0];
        await ui.InstallAsync(folder);
        // The second install finishes the file to its full 3,145,728 bytes.
        Assert.Equal(3 << 20, new FileInfo(Path.Combine(folder, "Content", "big.pak")).Length);
    });

    [Fact]
    public Task Move_then_uninstall() => LauncherUi.RunAsync(async () =>
    {
        await using var server = await StandIn.StartAsync();
        var ui = await LauncherUi.StartAsync(server);
        var folder = Path.Combine(StandIn.TempFolder(), "DEAD AIR");
        await ui.InstallAsync(folder);
        var destination = Path.Combine(StandIn.TempFolder(), "Moved");

        // Not awaited: the move waits on the location dialog for its destination.
        var move = ui.Home.MoveInstallAsync();
        var dialog = await ui.DialogAsync<InstallLocationDialogViewModel>();
        dialog.Path = destination;
        dialog.ConfirmCommand.Execute(null);
        await move;

        Assert.Equal(destination, ui.Host.States.Load("dead-air")!.InstallPath);
        Assert.True(File.Exists(Path.Combine(destination, "DeadAir.exe")));
        Assert.False(File.Exists(Path.Combine(folder, "DeadAir.exe")));
        // After the move, the saved state points at the new folder and the old folder no longer
        // has the game.
        Assert.Equal($"DEAD AIR was moved to {destination}.", ui.Main.Toast);

        // A move that fails and is not retried leaves the game, and the library folder, where they were.
        var blocked = Path.Combine(StandIn.TempFolder(), "Blocked");
        Directory.CreateDirectory(blocked);
        // A file named Content in the target folder blocks the move, which must put a folder
        // there.
        File.WriteAllText(Path.Combine(blocked, "Content"), "");
        move = ui.Home.MoveInstallAsync();
        dialog = await ui.DialogAsync<InstallLocationDialogViewModel>();
        dialog.Path = blocked;
        dialog.ConfirmCommand.Execute(null);
        (await ui.DialogAsync<ErrorDialogViewModel>()).Close(false);
        await move;
        // After the declined retry, the saved install path and the settings' install directory
        // both still point at the earlier destination.
        Assert.Equal(destination, ui.Host.States.Load("dead-air")!.InstallPath);
        Assert.Equal(destination, ui.Host.Settings.InstallDirectory);
        Assert.NotEqual($"DEAD AIR was moved to {blocked}.", ui.Main.Toast);

        var uninstall = ui.Home.UninstallAsync();
        var confirm = await ui.DialogAsync<ConfirmDialogViewModel>();
        // The uninstall confirmation is marked as dangerous.
        Assert.True(confirm.IsDanger);
        confirm.ConfirmCommand.Execute(null);
        await uninstall;

        // Uninstall removes the whole folder and the saved state, and INSTALL is offered again.
        Assert.False(Directory.Exists(destination));
        Assert.Null(ui.Host.States.Load("dead-air"));
        Assert.Equal("INSTALL", ui.Home.PrimaryText);
    });

    [Fact]
    public Task Locate_links_an_existing_copy_without_downloading_it_again() => LauncherUi.RunAsync(async () =>
    {
        await using var server = await StandIn.StartAsync();
        var ui = await LauncherUi.StartAsync(server);
        var copy = Path.Combine(StandIn.TempFolder(), "DEAD AIR");
        // An existing copy is made from the release's files folder, matching what an install would
        // produce.
        StandIn.CopyFolder(Path.Combine(server.GameFolder, "stable", "1.0.0", "files"), copy);

        // A copy that can't be brought up to date, and isn't retried, is not linked.
        var broken = Path.Combine(StandIn.TempFolder(), "DEAD AIR");
        // A second temp folder, with Content turned from a folder into a file, gives a copy that
        // can't be brought up to date.
        StandIn.CopyFolder(copy, broken);
        Directory.Delete(Path.Combine(broken, "Content"), recursive: true);
        File.WriteAllText(Path.Combine(broken, "Content"), "");
        // PickFolder is replaced so that locating uses this folder instead of asking the user.
        ui.Main.PickFolder = () => Task.FromResult<string?>(broken);
        var locate = ui.Home.LocateGameAsync();
        (await ui.DialogAsync<ErrorDialogViewModel>()).Close(false);
        await locate;
        // Declining the retry leaves no saved state, so the broken copy is not linked.
        Assert.Null(ui.Host.States.Load("dead-air"));
        Assert.NotEqual("DEAD AIR was located and linked to the launcher.", ui.Main.Toast);

        ui.Main.PickFolder = () => Task.FromResult<string?>(copy);
        await ui.Home.LocateGameAsync();

        // The good copy is linked in place and the button turns to PLAY.
        Assert.Equal(copy, ui.Host.States.Load("dead-air")!.InstallPath);
        Assert.Equal("DEAD AIR was located and linked to the launcher.", ui.Main.Toast);
        Assert.Equal("PLAY", ui.Home.PrimaryText);
    });
}
