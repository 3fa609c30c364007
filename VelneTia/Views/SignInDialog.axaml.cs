/*
 * Code-behind for the sign-in view; its constructor only loads the markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelneTia.Views;
/// <summary>Browser sign-in in progress.</summary>
public partial class SignInDialog : UserControl
{
    public SignInDialog() => InitializeComponent();
}
