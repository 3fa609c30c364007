using Avalonia.Controls;

namespace VelneTia.Views;

// An in-UI dialog for choosing WHERE to install.
public partial class InstallLocationDialog : UserControl
{
    public InstallLocationDialog()
    {
        // Loads the controls declared in the paired .axaml markup; without it the dialog stays
        // empty.
        InitializeComponent();
    }
}
