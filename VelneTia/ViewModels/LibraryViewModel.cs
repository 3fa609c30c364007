/*
 * Shows whether the account that is signed in owns the configured game, and offers commands to
 * open the game page and the store. RefreshAsync reads the account from the API and turns the
 * result into a three-state ownership flag. The flag is null when nobody is signed in or the
 * request fails, and null hides the badge. SetOwned is the only writer of that flag, and it raises
 * change notices for both badge properties so they stay in step.
 */
using System.Net.Http;
using Brarivo.Core;
using Brarivo.Core.Api;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace VelneTia.ViewModels;

/// <summary>The Library page: the games this account owns, fetched from the API account endpoint.</summary>
public sealed partial class LibraryViewModel : ObservableObject
{
    private readonly LauncherHost _host;
    private readonly ILogger _log;
    /// <summary>
    /// true means owned, false means not owned, and null means unknown.
    /// </summary>
    private bool? _owned;

    public LibraryViewModel(LauncherHost host, HomeViewModel game, Action openGame)
    {
        _host = host;
        _log = host.LoggerFactory.CreateLogger<LibraryViewModel>();
        Game = game;
        OpenGameCommand = new RelayCommand(openGame);
        // The command is disabled whenever the config has no store URL, so the execute body rarely
        // sees null.
        StoreCommand = new RelayCommand(
            () =>
            {
                if (host.Config.StoreUrl is { } url)
                {
                    Platform.OpenUrl(url);
                }
            },
            () => host.Config.StoreUrl is not null);
    }

    public HomeViewModel Game { get; }

    public IRelayCommand OpenGameCommand { get; }

    public IRelayCommand StoreCommand { get; }

    public string Summary => _host.Auth.IsSignedIn
        ? "Signed in as " + (_host.Auth.DisplayName ?? "your Brarivo Studios account")
        : "Sign in with your Brarivo Studios account to install and update your games.";

    /// <summary>Whether the account's games are known, so the badge has something to say.</summary>
    public bool HasOwnership => _owned is not null;

    public string OwnershipText => _owned switch
    {
        true => "IN YOUR LIBRARY",
        false => "NOT ON THIS ACCOUNT",
        _ => "",
    };

    /// <summary>Re-reads the owned games from the API.</summary>
    public async Task RefreshAsync()
    {
        // Raised first so the account line updates even on the signed-out path, where no request
        // is made.
        OnPropertyChanged(nameof(Summary));

        if (!_host.Auth.IsSignedIn)
        {
            SetOwned(null);
            return;
        }

        try
        {
            var account = await _host.Api.GetAccountAsync(CancellationToken.None);
            // The game id must match an owned entry exactly: the comparison is ordinal and
            // case-sensitive.
            SetOwned(account.OwnedGames.Contains(_host.Config.GameId, StringComparer.Ordinal));
        }
        catch (Exception ex) when (ex is LauncherException or HttpRequestException)
        {
            _log.LogInformation("Could not load the account's games: {Reason}", ex.Message);
            SetOwned(null);
        }
    }

    private void SetOwned(bool? owned)
    {
        _owned = owned;
        OnPropertyChanged(nameof(HasOwnership));
        OnPropertyChanged(nameof(OwnershipText));
    }
}
