using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

/// <summary>
/// Size, visibility, typed-property, key-preview and theme helpers of the portable controls.
/// Written from its callers (the scroll bar, the lists, grids and trees, the text boxes and
/// popups): none of them stands elsewhere.
/// </summary>
public static class LayoutMetrics
{
	public static T GetValue<T>(this DependencyObject obj, TypedProperty<T> property) => property.GetValue(obj);

	public static void SetValue<T>(this DependencyObject obj, TypedProperty<T> property, T value) => property.SetValue(obj, value);

	public static double GetActualWidth(this FrameworkElement element) => element.ActualWidth;

	public static double GetActualHeight(this FrameworkElement element) => element.ActualHeight;

	/// <summary>
	/// The laid-out width, else the render size, else the set Width (0 when none is known).
	/// </summary>
	public static double GetActualWidthFromMultipleSources(FrameworkElement element)
	{
		if (element.ActualWidth > 0)
			return element.ActualWidth;
		if (element.RenderSize.Width > 0)
			return element.RenderSize.Width;
		return double.IsNaN(element.Width) ? 0 : element.Width;
	}

	public static double GetActualHeightFromMultipleSources(FrameworkElement element)
	{
		if (element.ActualHeight > 0)
			return element.ActualHeight;
		if (element.RenderSize.Height > 0)
			return element.RenderSize.Height;
		return double.IsNaN(element.Height) ? 0 : element.Height;
	}

	/// <summary>
	/// The height the control asked for at its last measure; its laid-out height before that.
	/// </summary>
	public static double PreferredHeightOfControl(FrameworkElement element)
	{
		if (element == null)
			return 0;
		return element.DesiredSize.Height > 0 ? element.DesiredSize.Height : element.ActualHeight;
	}

	/// <summary>
	/// Shows the element, or collapses it so that it takes no room.
	/// </summary>
	public static void SetVisibility(this UIElement element, bool visible) => element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

	/// <summary>
	/// Redraws the element and every element below it in the visual tree.
	/// </summary>
	public static void InvalidateDeep(this Visual visual)
	{
		(visual as UIElement)?.InvalidateVisual();
		for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
			if (VisualTreeHelper.GetChild(visual, i) is Visual child)
				child.InvalidateDeep();
	}

	public static void AttachKeyDownPreview(UIElement element, KeyEventHandler handler) => element.PreviewKeyDown += handler;

	public static void DetachKeyDownPreview(UIElement element, KeyEventHandler handler) => element.PreviewKeyDown -= handler;

	/// <summary>
	/// Hands the element the theme section T of its app's theme settings once the app host is
	/// found, and again each time the section changes, until the result is disposed.
	/// </summary>
	public static IDisposable SubscribeToTheme<T>(FrameworkElement element, Action<T> handler) where T : class, new()
	{
		IEditableValue<T> theme = null;
		bool disposed = false;
		MeldeTia.Tools.TypedEventHandler<IObservableValue<T>, ValueChangedEventArgs<T>> changed = (s, e) => handler(s.Value);
		AppLocator.WhenAvailable(element, app =>
		{
			if (disposed || theme != null)
				return;
			theme = app.ThemeStyler.ProvideChunk<T>();
			handler(theme.Value);
			theme.ValueChanged += changed;
		});
		return new DisposeHelper(() =>
		{
			disposed = true;
			if (theme != null)
				theme.ValueChanged -= changed;
		});
	}
}
