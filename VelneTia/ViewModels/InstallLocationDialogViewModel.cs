/*
 * Lets the user pick an install folder and decides whether it can be used. Each change to Path,
 * whether typed or set through BrowseCommand, reruns Validate. Validate sets Warning, SpaceText,
 * ExistingHint, IsExistingInstall and CanInstall in stages and stops at the first problem, and
 * CanInstall gates ConfirmCommand. InstallPaths holds the static checks: Problem rejects
 * malformed, root, network, system and Program Files paths, WritePermissionProblem probes the
 * nearest existing parent, and Suggest nests a game folder inside a non-empty pick. The shortcut
 * and auto-update flags are bindable values that validation never reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brarivo.Core;
using Brarivo.Core.Platform;
using Brarivo.Core.Updating;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace VelneTia.ViewModels;

/// <summary>First-run install location, with free-space check and UAC warning.</summary>
public sealed partial class InstallLocationDialogViewModel : DialogViewModel
{
    private readonly string _confirm;

    public InstallLocationDialogViewModel(string path, long requiredBytes, string title, string confirm, bool showOptions = true, bool createDesktopShortcut = true, bool createStartMenuShortcut = true, bool autoUpdateGame = true)
    {
        _path = path;
        RequiredBytes = requiredBytes;
        Title = title;
        _confirm = confirm;
        ShowOptions = showOptions;
        _createDesktopShortcut = createDesktopShortcut;
        _createStartMenuShortcut = createStartMenuShortcut;
        _autoUpdateGame = autoUpdateGame;
        // CanExecute reads CanInstall, so the CanInstall setter must call NotifyCanExecuteChanged
        // or the button would keep a stale enabled state.
        ConfirmCommand = new RelayCommand(() => Close(true), () => CanInstall);
        CancelCommand = new RelayCommand(() => Close(false));
        // Validate must run after both commands exist, because the CanInstall setter calls
        // ConfirmCommand.
        Validate();
    }

    public string Title { get; }
    /// <summary>
    /// The label switches once an existing install is found; the IsExistingInstall setter raises
    /// the change for it.
    /// </summary>
    public string ConfirmText => IsExistingInstall ? "Use this install" : _confirm;
    public long RequiredBytes { get; }
    public string RequiredText => Bytes.Format(RequiredBytes);
    public bool ShowOptions { get; }

    /// <summary>
    /// The generated Path property calls OnPathChanged, which reruns Validate on every edit.
    /// </summary>
    [ObservableProperty] private string _path;

    private string _spaceText = "";
    public string SpaceText
    {
        get => _spaceText;
        private set => SetProperty(ref _spaceText, value);
    }

    private string? _warning;
    public string? Warning
    {
        get => _warning;
        private set
        {
            // HasWarning is computed from Warning, so its change has to be raised by hand here.
            SetProperty(ref _warning, value);
            OnPropertyChanged(nameof(HasWarning));
        }
    }

    private bool _canInstall;
    public bool CanInstall
    {
        get => _canInstall;
        private set
        {
            SetProperty(ref _canInstall, value);
            ConfirmCommand.NotifyCanExecuteChanged();
        }
    }

    private bool _isExistingInstall;
    public bool IsExistingInstall
    {
        get => _isExistingInstall;
        private set
        {
            // Dependent labels are only re-raised when the flag really changes.
            if (SetProperty(ref _isExistingInstall, value))
            {
                OnPropertyChanged(nameof(ConfirmText));
                OnPropertyChanged(nameof(ExistingHint));
                OnPropertyChanged(nameof(HasExistingHint));
            }
        }
    }
    private string? _existingHint;
    public string? ExistingHint
    {
        get => _existingHint;
        private set
        {
            SetProperty(ref _existingHint, value);
            OnPropertyChanged(nameof(HasExistingHint));
        }
    }
    public bool HasExistingHint => ExistingHint is not null;
    [ObservableProperty] private bool _createDesktopShortcut;
    [ObservableProperty] private bool _createStartMenuShortcut;
    [ObservableProperty] private bool _autoUpdateGame;

    public RelayCommand ConfirmCommand { get; }
    public IRelayCommand CancelCommand { get; }

    /// <summary>Lets the user retype the path instead of relying on the folder picker.</summary>

    partial void OnPathChanged(string value) => Validate();

    /// <summary>Ask the window for a real folder picker.</summary>
    public Func<Task<string?>>? PickFolder { get; set; }

    private IAsyncRelayCommand? _browse;
    /// <summary>
    /// Created on first read, and PickFolder is read each time the command runs, so the view may
    /// set it later.
    /// </summary>
    public IAsyncRelayCommand BrowseCommand => _browse ??= new AsyncRelayCommand(async () =>
    {
        // A null result, such as a cancelled picker, leaves Path unchanged; otherwise the pick
        // goes through Suggest, and the assignment triggers Validate.
        if (PickFolder is not null && await PickFolder() is { } picked)
            Path = InstallPaths.Suggest(picked);
    });

    private void Validate()
    {
        // State from the previous path is reset first, so an old hint or existing-install flag
        // never carries over.
        Warning = InstallPaths.Problem(Path);
        ExistingHint = null;
        IsExistingInstall = false;
        if (Warning is not null) { SpaceText = ""; CanInstall = false; return; }
        string full;
        // This uses the same exception filter as the one in Problem.
        try { full = System.IO.Path.GetFullPath(Path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { Warning = "That path is not valid."; SpaceText = ""; CanInstall = false; return; }
        // Write access is checked before looking for an existing install.
        var write = InstallPaths.WritePermissionProblem(full);
        if (write is not null)
        {
            Warning = write; SpaceText = ""; CanInstall = false;
            return;
        }
        // Only a result with HasExecutable counts as an existing install.
        var existing = ExistingInstalls.Inspect(full, InstallSource.ExpectedPath, null, InstallPaths.GameExecutable);
        if (existing?.HasExecutable == true)
        {
            IsExistingInstall = true;
            // IsExistingInstall stays true here, so ConfirmText already reads "Use this install"
            // even though confirming is disabled.
            if (existing.NeedsMove)
            {
                Warning = "DEAD AIR is already here, but this folder is not writable. Choose another location so the launcher can move it.";
                SpaceText = ""; CanInstall = false; return;
            }
            ExistingHint = "DEAD AIR is already installed here. The launcher will use it and only download missing or outdated files.";
        }
        try
        {
            // The root of the full path picks the drive, e.g. "C:\Games\X" gives "C:\", which the
            // text shows as "C:".
            var drive = new DriveInfo(System.IO.Path.GetPathRoot(full)!);
            var free = drive.AvailableFreeSpace;
            // An existing install needs only the margin. A new one needs RequiredBytes plus the
            // margin, e.g. 20 GB required with margin M needs 20 GB + M free.
            var needed = IsExistingInstall ? GameInstaller.SpaceMargin : RequiredBytes + GameInstaller.SpaceMargin;
            SpaceText = IsExistingInstall
                ? $"{Bytes.Format(free)} free on {drive.Name.TrimEnd('\\')} · existing install detected"
                : $"{Bytes.Format(free)} free on {drive.Name.TrimEnd('\\')}";
            // SpaceText stays visible next to the warning, so the user sees how much is free.
            if (free < needed) { Warning = "Not enough free space on this drive."; CanInstall = false; }
            else CanInstall = true;
        }
        catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is UnauthorizedAccessException)
        { Warning = "This drive is not available."; CanInstall = false; }
    }

    public bool HasWarning => Warning is not null;
}

/// <summary>Where the game lives, and whether a chosen folder can hold it.</summary>
public static class InstallPaths
{
    public const string GameExecutable = "DeadAir.exe";
    public const string GameFolderName = "DEAD AIR";

    /// <summary>
    /// Examples: a missing folder, a folder already holding the executable, or an empty folder is
    /// returned unchanged. A "D:\Games" that holds other entries becomes "D:\Games" joined with
    /// GameFolderName.
    /// </summary>
    public static string Suggest(string picked)
    {
        // Picking a non-empty folder that holds no install puts "DEAD AIR" inside it.
        if (!Directory.Exists(picked)) return picked;
        if (File.Exists(Path.Combine(picked, GameExecutable))) return picked;
        if (!Directory.EnumerateFileSystemEntries(picked).Any()) return picked;
        return Path.Combine(picked, GameFolderName);
    }

    public static string? Problem(string path)
    {
        // IsPathFullyQualified rejects relative forms such as "Games" and drive-relative ones such
        // as "C:Games".
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            return "Choose a full folder path, for example C:\\Games\\DEAD AIR.";
        string full;
        // The trailing separator is trimmed so the prefix and root comparisons below see one form;
        // a root such as "D:\" keeps its separator.
        try { full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return "That path is not valid."; }
        // For "D:\", the root and the full path both trim to "D:", so a bare drive is rejected.
        if (Path.GetPathRoot(full)?.TrimEnd('\\') == full.TrimEnd('\\')) return "Choose a folder, not the root of a drive.";
        // UNC paths begin with two backslashes.
        if (full.StartsWith("\\\\", StringComparison.Ordinal)) return "Network folders are not supported.";
        // A game folder we can't put an update into reliably.
        foreach (var f in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.System })
        {
            var bad = Environment.GetFolderPath(f);
            // An empty folder path is skipped, since every path starts with "". The match is a
            // case-insensitive prefix test.
            if (bad.Length > 0 && full.StartsWith(bad, StringComparison.OrdinalIgnoreCase))
                return "Windows system folders cannot be used.";
        }
        foreach (var f in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var pf = Environment.GetFolderPath(f);
            if (pf.Length > 0 && full.StartsWith(pf, StringComparison.OrdinalIgnoreCase))
                return "Program Files needs administrator rights for every update. Choose another folder, such as C:\\Games.";
        }
        // Null means the path passed every check.
        return null;
    }

    /// <summary>Check the nearest existing parent so a new install path is caught before copying starts.</summary>
    public static string? WritePermissionProblem(string path)
    {
        try
        {
            var probe = Path.GetFullPath(path);
            // Walks up to the nearest existing folder. For "D:\Games\New\Sub" where only
            // "D:\Games" exists, the probe ends at "D:\Games". GetDirectoryName returns null at a
            // root, which becomes "" and ends the loop.
            while (!string.IsNullOrEmpty(probe) && !Directory.Exists(probe))
                probe = Path.GetDirectoryName(probe) ?? "";
            // Reached when not even the root exists, such as a missing drive.
            if (string.IsNullOrEmpty(probe) || !Directory.Exists(probe)) return "This drive is not available.";
            if (!ExistingInstalls.IsWritable(probe))
                return "The launcher cannot write to this folder. Choose a folder you own, or run the launcher as administrator.";
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // IO, access and argument exceptions all map to this write-access message.
            return "The launcher cannot write to this folder. Choose a folder you own.";
        }
    }

    /// <summary>Sensible default: next to where the launcher is running.</summary>
    public static string Default(Brarivo.Core.Configuration.LauncherSettings settings) =>
        string.IsNullOrWhiteSpace(settings.InstallDirectory)
            ? Path.Combine(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), GameFolderName)
            : settings.InstallDirectory;
}
