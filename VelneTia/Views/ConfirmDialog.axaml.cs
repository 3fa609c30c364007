using Avalonia.Controls;

namespace VelneTia.Views;

/// <summary>Asks before an action happens; the confirm button turns red for a destructive one.</summary>
public partial class ConfirmDialog : UserControl
{
    public ConfirmDialog() => InitializeComponent();
}
