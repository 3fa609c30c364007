using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelneTia.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
