using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

/// <summary>
/// The title bar that AppHost.ApplyFrame puts on a window that it makes frameless: the window's
/// title and a close button; dragging the bar moves the window.
/// </summary>
public class TopWindowBar : DockPanel
{
	public TopWindowBar()
	{
		Background = Brushes.Transparent;
		var close = new Button { Content = "\u2715", Padding = new Thickness(6, 0, 6, 0), BorderThickness = new Thickness(0), Background = Brushes.Transparent };
		close.Click += (s, e) => Window.GetWindow(this)?.Close();
		SetDock(close, Dock.Right);
		Children.Add(close);
		var title = new TextBlock { Margin = new Thickness(6, 2, 6, 2), VerticalAlignment = VerticalAlignment.Center };
		title.SetBinding(TextBlock.TextProperty, new Binding(nameof(Window.Title)) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Window), 1) });
		Children.Add(title);
		MouseLeftButtonDown += (s, e) => Window.GetWindow(this)?.DragMove();
	}

	/// <summary>
	/// Removes the system frame from a window that is not shown yet; a shown window keeps it.
	/// </summary>
	public static bool MakeWindowFrameless(Window window)
	{
		if (window.IsLoaded)
			return false;
		window.WindowStyle = WindowStyle.None;
		return true;
	}
}
