using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

/// <summary>
/// The window that WizardViewModel.ShowWizard shows: the banner, every page's control (the model
/// shows only the selected one), the error line and the Back, Next, Finish and Cancel buttons; it
/// closes with a true result when the model finishes. A width or height of 0 lets the window size
/// to its content.
/// </summary>
public class WizardWindow : Window
{
	public WizardWindow(WizardViewModel model)
	{
		DataContext = model;
		Title = model.Title;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		if (model.Width > 0)
			Width = model.Width;
		if (model.Height > 0)
			Height = model.Height;
		if (model.Width <= 0 || model.Height <= 0)
			SizeToContent = model.Width > 0 ? SizeToContent.Height : model.Height > 0 ? SizeToContent.Width : SizeToContent.WidthAndHeight;

		var banner = new DockPanel { Margin = new Thickness(10) };
		var image = new Image { Source = model.LargeImage, MaxHeight = 48, Margin = new Thickness(0, 0, 10, 0) };
		DockPanel.SetDock(image, Dock.Left);
		banner.Children.Add(image);
		var pageTitle = new TextBlock { FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
		pageTitle.SetBinding(TextBlock.TextProperty, new Binding("SelectedPage.Title"));
		banner.Children.Add(pageTitle);
		banner.SetBinding(VisibilityProperty, new Binding(nameof(WizardViewModel.ShowBanner)) { Converter = new BooleanToVisibilityConverter() });

		var pages = new Grid { Margin = new Thickness(10) };
		foreach (var page in model.Pages)
			pages.Children.Add(page.Control);

		var error = new TextBlock { Foreground = System.Windows.Media.Brushes.Red, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 0, 10, 0) };
		error.SetBinding(TextBlock.TextProperty, new Binding(nameof(WizardViewModel.ErrorMessage)));

		var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(5) };
		buttons.Children.Add(CreateButton("< _Back", nameof(WizardViewModel.PrevEnabled), () => model.NavigateRelative(false)));
		var next = CreateButton("_Next >", nameof(WizardViewModel.NextEnabled), () => model.NavigateRelative(true));
		next.IsDefault = true;
		buttons.Children.Add(next);
		buttons.Children.Add(CreateButton("_Finish", nameof(WizardViewModel.FinishEnabled), () => model.Finish()));
		buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true, MinWidth = 75, Margin = new Thickness(5) });

		var root = new DockPanel();
		DockPanel.SetDock(banner, Dock.Top);
		root.Children.Add(banner);
		DockPanel.SetDock(buttons, Dock.Bottom);
		root.Children.Add(buttons);
		DockPanel.SetDock(error, Dock.Bottom);
		root.Children.Add(error);
		root.Children.Add(pages);
		Content = root;

		// The model finishes from the Finish button or when its last page completes.
		System.EventHandler finished = (s, e) => DialogResult = true;
		model.Finished += finished;
		Closed += (s, e) => model.Finished -= finished;
	}

	static Button CreateButton(string text, string enabledProperty, System.Action click)
	{
		var button = new Button { Content = text, MinWidth = 75, Margin = new Thickness(5) };
		button.SetBinding(IsEnabledProperty, new Binding(enabledProperty));
		button.Click += (s, e) => click();
		return button;
	}
}
