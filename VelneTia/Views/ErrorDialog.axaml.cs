/*
 * Backs an Avalonia user control whose constructor only loads its markup-defined content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace VelneTia.Views;

public partial class ErrorDialog : UserControl
{
	public ErrorDialog() { InitializeComponent(); }
}
