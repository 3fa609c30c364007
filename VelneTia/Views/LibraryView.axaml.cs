using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace VelneTia.Views;

public partial class LibraryView : UserControl
{
    public LibraryView()
    {
        InitializeComponent();
    }

    private void OnTilePressed(object? sender, PointerPressedEventArgs e)
    {
        // A press on a tile's Install/Open button is that button's own job; don't ALSO
        // launch the game off the same press, or one click installs AND launches.
        if (e.Source is Avalonia.Visual src && src.FindAncestorOfType<Button>(true) is not null) return;
        if (DataContext is VelneTia.ViewModels.LibraryViewModel vm)
            vm.OpenGameCommand.Execute(null);
    }
}
