/*
 * Models the options of a SplitButton drop-down and shows them in a list box. Selecting an option
 * there closes the drop-down and raises that option's Click.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	/// <summary>
	/// Lets XAML children of SplitButtonOptionList be added directly to Options.
	/// </summary>
	[ContentProperty("Options")]
	public class SplitButtonOptionList
	{
		public List<SplitButtonOption> Options { get; } = new List<SplitButtonOption>();

		public SplitButtonOptionList()
		{
		}
		public SplitButtonOptionList(SplitButtonOption[] options)
		{
			foreach (var opt in options)
				Options.Add(opt);
		}
	}

	public class SplitButtonOption
	{
		public ImageSource Icon { get; set; }
		public string Text { get; set; }
		public int IconSize { get; set; } = 32;

		public event EventHandler Click;

		internal void RaiseClickEvent()
		{
			Click?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Text doubles as the displayed string when no item template is set.
		/// </summary>
		public override string ToString()
		{
			return this.Text;
		}
	}

	public class SplitButtonOptionListBox : AdvancedListBox
	{
		public SplitButtonOptionListBox(SplitButton button, SplitButtonOptionList list)
		{
			ItemTemplate = button.SingleOptionTemplate;
			ItemsSource = list.Options;
			// Each opening builds a new list box with nothing selected, so any option can be
			// picked, including the one chosen last time. Exceptions from option handlers are
			// reported through AppHost.ReportError instead of escaping the event.
			SelectionChanged += (s, e) =>
			{
				try
				{
					if (SelectedItem is SplitButtonOption so)
						button.HandleOptionClick(so);
				}
				catch(Exception ex)
				{
					AppHost.ReportError(this, ex);
				}
			};
		}
	}
}
