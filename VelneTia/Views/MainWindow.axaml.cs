/*
 * Hosts the main window and lends window actions to the view model. When the data context becomes
 * a MainViewModel, the window assigns delegates for minimizing, restoring and focusing, copying
 * text and picking an install folder, so the view model uses them without referencing the window.
 * The drag area moves the window, and two buttons minimize or close it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using VelneTia.ViewModels;

namespace VelneTia.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Runs on every context change, so a new view model receives fresh delegates; any other
        // context type is ignored.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not MainViewModel viewModel)
            {
                return;
            }

            viewModel.MinimizeWindow = () => WindowState = WindowState.Minimized;
            viewModel.ActivateWindow = () =>
            {
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }

                Show();
                Activate();
            };
            viewModel.Clipboard = async text =>
            {
                var clipboard = Clipboard;
                // With no clipboard available the copy is skipped without error.
                if (clipboard is not null)
                {
                    await clipboard.SetTextAsync(text);
                }
            };
            viewModel.PickFolder = async () =>
            {
                var folders = await StorageProvider.OpenFolderPickerAsync(
                    new FolderPickerOpenOptions
                    {
                        Title = "Choose where to install DEAD AIR",
                        AllowMultiple = false
                    });

                // Yields null when the picker is cancelled or the chosen folder has no local path.
                return folders.Count > 0
                    ? folders[0].TryGetLocalPath()
                    : null;
            };
        };
    }

    private void OnDragAreaPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only left-button presses start a window move.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void OnMinimize(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnClose(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
