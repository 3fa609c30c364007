using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Brarivo.Core;
using VelneTia;
using VelneTia.ViewModels;
using VelneTia.Views;

namespace Brarivo.Tests;

public sealed class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The launcher as its start joins it (LauncherHost, MainViewModel, MainWindow), headless, against the stand-in.</summary>
public sealed class LauncherUi
{
    /// <summary>
    /// Static, so every test in the assembly shares one headless application and the single UI
    /// thread it dispatches onto.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestAppBuilder));

    private LauncherUi(StandIn server, LauncherHost host)
    {
        Server = server;
        Host = host;
        Main = new MainViewModel(host);
        Window = new MainWindow { DataContext = Main };
    }

    public StandIn Server { get; }
    public LauncherHost Host { get; }
    public MainViewModel Main { get; }
    public MainWindow Window { get; }
    public HomeViewModel Home => Main.Home;

    /// <summary>Runs a test body on the UI thread of the one headless application.</summary>
    public static Task RunAsync(Func<Task> test) =>
        Session.Dispatch(async () => { await test(); return true; }, CancellationToken.None);

    /// <summary>Starts the launcher: a signed-in owner of DEAD AIR unless told otherwise.</summary>
    public static async Task<LauncherUi> StartAsync(StandIn server, bool signedIn = true, bool owned = true, LauncherHost? host = null)
    {
        // A host passed in keeps its own profile, so a test can place files in it before the
        // launcher starts.
        host ??= server.NewHost();
        if (signedIn) await server.SignInAsync(host);
        if (owned) await server.GrantAsync();
        var ui = new LauncherUi(server, host);
        ui.Window.Show();
        // An empty argument list is a plain start, one that carries no sign-in callback.
        await ui.Main.StartAsync([]);
        return ui;
    }

    public T? Find<T>() where T : Visual
    {
        // Pending UI jobs run first, so layout and bindings queued by earlier changes are in the
        // visual tree being searched.
        Dispatcher.UIThread.RunJobs();
        return Window.GetVisualDescendants().OfType<T>().FirstOrDefault();
    }

    public static async Task UntilAsync(Func<bool> condition, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            // Polls every 20 ms for at most 30 s, then fails the test with `what` in the message
            // instead of hanging.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "Timed out waiting for " + what);
            await Task.Delay(20);
        }
    }

    /// <summary>The dialog the launcher is showing now, once it is one of <typeparamref name="T"/>.</summary>
    public async Task<T> DialogAsync<T>() where T : DialogViewModel
    {
        // The IsCompleted check skips a dialog of the same type that has already been answered but
        // is still the current Dialog.
        await UntilAsync(() => Main.Dialog is T { Result.IsCompleted: false }, typeof(T).Name);
        return (T)Main.Dialog!;
    }

    /// <summary>INSTALL through the location dialog into <paramref name="folder"/>. The prerequisite can't run until
    /// its execute bit is set, which is what files downloaded here lack: that failure's TRY AGAIN finishes the install.</summary>
    public async Task InstallAsync(string folder)
    {
        Assert.Equal("INSTALL", Home.PrimaryText);
        // Not awaited yet: the install waits on the dialogs answered below.
        var install = Home.PrimaryCommand.ExecuteAsync(null);
        var dialog = await DialogAsync<InstallLocationDialogViewModel>();
        dialog.Path = folder;
        dialog.ConfirmCommand.Execute(null);

        var error = await DialogAsync<ErrorDialogViewModel>();
        // The bit must be set before TRY AGAIN, or the retry fails the same way.
        MakeExecutable(folder);
        error.RetryCommand.Execute(null);
        await install;
    }

    /// <summary>What the player does by hand here: set the execute bit on the stand-in game and its prerequisite.</summary>
    public static void MakeExecutable(string folder)
    {
        // Files the install did not place are skipped. Only the owner's execute bit is added.
        foreach (var file in new[] { "DeadAir.exe", "Redist/Prereq.exe" }.Select(f => Path.Combine(folder, f)).Where(File.Exists))
            File.SetUnixFileMode(file, File.GetUnixFileMode(file) | UnixFileMode.UserExecute);
    }
}
