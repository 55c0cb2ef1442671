/*
 * Turns a ListView into a column grid: the constructor installs a GridView whose Columns
 * collection is the XAML content, so child elements become grid columns. Clicks that bubble up
 * from column headers are raised again as HeaderClicked with the column's index. Pressing Space
 * raises ToggleItemsChecked for the current selection. Property-change handling copies the header
 * style into the GridView and scrolls the selected item into view when the items source, the
 * selection or the visibility changes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using MeldeTia.Tools;

namespace Dravidor.GUI.Portable.Controls.Advanced
{
	[ContentProperty(nameof(Columns))]
	public class GridListBox : ListView
	{
		private GridView _GridView;
		public GridListBox()
		{
			// The GridView is kept in a field so that Columns and the header style can reach it
			// later without casting View.
			View = _GridView = new GridView();
			// Registered for every bubbling ButtonBase click, not just header clicks;
			// ColumnHeader_Click filters on the original source.
			AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ColumnHeader_Click));

			LayoutMetrics.AttachKeyDownPreview(this, new KeyEventHandler((sender, e) =>
			{
				if (e.Key == Key.Space)
				{
					// The selection is copied into an array, so handlers get a fixed snapshot even
					// if the selection changes while they run.
					ToggleItemsChecked?.Invoke(this, new ItemsCheckedEventArgs<object>(SelectedItems.OfType<object>().ToArray()));
				}
			}));
		}

		public event EventHandler<ItemsCheckedEventArgs<object>> ToggleItemsChecked;

		void ColumnHeader_Click(object sender, RoutedEventArgs e)
		{
			if (e.OriginalSource is GridViewColumnHeader headerClicked)
			{
				// IndexOf gives -1 when the clicked header's column is not in Columns, and that -1
				// is passed on unchanged.
				var idx = Columns.IndexOf(headerClicked.Column);
				HeaderClicked?.Invoke(this, new ColumnHeaderClickedEventArgs(headerClicked, idx));
			}
		}

		public event EventHandler<ColumnHeaderClickedEventArgs> HeaderClicked;

		/// <summary>
		/// Only gates scrolling on selection and visibility changes; a new ItemsSource scrolls
		/// whatever this is set to.
		/// </summary>
		public bool AutoScrollSelectionIntoView { get; set; } = true;
		public GridViewColumnCollection Columns => _GridView.Columns;

		public Style ColumnHeaderContainerStyle
		{
			get { return ColumnHeaderContainerStyleProperty.GetValue(this); }
			set { ColumnHeaderContainerStyleProperty.SetValue(this, value); }
		}
		public static readonly TypedProperty<Style> ColumnHeaderContainerStyleProperty = DependencyPropertyFactory<Style>.RegisterFrameworkProperty<GridListBox>("ColumnHeaderContainerStyle", null, PropertyOptions.None);

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// The branches are exclusive, so the ItemsSource branch runs before
			// AutoScrollSelectionIntoView is checked.
			if (ColumnHeaderContainerStyleProperty.IsProperty(e.Property))
				_GridView.ColumnHeaderContainerStyle = ColumnHeaderContainerStyle;
			else if (e.Property == ItemsControl.ItemsSourceProperty)
			{
				// Scroll failures after a source swap are swallowed without logging, unlike the
				// selection branch below.
				try
				{
					var item = SelectedItem;
					ScrollIntoView(item);
				}
				catch
				{
				}
			}
			else if (AutoScrollSelectionIntoView)
			{
				if (e.Property == Selector.SelectedItemProperty || e.Property == UIElement.IsVisibleProperty)
				{
					// Scrolling is skipped while hidden; the IsVisible change that comes when the
					// control is shown triggers it instead.
					if (IsVisible)
					{
						try
						{
							var item = SelectedItem;
							ScrollIntoView(item);
						}
						catch (Exception exc)
						{
							System.Diagnostics.Debug.WriteLine(exc);
						}
					}
				}
			}
		}
	}

}
