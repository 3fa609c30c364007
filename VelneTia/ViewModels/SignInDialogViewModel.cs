/*
 * Backs the dialog shown while the user signs in through a web browser. OpenBrowserCommand opens
 * the given URL, CancelCommand closes with false, and Status and IsWaiting start in the waiting
 * state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelneTia.ViewModels;

/// <summary>Waiting-on-browser page. Never ask for a password.</summary>
public sealed partial class SignInDialogViewModel : DialogViewModel
{
    [ObservableProperty] private string _status = "Waiting for browser… If you're already signed in on the website, click \"Open VelneTia\".";
    [ObservableProperty] private bool _isWaiting = true;

    public SignInDialogViewModel(string signInUrl)
    {
        // The URL is captured once, so every click reopens the same address.
        OpenBrowserCommand = new RelayCommand(() => Platform.OpenUrl(signInUrl));
        CancelCommand = new RelayCommand(() => Close(false));
    }

    public IRelayCommand OpenBrowserCommand { get; }
    public IRelayCommand CancelCommand { get; }
}
