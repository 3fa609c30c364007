using Brarivo.Core;
using Brarivo.Core.Api;
using Brarivo.Core.Auth;
using Brarivo.Core.Networking;
using Brarivo.Core.SelfUpdate;
using Brarivo.Manifest;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace VelneTia.ViewModels;

/// <summary>
/// The launcher shell: navigation between pages, the dialog overlay, the account control, and the
/// wiring to the platform (browser, folder picker, clipboard, minimise, exit) the view provides.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    private readonly LauncherHost _host;
    private readonly ILogger _log;
    private object? _page;
    private DialogViewModel? _dialog;
    private string? _toast;
    private bool _isUpdatingLauncher;
    private double _launcherUpdateProgress;
    private string _launcherUpdateText = "";
    private DispatcherTimer? _toastTimer;

    /// <summary>The browser sign-in currently waiting for its link, or null.</summary>
    private TaskCompletionSource<string>? _signInCallback;

    public MainViewModel(LauncherHost host)
    {
        _host = host;
        _log = host.LoggerFactory.CreateLogger<MainViewModel>();
        Home = new HomeViewModel(host, this);
        Library = new LibraryViewModel(host, Home, () => Navigate("home"));
        Settings = new SettingsViewModel(host, this);
        // The field is set directly rather than through Navigate, so no Library refresh fires
        // before StartAsync.
        _page = Library;

        NavigateCommand = new RelayCommand<string>(p => Navigate(p ?? "home"));
        SignInCommand = new AsyncRelayCommand(async () =>
        {
            if (_host.Auth.IsSignedIn)
            {
                Navigate("settings");
            }
            else if (await SignInAsync())
            {
                await Home.RefreshAsync();
            }
        });

        // The handler is posted to the UI thread, so property changes and refreshes run there
        // whichever thread raises SignedOut.
        _host.Auth.SignedOut += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(AccountText));
            Settings.Refresh();
            _ = Home.RefreshAsync();
            _ = Library.RefreshAsync();
        });
    }

    public HomeViewModel Home { get; }

    public LibraryViewModel Library { get; }

    public SettingsViewModel Settings { get; }

    public object? Page
    {
        get => _page;
        private set => SetProperty(ref _page, value);
    }

    public bool IsHome => Page == Home;

    public bool IsLibrary => Page == Library;

    public bool IsSettings => Page == Settings;

    public DialogViewModel? Dialog
    {
        get => _dialog;
        private set
        {
            SetProperty(ref _dialog, value);
            OnPropertyChanged(nameof(HasDialog));
        }
    }

    public bool HasDialog => Dialog is not null;

    public string? Toast
    {
        get => _toast;
        private set
        {
            SetProperty(ref _toast, value);
            OnPropertyChanged(nameof(HasToast));
        }
    }

    public bool HasToast => Toast is not null;

    /// <summary>True while the launcher is applying its own update and will relaunch.</summary>
    public bool IsUpdatingLauncher
    {
        get => _isUpdatingLauncher;
        private set => SetProperty(ref _isUpdatingLauncher, value);
    }

    public string LauncherUpdateText
    {
        get => _launcherUpdateText;
        private set => SetProperty(ref _launcherUpdateText, value);
    }

    /// <summary>Download progress as a 0–100 percentage for the native progress bar.</summary>
    public double LauncherUpdateProgress
    {
        get => _launcherUpdateProgress;
        private set => SetProperty(ref _launcherUpdateProgress, value);
    }

    public string AccountText => _host.Auth.IsSignedIn
        ? _host.Auth.DisplayName ?? "Signed in"
        : "Sign in";

    public string LauncherVersion => $"Launcher {_host.Version}";

    public IRelayCommand<string?> NavigateCommand { get; }

    public IAsyncRelayCommand SignInCommand { get; }

    /// <summary>Copies text to the system clipboard.</summary>
    public Func<string, Task>? Clipboard { get; set; }

    /// <summary>Asks the user to choose a folder; returns its path or null.</summary>
    public Func<Task<string?>>? PickFolder { get; set; }

    public Action? MinimizeWindow { get; set; }

    public Action? ActivateWindow { get; set; }

    public Action? ExitApplication { get; set; }

    public async Task StartAsync(string[] args)
    {
        // If both flags are passed, the second toast replaces the first.
        if (args.Contains("--update-failed"))
        {
            ShowToast("The launcher update could not be installed. You are on the previous version.");
        }

        if (args.Contains("--updated"))
        {
            ShowToast($"Launcher updated to {_host.Version}.");
        }

        // Leftovers from a previous self-update are removed before a new update check can stage
        // another.
        _host.SelfUpdater.CleanUp();

        if (_host.Settings.AutoUpdateLauncher && await CheckLauncherUpdateAsync(userInitiated: false))
        {
            // The launcher is relaunching itself; this process exits.
            return;
        }

        await Home.RefreshAsync();
        _ = Library.RefreshAsync();
        StartPeriodicChecks();

        // A sign-in link passed on the command line is handled last. With no exchange waiting and
        // nobody signed in, it is reported as expired.
        if (args.FirstOrDefault(AuthSession.IsSignInCallback) is { } callback)
        {
            await HandleSignInCallbackAsync(callback);
        }
    }

    private void Navigate(string page)
    {
        Page = page switch
        {
            "library" => Library,
            "settings" => Settings,
            _ => Home,
        };

        // Page's setter raises only Page, so the three derived flags are raised here.
        OnPropertyChanged(nameof(IsHome));
        OnPropertyChanged(nameof(IsLibrary));
        OnPropertyChanged(nameof(IsSettings));

        if (Page == Library)
        {
            _ = Library.RefreshAsync();
        }
        if (Page == Settings)
        {
            Settings.Refresh();
        }
    }

    /// <summary>Shows a dialog and returns its answer. Only one dialog is ever open at a time.</summary>
    public async Task<bool> ShowDialogAsync(DialogViewModel dialog)
    {
        // Wait for any open dialog to finish rather than stacking a second one on top.
        while (Dialog is { } open)
        {
            // This dialog has answered, but its own finally has not cleared Dialog yet. Clearing
            // it here lets the loop end instead of spinning.
            if (open.Result.IsCompleted)
            {
                await SetDialogAsync(null);
            }
            else
            {
                await open.Result;
            }
        }

        // The dialog gets the window's platform hooks just before it is shown, since only this
        // shell holds them.
        if (dialog is InstallLocationDialogViewModel install)
        {
            install.PickFolder = PickFolder;
        }
        if (dialog is ErrorDialogViewModel error)
        {
            error.Clipboard = Clipboard;
        }

        await SetDialogAsync(dialog);
        try
        {
            return await dialog.Result;
        }
        finally
        {
            // Dialog is cleared even if Result faults or is cancelled, so the overlay never stays
            // stuck.
            await SetDialogAsync(null);
        }
    }

    private async Task SetDialogAsync(DialogViewModel? dialog)
        => await Dispatcher.UIThread.InvokeAsync(() => Dialog = dialog);

    public Task<bool> ShowErrorAsync(Exception ex) => ShowDialogAsync(ErrorDialogViewModel.From(ex));

    public void ShowToast(string message)
    {
        // The call re-enters itself on the UI thread, because Toast and DispatcherTimer belong
        // there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Invoke(() => ShowToast(message));
            return;
        }
        Toast = message;
        // The old timer is stopped, so an earlier toast's tick cannot clear this one before its
        // six seconds are up.
        _toastTimer?.Stop();
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        _toastTimer.Tick += (_, _) =>
        {
            Toast = null;
            _toastTimer?.Stop();
        };
        _toastTimer.Start();
    }

    /// <summary>
    /// Returns true when downloads need no account or the user is signed in; otherwise starts the
    /// browser sign-in and returns whether it succeeded.
    /// </summary>
    public async Task<bool> EnsureSignedInAsync()
    {
        if (_host.Config.AnonymousDownloads || _host.Auth.IsSignedIn)
        {
            return true;
        }

        return await SignInAsync();
    }

    /// <summary>
    /// Signs in through the browser, in an in-app dialog that tracks the exchange. The result
    /// arrives on the launcher's own callback address — set down before the browser is opened,
    /// so a fast return can never win the race against a listener that doesn't exist yet.
    /// </summary>
    public async Task<bool> SignInAsync()
    {
        var pending = _host.Auth.BeginBrowserSignIn();
        // A second click replaces an exchange that never returned, rather than waiting in line
        // behind it.
        var callback = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // An older SignInAsync still running sees the field is no longer its own, and its finally
        // leaves it alone.
        _signInCallback = callback;

        var url = pending.AuthorizeUrl.AbsoluteUri;
        var dialog = new SignInDialogViewModel(url);
        // The dialog is shown before the browser opens, so the overlay is already up when the
        // browser returns.
        var shown = ShowDialogAsync(dialog);
        Platform.OpenUrl(url);

        try
        {
            // The browser has until the sign-in lifetime to call back; only then does the
            // dialog give up.
            var finished = await Task.WhenAny(
                callback.Task, shown, Task.Delay(AuthSession.BrowserSignInLifetime));
            if (finished == shown)
            {
                // The dialog was closed by hand.
                return false;
            }
            if (finished != callback.Task)
            {
                await CloseSignInDialogAsync(dialog, accept: false);
                // Awaiting shown lets the sign-in dialog clear Dialog before the error dialog is
                // queued.
                await shown;
                await ShowErrorAsync(new LauncherException(
                    LauncherErrorKind.BrowserLaunchFailed,
                    "Sign-in timed out.",
                    "The browser did not return in time. Click Sign in and try again."));
                return false;
            }

            await Dispatcher.UIThread.InvokeAsync(() => dialog.Status = "Finishing sign-in…");
            // The callback task has already completed at this point, so this await returns at
            // once.
            var callbackUri = await callback.Task;
            await _host.Auth.CompleteBrowserSignInAsync(pending, callbackUri, CancellationToken.None);

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                dialog.Close(accepted: true);
                OnPropertyChanged(nameof(AccountText));
                Settings.Refresh();
                ShowToast($"Signed in as {_host.Auth.DisplayName ?? "your Brarivo Studios account"}.");
                ActivateWindow?.Invoke();
            });

            await shown;
            _ = Library.RefreshAsync();
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Sign-in failed");
            await CloseSignInDialogAsync(dialog, accept: false);
            await shown;
            await ShowErrorAsync(ex);
            return false;
        }
        finally
        {
            // The field is cleared only if a newer sign-in has not replaced it.
            if (ReferenceEquals(_signInCallback, callback))
            {
                _signInCallback = null;
            }
        }
    }

    /// <summary>Closes the sign-in dialog on the UI thread.</summary>
    private static async Task CloseSignInDialogAsync(SignInDialogViewModel dialog, bool accept)
        => await Dispatcher.UIThread.InvokeAsync(() => dialog.Close(accept));

    /// <summary>
    /// Hands a sign-in callback address to the browser sign-in waiting for it. With none waiting
    /// and nobody signed in, the link is reported as expired.
    /// </summary>
    public async Task HandleSignInCallbackAsync(string callback)
    {
        if (_signInCallback is { } waiting)
        {
            // The waiting task may already have settled (a second address, say): the early
            // outcome stands, and a later one is simply dropped.
            waiting.TrySetResult(callback);
            return;
        }

        if (_host.Auth.IsSignedIn)
        {
            return; // Late address from an exchange that already succeeded.
        }

        await ShowErrorAsync(new LauncherException(
            LauncherErrorKind.BrowserLaunchFailed,
            "Sign-in did not complete.",
            "That sign-in link has expired. Click Sign in in the launcher to start again."));
    }

    /// <summary>
    /// Checks for and, when one exists, downloads, verifies and applies a launcher update.
    /// Returns true when the launcher is handing itself over to the updater (the caller should stop).
    /// </summary>
    public async Task<bool> CheckLauncherUpdateAsync(bool userInitiated)
    {
        // The update check always uses the stable channel, whatever release channels the user
        // follows for the game.
        const string channel = ReleaseChannels.Stable;
        var checkUrl = _host.SelfUpdater.LatestCheckUrl(channel);

        try
        {
            var check = await _host.SelfUpdater.CheckAsync(channel, CancellationToken.None);
            if (check.AvailableUpdate is not { } release)
            {
                if (!check.HasPublishedRelease)
                {
                    // "No published release" is logged as Status=404.
                    _log.LogWarning("Couldn't check for updates (no release). Status=404 Url={Url}", checkUrl);
                    if (userInitiated)
                    {
                        ShowToast("Couldn't check for updates");
                    }
                    return false;
                }

                if (userInitiated)
                {
                    ShowToast("The launcher is up to date.");
                }
                return false;
            }

            // The overlay is shown only once a newer release exists; every failure below turns it
            // off again.
            IsUpdatingLauncher = true;
            LauncherUpdateText = "Updating the launcher to " + release.Version + "…";

            var progress = new Progress<TransferSnapshot>(s =>
            {
                // Fraction is 0 to 1, so 0.42 becomes 42 for the progress bar.
                LauncherUpdateProgress = s.Fraction * 100.0;
                LauncherUpdateText = $"Updating the launcher to {release.Version} · {s.Percent}%";
            });

            // Task.Run keeps the download off the calling thread. Progress<T> posts reports to the
            // synchronization context current when it was created.
            var staged = await Task.Run(() => _host.SelfUpdater.DownloadAsync(release, progress, CancellationToken.None));

            LauncherUpdateText = "Restarting…";
            // The helper is disposed in the finally, even after ExitApplication has been invoked.
            var helper = _host.SelfUpdater.HandOff(staged, Path.Combine(_host.Paths.Logs, "updater.log"), true);
            try
            {
                ExitApplication?.Invoke();
                return true;
            }
            finally
            {
                helper?.Dispose();
            }
        }
        catch (Exception ex) when (ex is LauncherException or HttpRequestException or IOException or DownloadVerificationException)
        {
            IsUpdatingLauncher = false;
            // The log status comes from the exception. An HTTP 503 logs "503", UpdateUnavailable
            // "404", NetworkUnavailable "5xx", and anything else "error".
            var status = ex is HttpRequestException { StatusCode: { } code }
                ? ((int)code).ToString()
                : ex is LauncherException { Kind: LauncherErrorKind.UpdateUnavailable } ? "404"
                : ex is LauncherException { Kind: LauncherErrorKind.NetworkUnavailable } ? "5xx"
                : "error";
            _log.LogWarning(ex, "Couldn't check for updates. Status={Status} Url={Url}", status, checkUrl);
            if (userInitiated)
            {
                ShowToast("Couldn't check for updates");
            }
            return false;
        }
    }

    /// <summary>The launcher's own "close or minimise on launch" behaviour, applied after a game is opened.</summary>
    public void OnGameLaunched()
    {
        // Close takes precedence; minimise applies only when close is off.
        if (_host.Settings.CloseOnLaunch)
        {
            ExitApplication?.Invoke();
        }
        else if (_host.Settings.MinimizeOnLaunch)
        {
            MinimizeWindow?.Invoke();
        }
    }

    private void StartPeriodicChecks()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        timer.Tick += async (_, _) =>
        {
            // A busy install or an open dialog skips this tick entirely; the next try is 30
            // minutes later.
            if (Home.IsBusy || Dialog is not null)
            {
                return;
            }
            if (_host.Settings.AutoUpdateLauncher && await CheckLauncherUpdateAsync(userInitiated: false))
            {
                return;
            }
            await Home.RefreshAsync();
        };
        timer.Start();
    }
}
