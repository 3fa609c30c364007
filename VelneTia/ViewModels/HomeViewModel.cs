/*
 * Drives the launcher's home page: it turns the host's game status into one primary button, status
 * texts and a progress bar, and runs install, update, repair, import, move, uninstall and launch.
 * RefreshAsync fetches a GameStatus into _status, and Apply maps its state to a PrimaryAction and
 * texts, while the derived properties read _status directly. Long operations go through RunAsync,
 * which owns the cancellation source and the busy and progress flags, runs the work on the thread
 * pool and offers a retry on failure. Progress comes back through UiProgress, which posts only the
 * newest report to the UI thread. The install, import, move and uninstall paths end by calling
 * RefreshAsync, so the button matches what is now on disk.
 */
using System.IO;
using System.Collections.ObjectModel;
using Avalonia.Threading;
using Brarivo.Core;
using Brarivo.Core.Platform;
using Brarivo.Core.Updating;
using Brarivo.Core.Verification;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brarivo.Manifest;
using Microsoft.Extensions.Logging;

namespace VelneTia.ViewModels;

public sealed class HomeViewModel : ObservableObject
{
    /// <summary>An exit sooner than this after starting counts as a failed start.</summary>
    private static readonly TimeSpan QuickExit = TimeSpan.FromSeconds(20);

    private readonly LauncherHost _host;
    private readonly MainViewModel _main;
    private readonly ILogger _log;
    /// <summary>
    /// Cancellation source of the operation RunAsync is running; null when none is running, which
    /// is why CancelCommand uses a null-conditional call.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Last status RefreshAsync fetched successfully; a failed refresh leaves the previous value in
    /// place, and it stays null until the first success.
    /// </summary>
    private GameStatus? _status;
    /// <summary>
    /// Channel the user picked, passed to the next refresh; SyncChannelBuilds overwrites it with
    /// the latest release's channel after each refresh.
    /// </summary>
    private string? _preferredChannel;

    public HomeViewModel(LauncherHost host, MainViewModel main)
    {
        _host = host;
        _main = main;
        _log = host.LoggerFactory.CreateLogger<HomeViewModel>();
        // The button is disabled while an operation runs and for None and Playing; these
        // predicates are only re-read when Notify or NotifyCanExecuteChanged is called.
        PrimaryCommand = new AsyncRelayCommand(OnPrimaryAsync, () => !IsBusy && Action is not (PrimaryAction.None or PrimaryAction.Playing));
        PauseCommand = new RelayCommand(TogglePause, () => CanPause);
        CancelCommand = new RelayCommand(() => _operation?.Cancel(), () => IsBusy);
        // Repair needs an installed game; because the predicate reads _status, Apply calls Notify
        // after each refresh so the command re-evaluates.
        RepairCommand = new AsyncRelayCommand(RepairAsync, () => !IsBusy && _status?.Installed is not null);
        OpenFolderCommand = new RelayCommand(() => { if (_status?.Installed is { } g) Platform.OpenFolder(g.InstallPath); });

        // Every exit re-reads the install, and a game that closed right after
        // starting says so and points at Repair.
        _host.Runner.Exited += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            // _launchedAt is stamped in PlayAsync when the launch stage is reported, so an exit 12
            // s after that gives 12 < 20 and shows the warning, while one after 25 s does not.
            if (_launchedAt is { } started && DateTime.UtcNow - started < QuickExit)
            {
                _log.LogWarning("The game exited {Seconds:0} s after starting", (DateTime.UtcNow - started).TotalSeconds);
                _main.ShowToast("DEAD AIR closed right after starting. Try Repair in Settings. If it keeps happening, send the launcher log to support.");
            }
            // Cleared so that a later exit cannot be measured against this start time.
            _launchedAt = null;
            // The refresh moves the button from Playing back to Play or Update; it is
            // fire-and-forget because the handler is synchronous.
            _ = RefreshAsync();
        });
    }

    public IAsyncRelayCommand PrimaryCommand { get; }
    public RelayCommand PauseCommand { get; }
    public RelayCommand CancelCommand { get; }
    public IAsyncRelayCommand RepairCommand { get; }
    public IRelayCommand OpenFolderCommand { get; }

    private PrimaryAction _action;
    private bool _isBusy;
    private bool _showProgress;
    private double _progress;
    private bool _isIndeterminate;
    private bool _isPaused;
    private bool _canPause;
    private bool _isOffline;
    private DateTime? _launchedAt;
    /// <summary>
    /// Set when an operation is cancelled or a failed one is not retried, and checked by
    /// RefreshAsync so it does not start the automatic update again; nothing in this class sets it
    /// back to false.
    /// </summary>
    private bool _autoUpdateCancelled;

    public PrimaryAction Action
    {
        get => _action;
        private set
        {
            // The button text and every command's availability depend on the action, so both are
            // re-announced only when the value actually changes.
            if (SetProperty(ref _action, value))
            {
                OnPropertyChanged(nameof(PrimaryText));
                Notify();
            }
        }
    }

    /// <summary>
    /// Each action has its own label; None and any unknown value fall through to the waiting text.
    /// </summary>
    public string PrimaryText => Action switch
    {
        PrimaryAction.Install => "INSTALL",
        PrimaryAction.Update => "UPDATE",
        PrimaryAction.Play => "PLAY",
        PrimaryAction.Playing => "RUNNING",
        PrimaryAction.Retry => "RETRY",
        PrimaryAction.UpdateLauncher => "UPDATE LAUNCHER",
        PrimaryAction.SignIn => "SIGN IN",
        PrimaryAction.Buy => "GET DEAD AIR",
        _ => "PLEASE WAIT",
    };

    private string _statusTitle = "Checking for updates…";
    public string StatusTitle
    {
        get => _statusTitle;
        private set => SetProperty(ref _statusTitle, value);
    }

    private string _statusDetail = "";
    public string StatusDetail
    {
        get => _statusDetail;
        private set => SetProperty(ref _statusDetail, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // The channel picker is hidden while busy, so its visibility is re-announced together
            // with the commands.
            if (SetProperty(ref _isBusy, value))
            {
                Notify();
                OnPropertyChanged(nameof(ShowChannelPicker));
            }
        }
    }

    public bool ShowProgress
    {
        get => _showProgress;
        private set
        {
            // CanRepair and ShowChannelPicker both read ShowProgress, so bindings must be told
            // they changed too.
            if (SetProperty(ref _showProgress, value))
            {
                OnPropertyChanged(nameof(CanRepair));
                OnPropertyChanged(nameof(ShowChannelPicker));
            }
        }
    }

    /// <summary>What Repair works from: something is installed and nothing is running.</summary>
    public bool CanRepair => IsInstalled && !ShowProgress;

    private string _stageText = "";
    public string StageText
    {
        get => _stageText;
        private set => SetProperty(ref _stageText, value);
    }

    public double Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        private set => SetProperty(ref _isIndeterminate, value);
    }

    private string _progressLeft = "";
    public string ProgressLeft
    {
        get => _progressLeft;
        private set => SetProperty(ref _progressLeft, value);
    }

    private string _progressRight = "";
    public string ProgressRight
    {
        get => _progressRight;
        private set => SetProperty(ref _progressRight, value);
    }

    private string _currentFile = "";
    public string CurrentFile
    {
        get => _currentFile;
        private set => SetProperty(ref _currentFile, value);
    }

    public bool IsPaused
    {
        get => _isPaused;
        private set
        {
            // PauseText is raised even when the value did not change; this is harmless because it
            // is recomputed from IsPaused.
            SetProperty(ref _isPaused, value);
            OnPropertyChanged(nameof(PauseText));
        }
    }

    public string PauseText => IsPaused ? "Resume" : "Pause";

    public bool CanPause
    {
        get => _canPause;
        private set
        {
            // The pause button's enabled state is a separate command predicate, so it must be
            // refreshed by hand.
            if (SetProperty(ref _canPause, value))
                PauseCommand.NotifyCanExecuteChanged();
        }
    }

    public bool IsOffline
    {
        get => _isOffline;
        private set => SetProperty(ref _isOffline, value);
    }

    /// <summary>
    /// IsInstalled, VersionText, ChannelBadge and ShowChannelBadge all read _status, so Apply
    /// raises their change events after each refresh.
    /// </summary>
    public bool IsInstalled => _status?.Installed is not null;

    /// <summary>
    /// An installed game shows its own version; with nothing installed it falls back to the latest
    /// release, and to empty text when neither exists.
    /// </summary>
    public string VersionText => _status?.Installed is { } g
        ? $"Version {g.Version}"
        : _status?.Latest is { } b ? $"Latest {b.Version}" : "";

    /// <summary>
    /// The badge prefers the latest release's channel over the installed one, so during an update
    /// it shows the channel being moved to.
    /// </summary>
    public string ChannelBadge => _status?.Latest is { } l
        ? ReleaseChannels.DisplayName(l.Channel)
        : _status?.Installed is { } i ? ReleaseChannels.DisplayName(i.Channel)
        : "";

    public bool ShowChannelBadge => !string.IsNullOrEmpty(ChannelBadge);

    /// <summary>
    /// A picker with one entry or less offers no choice, so it appears only with at least two
    /// builds and while idle.
    /// </summary>
    public bool ShowChannelPicker => ChannelBuilds.Count > 1 && !IsBusy && !ShowProgress;

    /// <summary>Channel and exact build switched together on the same card.</summary>
    public ObservableCollection<ChannelBuildOption> ChannelBuilds { get; } = [];

    private ChannelBuildOption? _selectedChannelBuild;
    public ChannelBuildOption? SelectedChannelBuild
    {
        get => _selectedChannelBuild;
        set
        {
            // Null and re-selecting the same option are ignored, so clearing the list cannot wipe
            // the chosen channel or trigger a refresh.
            if (value is null || ReferenceEquals(value, _selectedChannelBuild))
                return;
            if (!SetProperty(ref _selectedChannelBuild, value))
                return;
            _preferredChannel = value.Channel;
            // The choice is remembered but not applied before the first status or during an
            // operation; the next refresh picks it up through _preferredChannel.
            if (_status is null || IsBusy)
                return;
            // A new choice re-runs the status check for that channel, which in turn rebuilds
            // ChannelBuilds.
            _ = RefreshAsync();
        }
    }

    private void SyncChannelBuilds(GameStatus status)
    {
        // The list is rebuilt from scratch on every refresh, one option per release in the order
        // the status gives them.
        ChannelBuilds.Clear();
        foreach (var release in status.Releases)
            ChannelBuilds.Add(new ChannelBuildOption(release.Channel, ReleaseChannels.DisplayName(release.Channel), release));

        var selected = status.Latest is { } latest
            ? ChannelBuilds.FirstOrDefault(c => c.Channel == latest.Channel)
            : null;
        // The backing field is set directly instead of through the setter, because the setter
        // would start another refresh and loop.
        _selectedChannelBuild = selected;
        OnPropertyChanged(nameof(SelectedChannelBuild));
        // With no latest release nothing is selected and the previous preferred channel is kept.
        if (selected is not null)
            _preferredChannel = selected.Channel;
    }

    private void Notify()
    {
        PrimaryCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        RepairCommand.NotifyCanExecuteChanged();
    }

    public async Task RefreshAsync()
    {
        // Skipped while an operation runs; RunAsync clears IsBusy in its finally block, so the
        // refresh that callers run afterwards does go through.
        if (IsBusy) return;
        try
        {
            // A null channel list in settings falls back to Stable alone.
            _status = await _host.Game.RefreshAsync(_host.Settings.Channels ?? [ReleaseChannels.Stable], CancellationToken.None, _preferredChannel);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Status check failed");
            // The button offers Retry, which calls this method again; advice from a
            // LauncherException is shown when there is one.
            Action = PrimaryAction.Retry;
            StatusTitle = "Could not check for updates";
            StatusDetail = ex is LauncherException le ? le.Advice : "Please try again.";
            return;
        }

        // Apply runs before the follow-up steps below, so the button and texts already reflect the
        // new status while a dialog or update starts.
        Apply(_status);

        if (_status.Recovery == RecoveryResult.RolledBack)
            _main.ShowToast("An interrupted update was undone. Your game is safe; click Update to finish it.");

        // The import offer is skipped offline, where it needs a latest release to match against.
        if (_status.State == GameState.NotInstalled)
        {
            // Offer to take over an existing copy so the user doesn't re-download
            // the whole game.
            if (!_status.Offline)
                await OfferImportAsync();
        }
        else if (_status.State == GameState.UpdateAvailable
                 && _host.Settings.AutoUpdateGame
                 && !_autoUpdateCancelled
                 && _status.Installed is not null)
        {
            // RunInstallAsync refreshes again when done; the update is then finished or
            // _autoUpdateCancelled is set, so this does not repeat without end.
            await RunInstallAsync(_status.Installed.InstallPath, VerifyDepth.Quick, "Updating");
        }
    }

    private void Apply(GameStatus status)
    {
        // Derived properties and command predicates read _status, so their change events are
        // raised here before the state switch sets Action.
        IsOffline = status.Offline;
        SyncChannelBuilds(status);
        OnPropertyChanged(nameof(IsInstalled));
        OnPropertyChanged(nameof(CanRepair));
        OnPropertyChanged(nameof(VersionText));
        OnPropertyChanged(nameof(ChannelBadge));
        OnPropertyChanged(nameof(ShowChannelBadge));
        OnPropertyChanged(nameof(ShowChannelPicker));
        Notify();

        switch (status.State)
        {
            case GameState.NotInstalled:
                // Account problems come before the offline check, so a missing sign-in shows Sign
                // in even without a connection.
                if (status.Account == AccountProblem.SignInRequired)
                {
                    Action = PrimaryAction.SignIn;
                    StatusTitle = "Sign in to install";
                    StatusDetail = "Use the account you bought DEAD AIR with.";
                }
                else if (status.Account == AccountProblem.NoLicense)
                {
                    Action = PrimaryAction.Buy;
                    StatusTitle = "DEAD AIR isn't on this account";
                    StatusDetail = $"Signed in as {_host.Auth.DisplayName ?? "another account"}. Buy the game or sign in with a different account.";
                }
                else
                {
                    Action = status.Offline ? PrimaryAction.Retry : PrimaryAction.Install;
                    StatusTitle = status.Offline ? "You're offline" : "Ready to install";
                    // Online, the detail shows the latest version and its size; with no latest
                    // release it is empty.
                    StatusDetail = status.Offline ? "Connect to the internet to download DEAD AIR." : status.Latest is { } l ? $"Version {l.Version} · {Bytes.Format(l.TotalSize)}" : "";
                }
                break;

            case GameState.UpdateAvailable:
                Action = PrimaryAction.Update;
                StatusTitle = "Update available";
                // The null-forgiving operators assume an UpdateAvailable status always carries
                // both an installed and a latest release.
                StatusDetail = $"{status.Installed!.Version} → {status.Latest!.Version}";
                break;

            case GameState.Ready:
                Action = PrimaryAction.Play;
                StatusTitle = status.Offline ? "Offline mode" : "Ready to play";
                // A message from the status takes precedence over the installed version.
                StatusDetail = status.Message ?? (status.Installed is { } i ? $"Version {i.Version}" : "");
                break;

            case GameState.Playing:
                Action = PrimaryAction.Playing;
                StatusTitle = "DEAD AIR is running";
                StatusDetail = "Don't stop recording.";
                break;

            case GameState.LauncherUpdateRequired:
                Action = PrimaryAction.UpdateLauncher;
                StatusTitle = "Launcher update required";
                StatusDetail = status.Message ?? "";
                break;

            case GameState.Maintenance:
                Action = PrimaryAction.Retry;
                StatusTitle = "Servers under maintenance";
                StatusDetail = status.Message ?? "Please try again later.";
                break;

            case GameState.NoRelease:
                Action = PrimaryAction.Retry;
                StatusTitle = "No release on this channel";
                StatusDetail = status.Message ?? "";
                break;

            case GameState.ComingSoon:
                Action = PrimaryAction.Retry;
                StatusTitle = "Releasing soon";
                StatusDetail = status.Message ?? "";
                break;

            default:
                // Any other state leaves the button as None, which PrimaryCommand treats as
                // disabled.
                Action = PrimaryAction.None;
                break;
        }
    }

    private async Task OnPrimaryAsync()
    {
        // Dispatches on the action Apply chose; None and Playing never reach here because the
        // command is disabled for them.
        switch (Action)
        {
            case PrimaryAction.Install:
                await InstallAsync();
                break;
            case PrimaryAction.Update:
                // Update is only set for UpdateAvailable, whose status carries an installed game,
                // so the null-forgiving operators rely on that.
                await RunInstallAsync(_status!.Installed!.InstallPath, VerifyDepth.Quick, "Updating");
                break;
            case PrimaryAction.Play:
                await PlayAsync();
                break;
            case PrimaryAction.UpdateLauncher:
                await _main.CheckLauncherUpdateAsync(userInitiated: false);
                break;
            case PrimaryAction.Retry:
                await RefreshAsync();
                break;
            case PrimaryAction.SignIn:
                if (await _main.SignInAsync())
                    await RefreshAsync();
                break;
            case PrimaryAction.Buy:
                // Without a configured store address the Buy button does nothing.
                if (_host.Config.StoreUrl is { } url)
                    Platform.OpenUrl(url);
                break;
        }
    }

    private async Task InstallAsync()
    {
        if (!await _main.EnsureSignedInAsync())
            return;
        // Installing needs a release to install; without one, for example offline, it returns
        // quietly.
        if (_status?.Latest is not { } release)
            return;

        var settings = _host.Settings;
        var dialog = new InstallLocationDialogViewModel(
            InstallPaths.Default(settings), release.TotalSize,
            "Please select an install location", "Install", showOptions: true,
            settings.CreateDesktopShortcut, settings.CreateStartMenuShortcut, settings.AutoUpdateGame);
        if (!await _main.ShowDialogAsync(dialog))
            return;

        // Converted to an absolute path so that a relative path typed in the dialog is stored and
        // compared in full.
        var path = Path.GetFullPath(dialog.Path);
        // The chosen folder and options are saved before installing, so they are kept even if the
        // install fails or is cancelled.
        _host.UpdateSettings(_host.Settings with
        {
            InstallDirectory = path,
            AutoUpdateGame = dialog.AutoUpdateGame,
            CreateDesktopShortcut = dialog.CreateDesktopShortcut,
            CreateStartMenuShortcut = dialog.CreateStartMenuShortcut,
        });
        _main.Settings.Refresh();

        // A game already on this PC at the chosen folder: reuse it instead of
        // re-downloading the whole thing.
        var existing = ExistingInstalls.Inspect(path, InstallSource.GameFolder, null, InstallPaths.GameExecutable);
        bool ok;
        // Only an existing copy with the game executable counts; anything else is a fresh download
        // into the folder.
        if (existing is { HasExecutable: true })
        {
            if (existing.NeedsMove)
            {
                // A copy in a folder that needs moving cannot be imported in place here, so the
                // user gets an access-denied error instead.
                await _main.ShowErrorAsync(LauncherException.AccessDenied(existing.Path));
                return;
            }
            ok = await RunAsync("Importing", ct => _host.Game.ImportAsync(existing, release, InstallReporter("Importing"), VerifyReporter(), ct));
            _main.Settings.Refresh();
            // The import goes through RunAsync directly, so this path refreshes itself;
            // RunInstallAsync below refreshes internally.
            await RefreshAsync();
        }
        else
        {
            ok = await RunInstallAsync(path, VerifyDepth.Quick, "Installing");
        }

        // Shortcuts point at files in the install, so only once it succeeded. A failed
        // shortcut is not worth failing an otherwise complete install over.
        if (ok)
            TryCreateShortcuts(path, dialog.CreateDesktopShortcut, dialog.CreateStartMenuShortcut);
    }

    /// <summary>Point at an existing copy of the game (CD folder, Steam library, another drive).</summary>
    public async Task LocateGameAsync()
    {
        // Without a folder picker there is nothing to offer, so the call returns silently.
        if (_main.PickFolder is null)
            return;
        if (!await _main.EnsureSignedInAsync())
            return;
        // A release is needed to match the chosen files against, which requires a connection.
        if (_status?.Latest is not { } release)
        {
            _main.ShowToast("Connect to the internet and try again so the launcher can match your install to a release.");
            return;
        }

        var picked = await _main.PickFolder();
        if (picked is null)
            return;
        // The picked folder is passed through InstallPaths.Suggest before it is inspected, so the
        // inspection uses that result rather than the raw pick.
        var folder = InstallPaths.Suggest(picked);

        var candidate = ExistingInstalls.Inspect(folder, InstallSource.GameFolder, null, InstallPaths.GameExecutable);
        if (candidate is null)
        {
            _main.ShowToast("No DEAD AIR install was found in that folder.");
            return;
        }

        bool ok;
        if (candidate.NeedsMove)
        {
            // Protected source: the game can't be updated in place, so pick somewhere
            // writable instead.
            var move = new InstallLocationDialogViewModel(InstallPaths.Default(_host.Settings),
                release.TotalSize, "Move DEAD AIR", "Move here", showOptions: false, createDesktopShortcut: true, createStartMenuShortcut: true, autoUpdateGame: true);
            // The user confirms twice: first that the folder is protected, then where the copy
            // goes; cancelling either stops here.
            if (!await _main.ShowDialogAsync(new ConfirmDialogViewModel(
                    "Protected folder",
                    $"DEAD AIR is at {candidate.Path}, but that folder needs administrator rights to update. Choose a writable folder and the launcher will copy the game there.",
                    "Choose new location", "Cancel", destructive: false)))
                return;
            if (!await _main.ShowDialogAsync(move))
                return;

            var destination = Path.GetFullPath(move.Path);
            ok = await RunAsync("Moving", ct => _host.Game.MoveAndImportAsync(candidate, destination, release, InstallReporter("Moving"), VerifyReporter(), ct));
            // The install directory only changes when the move succeeded, so a failed move leaves
            // settings pointing where they were.
            if (ok)
                _host.UpdateSettings(_host.Settings with { InstallDirectory = destination });
        }
        else
        {
            // An in-place import saves the folder before the import runs, so it is kept even if
            // the import fails.
            _host.UpdateSettings(_host.Settings with { InstallDirectory = candidate.Path });
            ok = await RunAsync("Importing", ct => _host.Game.ImportAsync(candidate, release, InstallReporter("Importing"), VerifyReporter(), ct));
        }

        _main.Settings.Refresh();
        await RefreshAsync();
        if (ok)
            _main.ShowToast("DEAD AIR was located and linked to the launcher.");
    }

    /// <summary>Move the installed game to another folder and keep it managed there.</summary>
    public async Task MoveInstallAsync()
    {
        if (_status?.Installed is not { } installed)
            return;
        if (!await _main.EnsureSignedInAsync())
            return;
        if (_status.Latest is not { } release)
        {
            _main.ShowToast("Connect to the internet to move the install (needed to verify files at the new location).");
            return;
        }

        var dialog = new InstallLocationDialogViewModel(InstallPaths.Default(_host.Settings),
            release.TotalSize, "Please select an install location", "Move here",
            showOptions: false, createDesktopShortcut: true, createStartMenuShortcut: true, autoUpdateGame: true);
        if (!await _main.ShowDialogAsync(dialog))
            return;

        var destination = Path.GetFullPath(dialog.Path);
        // Trailing separators and letter case are ignored, so D:\Games\DeadAir\ and
        // d:\games\deadair count as the same folder.
        if (string.Equals(Path.TrimEndingDirectorySeparator(destination), Path.TrimEndingDirectorySeparator(installed.InstallPath), StringComparison.OrdinalIgnoreCase))
        {
            _main.ShowToast("That is already the current install folder.");
            return;
        }

        var moved = await RunAsync("Moving", ct => _host.Game.RelocateAsync(destination, release, InstallReporter("Moving"), VerifyReporter(), ct));
        // Settings follow the game only after a successful relocation; the refresh runs either way
        // to show where the game now is.
        if (moved)
            _host.UpdateSettings(_host.Settings with { InstallDirectory = destination });
        _main.Settings.Refresh();
        await RefreshAsync();
        if (moved)
            _main.ShowToast($"DEAD AIR was moved to {destination}.");
    }

    private void TryCreateShortcuts(string installPath, bool desktop, bool startMenu)
    {
        // Nothing to do when neither shortcut was requested.
        if (!desktop && !startMenu)
            return;
        var game = Path.Combine(installPath, InstallPaths.GameExecutable);
        // A shortcut to a missing executable would be broken, so none is created.
        if (!File.Exists(game))
            return;
        try
        {
            if (desktop) ShellShortcuts.CreateDesktop("DEAD AIR", game, installPath, "Play DEAD AIR");
            if (startMenu) ShellShortcuts.CreateStartMenu("DEAD AIR", game, installPath, "Play DEAD AIR");
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or UnauthorizedAccessException or IOException)
        {
            _log.LogWarning(ex, "Could not create shortcuts");
            _main.ShowToast("Install finished, but a shortcut could not be created. You can pin the game from its install folder.");
        }
    }

    /// <summary>
    /// Full verification and repair. Without a connection or a release it only
    /// verifies and reports.
    /// </summary>
    public async Task RepairAsync()
    {
        if (_status?.Installed is not { } installed)
            return;

        // Offline or without a release there is nothing to download from, so the files are only
        // checked and sign-in is not required.
        if (_status.Offline || _status.Latest is null)
        {
            // Verify-only when offline: report, and let the next patch fix what it can.
            await RunAsync("Verifying", async ct =>
            {
                var report = await _host.Game.VerifyAsync(VerifyReporter(), ct);
                // The count adds missing and corrupted files, so 2 missing and 1 corrupted reads 3
                // file(s).
                _main.ShowToast(report.IsHealthy ? "All game files verified." : $"{report.Missing.Count + report.Corrupted.Count} file(s) need repair. Connect to the internet and click Repair.");
            });
            return;
        }

        if (!await _main.EnsureSignedInAsync())
            return;
        // A Full verify depth checks every file; the result is discarded because RunInstallAsync
        // already reports success or failure.
        _ = await RunInstallAsync(installed.InstallPath, VerifyDepth.Full, "Repairing");
    }

    public async Task UninstallAsync()
    {
        var installed = _status?.Installed;
        if (installed is null) return;

        // The dialog is marked destructive, and nothing is removed unless the user confirms it.
        var confirm = new ConfirmDialogViewModel(
            "Uninstall DEAD AIR?",
            $"The game files in {installed.InstallPath} will be removed. Your saves and settings are kept.",
            "Uninstall", "Cancel", destructive: true);
        if (!await _main.ShowDialogAsync(confirm)) return;

        await RunAsync("Uninstalling", ct => _host.Game.UninstallAsync(ct));
        _main.Settings.Refresh();
        await RefreshAsync();
    }

    private async Task<bool> RunInstallAsync(string path, VerifyDepth depth, string verb)
    {
        // Without a release there is nothing to install, so it reports failure without touching
        // the busy state.
        if (_status?.Latest is not { } release)
            return false;

        var ok = await RunAsync(verb, async ct =>
        {
            // Runs inside RunAsync on the thread pool; both reporters post to the UI through
            // UiProgress.
            var installed = await _host.Game.InstallAsync(release, path, depth, InstallReporter(verb), VerifyReporter(), ct);
            // Any prerequisite stage switches the bar to indeterminate and shows the permission
            // hint, whatever stage value is reported.
            var prerequisites = new UiProgress<PlayStage>(_ =>
            {
                IsIndeterminate = true;
                StageText = "Installing required components… If Windows asks for permission, click Yes.";
                ProgressLeft = ProgressRight = CurrentFile = "";
            });
            await _host.Game.EnsurePrerequisitesAsync(prerequisites, ct);
            // The verb picks the message, so only the Repairing call says repair rather than
            // giving the version.
            _main.ShowToast(verb == "Repairing" ? "Repair complete." : $"DEAD AIR {installed.Version} is ready.");
        });

        // Settings and status are refreshed whether or not the operation succeeded, which also
        // restores the button RunAsync set to None.
        _main.Settings.Refresh();
        await RefreshAsync();
        return ok;
    }

    private async Task OfferImportAsync()
    {
        var candidates = ExistingInstalls.Find(InstallPaths.GameExecutable);
        // Only the first copy found is offered, and only when a release is available to match it
        // against.
        if (candidates.FirstOrDefault() is not { } candidate || _status?.Latest is not { } release)
            return;

        var message = candidate.NeedsMove
            ? $"DEAD AIR is already installed at {candidate.Path}. That folder needs administrator rights to update, so the launcher will copy the game to a folder you own and only download what changed."
            : $"DEAD AIR is already installed at {candidate.Path}. The launcher can take it over and only download what changed.";
        if (!await _main.ShowDialogAsync(new ConfirmDialogViewModel(
                "Existing installation found",
                message,
                candidate.NeedsMove ? "Choose new location" : "Use this installation", "Not now", destructive: false)))
            return;

        // Sign-in is asked for only after the user accepted the offer, so declining needs no
        // account.
        if (!await _main.EnsureSignedInAsync())
            return;
        if (!candidate.NeedsMove)
        {
            await RunAsync("Importing", ct => _host.Game.ImportAsync(candidate, release, InstallReporter("Importing"), VerifyReporter(), ct));
        }
        else
        {
            var dialog = new InstallLocationDialogViewModel(InstallPaths.Default(_host.Settings), release.TotalSize, "Please select an install location", "Move here", showOptions: false, createDesktopShortcut: true, createStartMenuShortcut: true, autoUpdateGame: true);
            if (!await _main.ShowDialogAsync(dialog))
                return;

            // Settings point to the new folder only if the move and import succeeded.
            if (await RunAsync("Moving", ct => _host.Game.MoveAndImportAsync(candidate, Path.GetFullPath(dialog.Path), release, InstallReporter("Moving"), VerifyReporter(), ct)))
                _host.UpdateSettings(_host.Settings with { InstallDirectory = Path.GetFullPath(dialog.Path) });
        }

        _main.Settings.Refresh();
        await RefreshAsync();
    }

    private async Task PlayAsync()
    {
        // The first launch installs required components, which may ask for permission.
        var stage = new Progress<PlayStage>(s =>
        {
            if (s == PlayStage.Prerequisites)
            {
                StatusTitle = "Installing required components…";
                StatusDetail = "Only needed once. If Windows asks for permission, click Yes (check the taskbar if you don't see it).";
            }
            else
            {
                // Any stage other than Prerequisites is taken as the launch and stamps the time
                // the exit handler measures against.
                _launchedAt = DateTime.UtcNow;
                StatusTitle = "Starting DEAD AIR…";
                StatusDetail = "The game window can take a few seconds to appear.";
            }
        });

        // Play does not go through RunAsync, so IsBusy and the progress bar stay unchanged while
        // the game starts.
        try
        {
            var handoff = await _host.Auth.CreateGameHandoffAsync(CancellationToken.None);
            await _host.Game.PlayAsync(_host.Settings, default, stage, handoff);
            // If the game already exited by now, the exit handler has refreshed or will refresh
            // the status, so Playing is not set.
            if (!_host.Runner.IsRunning)
                return;

            Action = PrimaryAction.Playing;
            StatusTitle = "DEAD AIR is running";
            StatusDetail = "Don't stop recording.";
            _main.OnGameLaunched();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Launch failed");
            await _main.ShowErrorAsync(ex);
            // After a failed launch the refresh resets the button to what the install now allows.
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Each report replaces the whole progress display for its stage; a Downloading report without
    /// transfer data matches no case and is ignored.
    /// </summary>
    private UiProgress<InstallProgress> InstallReporter(string verb) => new(p =>
    {
        switch (p.Stage)
        {
            case InstallStage.Preparing:
                // With a known total the copy count drives the bar, for example 30 of 120 files
                // gives 25%; with a total of 0 it stays indeterminate.
                StageText = p.Total > 0 ? $"Copying files {p.Done}/{p.Total}" : "Preparing…";
                IsIndeterminate = p.Total == 0;
                if (p.Total > 0)
                    Progress = 100.0 * p.Done / p.Total;
                break;

            case InstallStage.Downloading when p.Transfer is { } t:
                // Only downloads can be paused; the Installing stage turns the pause button off
                // again.
                CanPause = true;
                IsIndeterminate = false;
                // The transfer reports a fraction, so 0.42 becomes 42 on the bar's 0 to 100 scale.
                Progress = t.Fraction * 100;
                StageText = t.Paused ? "Paused" : $"{verb} · {t.Percent}%";
                ProgressLeft = $"{Bytes.Format(t.CompletedBytes)} of {Bytes.Format(t.TotalBytes)}  ·  {t.CompletedFiles}/{t.TotalFiles} files";
                ProgressRight = t.Paused ? "" : $"{Bytes.Speed(t.BytesPerSecond)}  ·  {FormatEta(t.Remaining)}";
                CurrentFile = t.ActiveFiles.Count > 0 ? t.ActiveFiles[0] : "";
                break;

            case InstallStage.Installing:
                CanPause = false;
                StageText = "Installing files…";
                IsIndeterminate = false;
                // A total of 0 files shows a full bar instead of dividing by zero.
                Progress = p.Total == 0 ? 100 : 100.0 * p.Done / p.Total;
                ProgressLeft = $"{p.Done}/{p.Total} files";
                ProgressRight = CurrentFile = "";
                break;

            case InstallStage.Verifying:
                StageText = "Verifying installation…";
                IsIndeterminate = true;
                break;

            case InstallStage.Done:
                StageText = "Done";
                Progress = 100;
                break;
        }
    });

    /// <summary>
    /// Used for both verification before installs and stand-alone verification; progress is by
    /// bytes, not files.
    /// </summary>
    private UiProgress<VerifyProgress> VerifyReporter() => new(p =>
    {
        StageText = "Checking files…";
        IsIndeterminate = false;
        // A total of 0 bytes shows 0 instead of dividing by zero; 512 checked of 2048 bytes gives
        // 25.
        Progress = p.TotalBytes == 0 ? 0 : 100.0 * p.BytesChecked / p.TotalBytes;
        ProgressLeft = $"{p.FilesChecked}/{p.TotalFiles} files checked";
        ProgressRight = p.Missing + p.Corrupted > 0 ? $"{p.Missing + p.Corrupted} need repair" : "";
    });

    private void TogglePause()
    {
        // The host's pause state is the source of truth; this view only toggles it and reads it
        // back.
        if (_host.Pause.IsPaused)
            _host.Pause.Resume();
        else
            _host.Pause.Pause();
        // Reading the state back after toggling keeps the button text in line with what the host
        // actually did.
        IsPaused = _host.Pause.IsPaused;
        if (IsPaused) StageText = "Paused";
    }

    /// <summary>
    /// Runs a long operation with a cancellable busy state. A failure is shown in a
    /// dialog that can start the operation again.
    /// </summary>
    private async Task<bool> RunAsync(string verb, Func<CancellationToken, Task> operation)
    {
        // Loops only when the user chooses to retry after a failure; success, cancellation and a
        // declined retry all return.
        while (true)
        {
            // A new source per attempt, because a source that was cancelled cannot be reused.
            _operation = new CancellationTokenSource();
            IsBusy = true;
            ShowProgress = true;
            StageText = $"{verb}…";
            Progress = 0;
            IsIndeterminate = true;
            ProgressLeft = ProgressRight = CurrentFile = "";
            // None disables the primary button for the whole operation; RefreshAsync afterwards
            // sets it again through Apply.
            Action = PrimaryAction.None;

            try
            {
                // Running on the thread pool keeps the UI responsive; the token is read from the
                // field of this attempt.
                await Task.Run(() => operation(_operation.Token));
                return true;
            }
            catch (OperationCanceledException)
            {
                // After a cancel the automatic update must not start again on the next refresh.
                _autoUpdateCancelled = true;
                _main.ShowToast($"{verb} cancelled. Downloaded data is kept and will be reused.");
                return false;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "{Verb} failed", verb);
                // The progress is hidden and busy cleared before the error dialog, so the page is
                // idle while the user decides.
                ShowProgress = false;
                IsBusy = false;
                // The dialog's result decides whether the loop starts the operation again.
                var retry = await _main.ShowErrorAsync(ex);
                if (!retry)
                {
                    _autoUpdateCancelled = true;
                    return false;
                }
            }
            finally
            {
                // Runs before the next retry as well, so every attempt starts unpaused and with
                // the pause button off.
                if (_host.Pause.IsPaused)
                    _host.Pause.Resume();
                IsPaused = false;
                CanPause = false;
                IsBusy = false;
                ShowProgress = false;
                // The source is disposed and cleared, so CancelCommand does nothing until the next
                // operation.
                _operation.Dispose();
                _operation = null;
            }
        }
    }

    /// <summary>Marshals progress from a worker thread onto the UI, keeping only the newest report.</summary>
    private sealed class UiProgress<T>(Action<T> apply) : IProgress<T>
    {
        /// <summary>
        /// 1 while a post to the UI thread is pending, 0 otherwise; Interlocked makes the check and
        /// set one step across threads.
        /// </summary>
        private int _queued;
        private T? _latest;

        public void Report(T value)
        {
            // The newest value is stored first, so a post that is already queued applies it
            // instead of an older one.
            _latest = value;
            if (Interlocked.Exchange(ref _queued, 1) == 1)
                return;   // a post is already queued; it will pick up _latest

            Dispatcher.UIThread.Post(() =>
            {
                // Cleared before applying, so a report that arrives during apply queues a fresh
                // post rather than being lost.
                Interlocked.Exchange(ref _queued, 0);
                apply(_latest!);
            });
        }
    }

    /// <summary>
    /// Under a minute shows seconds with at least 1, so 0.4 s shows 1s left; 125 s shows 2m 05s
    /// left; 3725 s shows 1h 02m left.
    /// </summary>
    private static string FormatEta(TimeSpan? remaining) => remaining switch
    {
        null => "estimating…",
        { TotalSeconds: < 60 } r => $"{Math.Max(1, (int)r.TotalSeconds)}s left",
        { TotalHours: < 1 } r => $"{(int)r.TotalMinutes}m {r.Seconds:00}s left",
        TimeSpan r => $"{(int)r.TotalHours}h {r.Minutes:00}m left",
    };
}

/// <summary>What the Home page's one button does.</summary>
public enum PrimaryAction
{
    /// <summary>
    /// No action: shown as PLEASE WAIT, and PrimaryCommand is disabled for it, as it is for
    /// Playing.
    /// </summary>
    None,
    Install,
    Update,
    Play,
    Playing,
    Retry,
    UpdateLauncher,
    SignIn,
    Buy,
}
