/*
 * Exposes the launcher settings and a summary of the installed game as bindable properties. Each
 * setter copies the current settings with one field changed and passes the copy to Save. Save
 * stores it through the host and raises a change notice for every property, so all derived text is
 * recomputed. Refresh reloads the install state and starts an asynchronous size lookup. The
 * channel options read and change the followed channels through IsChannelSelected and
 * SetChannelSelected. Most commands hand off to the Home view model or the shell.
 */
using Brarivo.Core;
using Brarivo.Core.Configuration;
using Brarivo.Core.SelfUpdate;
using Brarivo.Core.Updating;
using Brarivo.Manifest;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace VelneTia.ViewModels;

/// <summary>One choice offered in a launcher dropdown.</summary>
public sealed record ChoiceItem<T>(string Label, T Value)
{
    /// <summary>
    /// Controls that show an item without a template display its label rather than the record's
    /// default text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// The Settings page: account, the install, release channels, downloads and the launcher's own behaviour.
/// Every change is saved through <see cref="LauncherHost.UpdateSettings"/> at once.
/// </summary>
public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// The per-user startup key under HKEY_CURRENT_USER, written by the StartWithWindows setter.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Keyed by channel id. A channel with no entry here gets an empty hint through
    /// GetValueOrDefault.
    /// </summary>
    private static readonly Dictionary<string, string> ChannelHints = new()
    {
        [ReleaseChannels.Stable] = "Tested releases. Recommended for everyone.",
        ["beta"] = "The next update a little early. May have rough edges.",
        ["experimental"] = "Work in progress. Expect bugs and broken saves.",
    };

    private readonly LauncherHost _host;
    private readonly MainViewModel _main;
    private InstalledGame? _installed;
    private string _installSizeText = "";

    public SettingsViewModel(LauncherHost host, MainViewModel main)
    {
        _host = host;
        _main = main;
        Channels = ReleaseChannels.All
            .Select(c => new ChannelOption(this, ReleaseChannels.DisplayName(c), c, ChannelHints.GetValueOrDefault(c, "")))
            .ToList();
        // Values are bytes per second, with one MB equal to 1L << 20 = 1,048,576 bytes, so "5
        // MB/s" stores 5,242,880. The Unlimited choice stores 0.
        BandwidthOptions =
        [
            new("Unlimited", 0), new("1 MB/s", 1L << 20), new("5 MB/s", 5L << 20), new("10 MB/s", 10L << 20),
            new("25 MB/s", 25L << 20), new("50 MB/s", 50L << 20),
        ];
        ParallelDownloadOptions = [.. new[] { 1, 2, 4, 8, 16 }.Select(n => new ChoiceItem<int>(n.ToString(), n))];

        SignInCommand = new AsyncRelayCommand(async () =>
        {
            // SignInAsync already refreshes this page and the Library itself; Home is refreshed
            // here.
            if (await _main.SignInAsync())
                await _main.Home.RefreshAsync();
        });
        // No local refresh follows sign-out: the shell's SignedOut handler calls Refresh on this
        // page.
        SignOutCommand = new AsyncRelayCommand(() => _host.Auth.SignOutAsync(CancellationToken.None));
        ChangeLibraryFolderCommand = new AsyncRelayCommand(ChangeLibraryFolderAsync);
        VerifyCommand = new AsyncRelayCommand(() => _main.Home.RepairAsync());
        // Does nothing when no install is known.
        OpenInstallFolderCommand = new RelayCommand(() => { if (_installed is { } g) Platform.OpenFolder(g.InstallPath); });
        MoveInstallCommand = new AsyncRelayCommand(() => _main.Home.MoveInstallAsync());
        LocateGameCommand = new AsyncRelayCommand(() => _main.Home.LocateGameAsync());
        UninstallCommand = new AsyncRelayCommand(() => _main.Home.UninstallAsync());
        OpenLogsCommand = new RelayCommand(() => Platform.OpenFolder(_host.Paths.Logs));
        CheckLauncherUpdateCommand = new AsyncRelayCommand(() => _main.CheckLauncherUpdateAsync(userInitiated: true));
        Refresh();
    }

    private LauncherSettings Current => _host.Settings;

    public string AccountName => _host.Auth.IsSignedIn
        ? "Signed in as " + (_host.Auth.DisplayName ?? "your Brarivo Studios account")
        : "Not signed in";

    public bool IsSignedIn => _host.Auth.IsSignedIn;

    /// <summary>
    /// Followed channel names are joined with ", ", and the update mode is appended after a " · ",
    /// for example "… · updates when you choose".
    /// </summary>
    public string StatusLine => (_installed is { } g ? $"DEAD AIR {g.Version} installed" : "DEAD AIR is not installed")
        + " · " + string.Join(", ", Current.Channels.Select(ReleaseChannels.DisplayName))
        + (Current.AutoUpdateGame ? " · updates automatically" : " · updates when you choose");

    public bool IsInstalled => _installed is not null;

    public string InstalledVersionText => _installed is { } g
        ? $"{g.Version} ({ReleaseChannels.DisplayName(g.Channel)}) in {g.InstallPath}"
        : "";

    public string InstallSizeText
    {
        get => _installSizeText;
        private set => SetProperty(ref _installSizeText, value);
    }

    public string LibraryFolder => InstallPaths.Default(Current);

    public IReadOnlyList<ChannelOption> Channels { get; }

    /// <summary>
    /// Null while only stable is followed. Otherwise the non-stable channel names are joined with "
    /// and " and built into the warning.
    /// </summary>
    public string? ChannelWarning => Current.Channels.Count(c => c != ReleaseChannels.Stable) switch
    {
        0 => null,
        _ => "You will get " + string.Join(" and ", Current.Channels.Where(c => c != ReleaseChannels.Stable).Select(ReleaseChannels.DisplayName))
             + " builds: they arrive earlier and may be less stable. The newest build across your channels is offered.",
    };

    public bool HasChannelWarning => ChannelWarning is not null;

    public bool AutoUpdateGame
    {
        get => Current.AutoUpdateGame;
        set => Save(Current with { AutoUpdateGame = value });
    }

    public bool VerifyBeforePlay
    {
        get => Current.VerifyBeforeLaunch;
        set => Save(Current with { VerifyBeforeLaunch = value });
    }

    public bool MinimizeOnLaunch
    {
        get => Current.MinimizeOnLaunch;
        set => Save(Current with { MinimizeOnLaunch = value });
    }

    public bool CloseOnLaunch
    {
        get => Current.CloseOnLaunch;
        set => Save(Current with { CloseOnLaunch = value });
    }

    public bool AutoUpdateLauncher
    {
        get => Current.AutoUpdateLauncher;
        set => Save(Current with { AutoUpdateLauncher = value });
    }

    /// <summary>Stored in the settings; on Windows it is also the current user's Run entry for the launcher.</summary>
    public bool StartWithWindows
    {
        get => Current.StartWithWindows;
        set
        {
            // The registry is written only on Windows; other systems just store the flag. The
            // registry write comes before Save, so if it throws, the flag is not saved.
            if (OperatingSystem.IsWindows())
            {
                using var run = Registry.CurrentUser.CreateSubKey(RunKey);
                // The exe path is quoted so that a base directory containing spaces stays a single
                // command. Turning the option off when no entry exists is not an error.
                if (value)
                    run.SetValue("VelneTia", $"\"{Path.Combine(AppContext.BaseDirectory, LauncherSelfUpdater.LauncherExe)}\"");
                else
                    run.DeleteValue("VelneTia", throwOnMissingValue: false);
            }
            Save(Current with { StartWithWindows = value });
        }
    }

    public IReadOnlyList<ChoiceItem<long>> BandwidthOptions { get; }

    public ChoiceItem<long>? SelectedBandwidth
    {
        // A stored limit that matches no option shows as the first option, Unlimited.
        get => BandwidthOptions.FirstOrDefault(o => o.Value == Current.DownloadLimit) ?? BandwidthOptions[0];
        set { if (value is not null) Save(Current with { DownloadLimit = value.Value }); }
    }

    public IReadOnlyList<ChoiceItem<int>> ParallelDownloadOptions { get; }

    public ChoiceItem<int>? SelectedParallelDownloads
    {
        // A stored count that is not offered shows as the largest option below it: for example, 6
        // shows as 4.
        get => ParallelDownloadOptions.FirstOrDefault(o => o.Value == Current.MaxConcurrentDownloads)
               ?? ParallelDownloadOptions.Last(o => o.Value <= Current.MaxConcurrentDownloads);
        set { if (value is not null) Save(Current with { MaxConcurrentDownloads = value.Value }); }
    }

    public string LauncherVersion => _host.Version.ToString();

    public IAsyncRelayCommand SignInCommand { get; }
    public IAsyncRelayCommand SignOutCommand { get; }
    public IAsyncRelayCommand ChangeLibraryFolderCommand { get; }
    public IAsyncRelayCommand VerifyCommand { get; }
    public IRelayCommand OpenInstallFolderCommand { get; }
    public IAsyncRelayCommand MoveInstallCommand { get; }
    public IAsyncRelayCommand LocateGameCommand { get; }
    public IAsyncRelayCommand UninstallCommand { get; }
    public IRelayCommand OpenLogsCommand { get; }
    public IAsyncRelayCommand CheckLauncherUpdateCommand { get; }

    public bool IsChannelSelected(string channel) => Current.Channels.Contains(channel);

    /// <summary>Follows or leaves a channel. The last one followed can't be left; a change re-checks Home.</summary>
    public void SetChannelSelected(string channel, bool selected)
    {
        // The list is rebuilt without the channel, and the channel is added back if it is
        // selected. Starting from {stable, beta}, clearing beta gives {stable}, which is saved.
        var channels = Current.Channels.Where(c => c != channel).ToList();
        if (selected)
            channels.Add(channel);
        // Clearing the only followed channel leaves an empty list and is refused. A change that
        // leaves the same set, such as a radio re-sending true, is not saved.
        if (channels.Count > 0 && !channels.ToHashSet().SetEquals(Current.Channels))
        {
            Save(Current with { Channels = channels });
            _ = _main.Home.RefreshAsync();
        }
        // Every option is notified even after a refused change, so a radio that was cleared snaps
        // back to the stored selection.
        foreach (var option in Channels)
            option.NotifySelected();
    }

    /// <summary>Re-reads the settings, the account and the install.</summary>
    public void Refresh()
    {
        _installed = _host.States.Load(_host.Config.GameId);
        // Cleared first so an old size is not shown while the new lookup runs.
        InstallSizeText = "";
        if (_installed is { } installed)
            _ = LoadInstallSizeAsync(installed);
        foreach (var option in Channels)
            option.NotifySelected();
        // An empty property name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
    }

    private async Task LoadInstallSizeAsync(InstalledGame installed)
    {
        var manifest = await new InstallLayout(installed.InstallPath).ReadInstalledManifestAsync();
        // Only the lookup for the install still current may set the text, so a slow result from an
        // earlier Refresh is dropped. An unreadable manifest leaves the text empty.
        if (manifest is not null && ReferenceEquals(installed, _installed))
            InstallSizeText = Bytes.Format(manifest.TotalSize);
    }

    private async Task ChangeLibraryFolderAsync()
    {
        // Nothing is saved when the view has supplied no picker or the user cancels. The picked
        // folder goes through InstallPaths.Suggest before it is stored.
        if (_main.PickFolder is not null && await _main.PickFolder() is { } picked)
            Save(Current with { InstallDirectory = InstallPaths.Suggest(picked) });
    }

    private void Save(LauncherSettings settings)
    {
        _host.UpdateSettings(settings);
        // Every property is re-read, because one setting feeds several derived texts, such as
        // StatusLine and ChannelWarning.
        OnPropertyChanged(string.Empty);
    }
}
