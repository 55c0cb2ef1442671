/*
 * Edits a bound collection. Adding asks CreateNewItem subscribers for the item, removing asks
 * GetItemFlags subscribers whether the selected item may go, and after each change
 * ComputeSummaryLine subscribers may supply the summary text. Lists that can grow are edited in
 * place. Arrays are replaced by a copy one element longer or shorter, written back through
 * ItemsSourceProperty. The nested controller keeps selection and summary state plus its own
 * reference to the items, which OnPropertyChanged refreshes whenever ItemsSource changes, so that
 * SelectedIndex is resolved against the current collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using MeldeTia.Tools;
using Window = System.Windows.Window;

namespace Dravidor.GUI.Portable.FilesAndLists
{
	/// <summary>
	/// Interaction logic for ExpandableMulticolumnListEditor.xaml
	/// </summary>
	public partial class ExpandableMulticolumnListEditor : UserControl
	{
		/// <summary>
		/// Initialized before the constructor body runs, so it already exists while
		/// InitializeComponent applies properties.
		/// </summary>
		public ControllerImpl Controller { get; } = new ControllerImpl();

		public ExpandableMulticolumnListEditor()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Content visibility makes the designer serialize the items of the grid's column
		/// collection, which is only exposed, never replaced.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public HyperGridColumnCollection Columns
		{
			get { return gridBox.Columns; }
		}

		public event EventHandler<CreateItemEventArgs> CreateNewItem;
		public event EventHandler<SummaryEventArgs> ComputeSummaryLine;

		public static readonly TypedProperty<IEnumerable> ItemsSourceProperty = DependencyPropertyFactory<IEnumerable>.RegisterFrameworkProperty<ExpandableMulticolumnListEditor>("ItemsSource", null, PropertyOptions.None);
		public IEnumerable ItemsSource
		{
			get { return ItemsSourceProperty.GetValue(this); }
			set { ItemsSourceProperty.SetValue(this, value); }
		}

		public static readonly TypedProperty<VerticalAlignment> VerticalTextBoxAlignmentProperty = DependencyPropertyFactory<VerticalAlignment>.RegisterFrameworkProperty<ExpandableMulticolumnListEditor>("VerticalTextBoxAlignment", VerticalAlignment.Center, PropertyOptions.None);
		public VerticalAlignment VerticalTextBoxAlignment
		{
			get { return VerticalTextBoxAlignmentProperty.GetValue(this); }
			set { VerticalTextBoxAlignmentProperty.SetValue(this, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if(ItemsSourceProperty.IsProperty(e.Property))
			{
				// SelectedIndex is resolved against the controller's own reference, so it must
				// follow every change of ItemsSource; the summary is rebuilt so the count matches
				// the new source.
				Controller.SetItemsSource(e.NewValue as IEnumerable);
				UpdateSummary();
			}
		}

		private void Add_Click(object sender, RoutedEventArgs e)
		{
			var a = new CreateItemEventArgs();
			CreateNewItem?.Invoke(this, a);
			// Throws when no subscriber supplied NewItem, including when nothing is subscribed at
			// all.
			var value = a?.NewItem ?? throw new Exception("Failed to create a new item");

			// Arrays implement IList with IsFixedSize true, so they skip this branch and reach the
			// array branch; other fixed-size lists reach the final throw.
			if (ItemsSource is IList li && !li.IsFixedSize)
			{
				li.Add(value);
				Controller.SelectedIndex = li.Count - 1;
			}
			else if (ItemsSource is Array ar)
			{
				// Example: an int[3] becomes an int[4] holding the old three elements with the new
				// item at index 3, which then becomes the selection.
				var newArray = Array.CreateInstance(ar.GetType().GetElementType(), ar.Length + 1);
				Array.Copy(ar, newArray, ar.Length);
				newArray.SetValue(value, ar.Length);
				ItemsSourceProperty.SetValueWhenLoaded(this, newArray);
				Controller.SelectedIndex = newArray.Length - 1;
			}
			else
				throw new Exception("Don't know how to edit the collection");

			UpdateSummary();
		}

		private void UpdateSummary()
		{
			// Subscribers see the current items and may set Summary; if none does, a default text
			// is built.
			var args = new SummaryEventArgs(ItemsSource);
			ComputeSummaryLine?.Invoke(this, args);

			var text = args.Summary;
			if (text == null)
			{
				if (ItemsSource != null)
					text = string.Format("({0} items)", ItemsSource?.OfType<object>().Count());
				else
					text = "(empty)";
			}
			Controller.SummaryLine = text;
		}

		public event EventHandler<ItemFlagsEventArgs> GetItemFlags;

		private ItemFlagsEventArgs ComputeItemFlags(object item)
		{
			// CanRemove starts true, so without subscribers every item is removable.
			var a = new ItemFlagsEventArgs(item);
			GetItemFlags?.Invoke(this, a);
			return a;
		}

		private void Remove_Click(object sender, RoutedEventArgs e)
		{
			// -1 means no selection, or the selected item is not found in an IList source.
			if (Controller.SelectedIndex < 0)
				return;

			if (ItemsSource is IList li && !li.IsFixedSize)
			{
				if (!ComputeItemFlags(li[Controller.SelectedIndex]).CanRemove)
					return;
				li.RemoveAt(Controller.SelectedIndex);
			}
			else if (ItemsSource is Array ar)
			{
				if (!ComputeItemFlags(ar.GetValue(Controller.SelectedIndex)).CanRemove)
					return;
				// Example: length 5 with index 2 selected gives length 4; elements 0 and 1 are
				// copied as they are, then the two elements from index 3 move down to index 2.
				var newArray = Array.CreateInstance(ar.GetType().GetElementType(), ar.Length - 1);
				Array.Copy(ar, 0, newArray, 0, Controller.SelectedIndex);
				Array.Copy(ar, Controller.SelectedIndex + 1, newArray, Controller.SelectedIndex, ar.Length - Controller.SelectedIndex - 1);
				ItemsSourceProperty.SetValueWhenLoaded(this, newArray);
			}
			else
				throw new Exception("Don't know how to edit the collection");
			UpdateSummary();
		}

		private void Up_Click(object sender, RoutedEventArgs e)
		{
		}

		private void Down_Click(object sender, RoutedEventArgs e)
		{
		}

		private void list_MouseDown(object sender, MouseButtonEventArgs e)
		{
		}

		private void list_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
				Remove_Click(null, null);
		}

		private void list_MouseMove(object sender, MouseEventArgs e)
		{
		}

		private void list_Drop(object sender, DragEventArgs e)
		{
		}


		/// <summary>
		/// Holds the editor's view state as change-notifying properties, with selection stored as
		/// an item and read or written as an index.
		/// </summary>
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			private bool _IsExpanded;
			private object _SelectedItem;
			private bool _ShowReorderingButtons;
			private string _SummaryLine;
			private IEnumerable _ItemsSource;

			public bool IsExpanded
			{
				get { return _IsExpanded; }
				set
				{
					_IsExpanded = value;
					OnPropertyChanged(nameof(IsExpanded));
				}
			}

			public object SelectedItem
			{
				get { return _SelectedItem; }
				set
				{
					_SelectedItem = value;
					OnPropertyChanged(nameof(SelectedItem));
					// SelectedIndex is derived from SelectedItem, so both are announced together.
					OnPropertyChanged(nameof(SelectedIndex));
				}
			}

			public int SelectedIndex
			{
				get
				{
					if (_SelectedItem == null || _ItemsSource == null)
						return -1;
					// IndexOf finds the first equal element, so with duplicate items the index of
					// the first is returned; sources that are not IList always give -1.
					return (_ItemsSource as IList)?.IndexOf(_SelectedItem) ?? -1;
				}
				set
				{
					var li = _ItemsSource as IList;
					// An out-of-range index, or a source that is not an IList, clears the
					// selection instead of throwing.
					if (li != null && value >= 0 && value < li.Count)
						SelectedItem = li[value];
					else
						SelectedItem = null;
				}
			}

			public bool ShowReorderingButtons
			{
				get { return _ShowReorderingButtons; }
				set
				{
					_ShowReorderingButtons = value;
					OnPropertyChanged(nameof(ShowReorderingButtons));
				}
			}

			public string SummaryLine
			{
				get { return _SummaryLine; }
				set
				{
					_SummaryLine = value;
					OnPropertyChanged(nameof(SummaryLine));
				}
			}

			public void SetItemsSource(IEnumerable itemsSource)
			{
				// Raises no change notification, so bindings on SelectedIndex are not refreshed
				// here.
				_ItemsSource = itemsSource;
			}
		}
	}
}

public class CreateItemEventArgs : EventArgs
{
	public object NewItem;
}

public class ItemFlagsEventArgs : EventArgs
{
	public object Item;
	/// <summary>
	/// Defaults to true; a handler must clear it to block removal.
	/// </summary>
	public bool CanRemove = true;
	public ItemFlagsEventArgs(object item)
	{
		Item = item;
	}
}

public class SummaryEventArgs : EventArgs
{
	/// <summary>
	/// The collection as it is after the edit that triggered the summary.
	/// </summary>
	public readonly IEnumerable Items;
	public string Summary;
	public SummaryEventArgs(IEnumerable items)
	{
		Items = items;
	}
}
