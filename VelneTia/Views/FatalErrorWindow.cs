using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace VelneTia.Views;

/// <summary>
/// A small standalone window showing an error title and advice text,
/// with a button to close it.
/// </summary>
public sealed class FatalErrorWindow : Window
{
	public FatalErrorWindow(string title, string advice)
	{
		Title = "VelneTia";
		Width = 520;
		Height = 240;
		CanResize = false;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;

		var close = new Button
		{
			Content = "Close",
			HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
			Classes = { "secondary" }
		};
		close.Click += (_, _) => Close();

		Content = new StackPanel
		{
			Margin = new Thickness(32),
			Spacing = 14,
			Children =
			{
				new TextBlock { Text = title, Classes = { "h2" }, TextWrapping = TextWrapping.Wrap },
				new TextBlock { Text = advice, Classes = { "body", "muted" } },
				close
			}
		};
	}
}
