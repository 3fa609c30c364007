/*
 * Code-behind for the settings user control; constructing it only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using VelneTia.ViewModels;

namespace VelneTia.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
