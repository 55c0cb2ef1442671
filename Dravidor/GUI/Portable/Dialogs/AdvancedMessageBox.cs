using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Dravidor.GUI.Portable.Dialogs
{
	/// <summary>
	/// The message box of MessageService: a message with an icon, an optional check box, optional
	/// details and one button per result. PressedButtonResult stays null when the box is closed
	/// without a button.
	/// </summary>
	public class AdvancedMessageBox : Window
	{
		/// <summary>
		/// A button and the result it gives; the result names the usual caption.
		/// </summary>
		public struct ButtonDescription
		{
			public readonly EditOperation Result;

			public ButtonDescription(EditOperation result)
			{
				Result = result;
			}

			public static implicit operator ButtonDescription(EditOperation result) => new ButtonDescription(result);

			public string Text
			{
				get
				{
					switch (Result)
					{
						case EditOperation.Insert:
							return "_OK";
						case EditOperation.Delete:
							return "_Cancel";
						case EditOperation.Replace:
							return "_Abort";
						case EditOperation.Cut:
							return "_Retry";
						case EditOperation.Copy:
							return "_Ignore";
						case EditOperation.Paste:
							return "_Yes";
						case EditOperation.Undo:
							return "_No";
						default:
							return Result.ToString();
					}
				}
			}
		}

		readonly StackPanel _Body = new StackPanel { Margin = new Thickness(10) };
		readonly CheckBox _CheckBox;

		public object PressedButtonResult { get; private set; }

		public bool CheckBoxIsChecked
		{
			get => _CheckBox?.IsChecked == true;
			set
			{
				if (_CheckBox != null)
					_CheckBox.IsChecked = value;
			}
		}

		public AdvancedMessageBox(AppHost host, string message, string title, CommonMessageBoxImageType icon, string checkBoxText, params ButtonDescription[] buttons)
		{
			Title = title;
			SizeToContent = SizeToContent.WidthAndHeight;
			MaxWidth = 700;
			ResizeMode = ResizeMode.NoResize;
			ShowInTaskbar = false;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;

			var messageRow = new DockPanel();
			var image = GetIcon(icon);
			if (image != null)
			{
				var img = new Image { Source = image, Width = 32, Height = 32, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top };
				DockPanel.SetDock(img, Dock.Left);
				messageRow.Children.Add(img);
			}
			messageRow.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
			_Body.Children.Add(messageRow);

			if (checkBoxText != null)
			{
				_CheckBox = new CheckBox { Content = checkBoxText, Margin = new Thickness(0, 10, 0, 0) };
				_Body.Children.Add(_CheckBox);
			}

			var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
			for (int i = 0; i < buttons.Length; i++)
			{
				var description = buttons[i];
				var button = new Button { Content = description.Text, MinWidth = 75, Margin = new Thickness(5, 0, 0, 0), IsDefault = i == 0, IsCancel = description.Result == EditOperation.Delete };
				button.Click += (s, e) =>
				{
					PressedButtonResult = description.Result;
					Close();
				};
				buttonPanel.Children.Add(button);
			}

			var root = new DockPanel();
			DockPanel.SetDock(buttonPanel, Dock.Bottom);
			buttonPanel.Margin = new Thickness(10);
			root.Children.Add(buttonPanel);
			root.Children.Add(_Body);
			Content = root;
		}

		/// <summary>
		/// Adds an expander whose content the provider computes when it is first opened.
		/// </summary>
		public void SetDetailProvider(string title, Func<string> provider, bool showDetails)
		{
			var expander = new Expander { Header = title, Margin = new Thickness(0, 10, 0, 0) };
			expander.Expanded += (s, e) =>
			{
				if (expander.Content == null)
					expander.Content = new TextBox { Text = provider(), IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
			};
			_Body.Children.Add(expander);
			expander.IsExpanded = showDetails;
		}

		/// <summary>
		/// Shows a box with a check box; closing it without a button gives Delete (Cancel).
		/// </summary>
		public static EditOperation Show(AppHost host, string message, string title, CommonMessageBoxImageType icon, string checkBoxText, ref bool isChecked, params ButtonDescription[] buttons)
		{
			var box = new AdvancedMessageBox(host, message, title, icon, checkBoxText, buttons) { CheckBoxIsChecked = isChecked };
			host.ShowWindow(box);
			isChecked = box.CheckBoxIsChecked;
			return (EditOperation?)box.PressedButtonResult ?? EditOperation.Delete;
		}

		static BitmapSource GetIcon(CommonMessageBoxImageType icon)
		{
			System.Drawing.Icon systemIcon;
			switch (icon)
			{
				case CommonMessageBoxImageType.Info:
				case CommonMessageBoxImageType.Hint:
					systemIcon = System.Drawing.SystemIcons.Information;
					break;
				case CommonMessageBoxImageType.Question:
					systemIcon = System.Drawing.SystemIcons.Question;
					break;
				case CommonMessageBoxImageType.Warning:
					systemIcon = System.Drawing.SystemIcons.Warning;
					break;
				case CommonMessageBoxImageType.Error:
					systemIcon = System.Drawing.SystemIcons.Error;
					break;
				default:
					return null;
			}
			return Imaging.CreateBitmapSourceFromHIcon(systemIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
		}
	}
}
