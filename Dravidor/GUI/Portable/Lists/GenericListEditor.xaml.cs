/*
 * Provides a list editor control that shows an IDropdownSource's items, lets the user add, edit,
 * delete and reorder them, and writes each change back to the source list. Setting the List
 * property makes the nested EditorModel wrap every non-null source item in an Item, and
 * Model.Items stays index-aligned with List.Items because each move, insert and remove is applied
 * to both at the same index. The ListBox event handlers pass selection, keys, double-clicks and
 * drag-and-drop to the model. The model allows one open edit at a time, tracked in _EditedItem.
 * Starting another edit, or deselecting the edited row, commits the open one first.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using MeldeTia.Tools;

namespace Dravidor.GUI.Portable.Lists
{
	/// <summary>
	/// Interaction logic for GenericListEditor.xaml
	/// </summary>
	public partial class GenericListEditor : UserControl
	{
		public GenericListEditor()
		{
			// Model is get-only, so it must be created here; it already exists when
			// InitializeComponent loads the markup.
			Model = new EditorModel();
			InitializeComponent();
		}


		public static readonly TypedProperty<IDropdownSource> ListProperty = DependencyPropertyFactory<IDropdownSource>.RegisterFrameworkProperty<GenericListEditor>(nameof(List), null, PropertyOptions.None);

		public static readonly TypedProperty<bool> CanReorderProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<GenericListEditor>(nameof(CanReorder), false, PropertyOptions.None);

		public static readonly TypedProperty<DataTemplate> EditorTemplateProperty = DependencyPropertyFactory<DataTemplate>.RegisterFrameworkProperty<GenericListEditor>(nameof(EditorTemplate), null, PropertyOptions.None);

		public IDropdownSource List
		{
			get => ListProperty.GetValue(this);
			set => ListProperty.SetValue(this, value);
		}

		public bool CanReorder
		{
			get => CanReorderProperty.GetValue(this);
			set => CanReorderProperty.SetValue(this, value);
		}

		public DataTemplate EditorTemplate
		{
			get => EditorTemplateProperty.GetValue(this);
			set => EditorTemplateProperty.SetValue(this, value);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Each new List value rebuilds Model.Items from scratch. Earlier wrappers, and any
			// edit still open on them, are dropped without being finished.
			if (ListProperty.IsProperty(e.Property))
				Model.SetList(e.NewValue as IDropdownSource);
		}
		

		public EditorModel Model { get; }

		/// <summary>
		/// Holds the wrapped items, the current selection and the single open edit. Every change
		/// goes to both Items and _List.Items at the same index, so an index found in one list is
		/// valid in the other.
		/// </summary>
		public class EditorModel : NotifyPropertyChangedImpl
		{
			public ObservableCollection<Item> Items { get; } = new ObservableCollection<Item>();

			public Item PrimarySelectedItem
			{
				get => _PrimarySelectedItem;
				set
				{
					_PrimarySelectedItem = value;
					OnPropertyChanged(nameof(PrimarySelectedItem));
				}
			}

			IDropdownSource _List;
			Item[] _SelectedItems;
			/// <summary>
			/// The item that most recently began editing. Item.FinishEditing does not clear it, so
			/// IsEditingAnyElements checks its IsEditing flag rather than testing for null.
			/// </summary>
			Item _EditedItem;
			Item _PrimarySelectedItem;

			/// <summary>
			/// Null source items are skipped, and a null list or null Items just leaves the
			/// collection empty.
			/// </summary>
			internal void SetList(IDropdownSource list)
			{
				_List = list;
				Items.Clear();
				if (list?.Items != null)
					foreach (IDropdownItem item in list.Items)
						if (item != null)
							Items.Add(new Item(this, item));
			}

			public bool IsEditingAnyElements
			{
				get { return _EditedItem?.IsEditing ?? false; }
			}

			public bool HasSelectedItems => !_SelectedItems.IsNullOrEmpty();

			/// <summary>
			/// If the item being edited is no longer in the new selection, or the selection is
			/// null, its edit is committed with apply=true and the slot is cleared before the new
			/// selection is stored.
			/// </summary>
			public void UpdateSelection(IList selection)
			{
				if (_EditedItem != null)
					if (selection?.Contains(_EditedItem) != true)
					{
						_EditedItem.FinishEditing(true);
						_EditedItem = null;
					}

				_SelectedItems = selection?.OfType<Item>().ToArray();
				OnPropertyChanged(nameof(HasSelectedItems));
			}

			/// <summary>
			/// The new item comes from the source's GetCurrentItem. It is appended to both lists,
			/// opened for editing at once (which commits any other open edit) and made the primary
			/// selection.
			/// </summary>
			public void AddNewItem()
			{
				var newItem = _List?.GetCurrentItem();
				if (newItem != null)
				{
					_List.Items.Add(newItem);
					var item = new Item(this, newItem);
					item.BeginEditing();
					Items.Add(item);
					PrimarySelectedItem = item;
				}
			}

			/// <summary>
			/// Each selected item moves one place, but only into a slot held by an unselected
			/// neighbour, so a selected block already at the edge stays put. Up example: A,B,C,D
			/// with B and D selected; i=1 swaps B above A giving B,A,C,D, then i=3 swaps D above C
			/// giving B,A,D,C.
			/// </summary>
			public void MoveSelection(bool up)
			{
				var selected = new HashSet<Item>();
				if (_SelectedItems == null || _List == null)
					return;
				foreach (var item in _SelectedItems)
					selected.Add(item);

				if (up)
				{
					for (int i = 0; i < Items.Count; i++)
					{
						var sourceItem = Items[i];
						if (selected.Contains(sourceItem))
							if (i > 0 && !selected.Contains(Items[i - 1]))
							{
								_List.Items.Move(i, i - 1);
								Items.Move(i, i - 1);
							}
					}
				}
				else
				{
					// Starts one from the end because the last item cannot move down, and walks
					// backwards so an item that was just moved down is not visited again.
					for (int i = Items.Count - 2; i >= 0; i--)
					{
						var sourceItem = Items[i];
						if (selected.Contains(sourceItem))
							if (i < Items.Count - 1 && !selected.Contains(Items[i + 1]))
							{
								_List.Items.Move(i, i + 1);
								Items.Move(i, i + 1);
							}
					}
				}
			}

			public void EditSelection()
			{
				if (_SelectedItems != null)
					_SelectedItems.FirstOrDefault()?.BeginEditing();
			}

			/// <summary>
			/// Removes the selected items from the source by their inner item and from Items by
			/// wrapper, so the two lists shrink together.
			/// </summary>
			public void DeleteSelection()
			{
				if (_List == null)
					return;
				foreach (var item in _SelectedItems.EnsureNotNull())
				{
					_List.Items.Remove(item.InnerItem);
					Items.Remove(item);
				}
			}

			/// <summary>
			/// Removes every dragged item first, then reinserts them as a group at target, in the
			/// order the source list gives them. Example: A,B,C,D with A dropped at target 3
			/// (before D): A's index 0 is below 3, so target becomes 2; after removal the list is
			/// B,C,D, and inserting at 2 gives B,C,A,D.
			/// </summary>
			public void MoveItems(IList source, int target)
			{
				var itemsToMove = new List<Item>();
				if (source == null || _List == null)
					return;
				foreach (var item in source.OfType<Item>().ToArray())
				{
					var index = Items.IndexOf(item);
					if (index == -1)
						continue;
					// Removing an item that sits before the target shifts every later index down
					// by one. The decrement keeps target pointing at the same neighbour.
					if (target > index)
						target--;

					_List.Items.RemoveAt(index);
					Items.RemoveAt(index);
					itemsToMove.Add(item);
				}

				if (target < 0)
					target = 0;
				if (target > Items.Count)
					target = Items.Count - 1;

				foreach (var item in itemsToMove)
				{
					_List.Items.Insert(target, item.InnerItem);
					// Incrementing target after each insert places the next moved item right after
					// the previous one, so the group keeps its order.
					Items.Insert(target++, item);
				}
			}

			public void FinishEditing(bool apply)
			{
				_EditedItem?.FinishEditing(apply);
			}

			/// <summary>
			/// Wraps one source item for display and holds the batch scope that is open while the
			/// item is edited. IsEditing is true exactly while that scope is set.
			/// </summary>
			public class Item : NotifyPropertyChangedImpl
			{
				private readonly EditorModel _Editor;
				private IBatchScope _EditingContext;

				public IDropdownItem InnerItem { get; }

				public Item(EditorModel editor, IDropdownItem inner)
				{
					_Editor = editor;
					InnerItem = inner;
				}

				public string Text => InnerItem.DisplayText;

				public IBatchScope EditingContext
				{
					get { return _EditingContext; }
					private set
					{
						_EditingContext = value;
						OnPropertyChanged(nameof(EditingContext));
						OnPropertyChanged(nameof(IsEditing));
					}
				}

				public bool IsEditing
				{
					get { return _EditingContext != null; }
				}

				/// <summary>
				/// Calling this on an item that is already editing does nothing. Otherwise any
				/// other open edit is committed first, then a batch is opened on the inner item and
				/// this item becomes the model's edited item.
				/// </summary>
				public void BeginEditing()
				{
					if (_EditingContext != null)
						return;
					_Editor._EditedItem?.FinishEditing(true);
					_Editor._EditedItem = this;
					EditingContext = InnerItem.BeginBatch();
					OnPropertyChanged(nameof(IsEditing));
				}

				/// <summary>
				/// Complete is called only when apply is true, and Text is re-announced because the
				/// display text may have changed. The scope is disposed in both cases, which ends
				/// IsEditing.
				/// </summary>
				public void FinishEditing(bool apply)
				{
					if (_EditingContext == null)
						return;
					if (apply)
					{
						_EditingContext.Complete();
						OnPropertyChanged(nameof(Text));
					}

					_EditingContext.Dispose();
					EditingContext = null;
				}
			}
		}

		/// <summary>
		/// Filled on a left press by list_PreviewMouseDown. list_MouseMove uses them to measure
		/// drag distance and to start the drag from the original press.
		/// </summary>
		private Point _MouseDownPos;
		private MouseButtonEventArgs _MouseDownEvent;

		private void list_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			Model?.UpdateSelection(((ListBox) sender).SelectedItems);
		}
		
		private void list_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			((e.OriginalSource as FrameworkElement)?.DataContext as EditorModel.Item)?.BeginEditing();
		}
		
		private void list_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (WpfExtensions.GetClickedButtonAction(e) == ClickedButtonAction.LeftPressed)
				if (sender is ListBox list)
				{
					_MouseDownPos = e.GetPosition(list);
					_MouseDownEvent = e;
				}
		}

		/// <summary>
		/// Delete removes rows only while nothing is being edited, so pressing Delete inside an
		/// open editor does not delete the selection.
		/// </summary>
		private void list_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return && Model.IsEditingAnyElements)
				Model.FinishEditing(true);
			if (e.Key == Key.Delete && Model.IsEditingAnyElements == false && Model.HasSelectedItems)
				Model.DeleteSelection();
		}

		private void list_MouseMove(object sender, MouseEventArgs e)
		{
			if (!WpfExtensions.IsLeftButtonDown(e, this))
				return;
			if (sender is ListBox list)
				if (list.SelectedItems.Count > 0)
					if ((_MouseDownPos - e.GetPosition(list)).LengthSquared > 25) //Otherwise, we'll get accidental drag&drops on short double-clicks
						if (Model.IsEditingAnyElements == false)
							if (CanReorder)
								DragDropHelpers.StartDragOperation(list, _MouseDownEvent, "", DragDropEffects.Move, null);
		}

		private static bool IsMouseOverTarget(Visual target, Point p)
		{
			var bounds = VisualTreeHelper.GetDescendantBounds(target);
			return bounds.Contains(p);
		}

		/// <summary>
		/// Returns the index of the first realized container whose bounds contain the pointer.
		/// Unrealized containers return null and are skipped; if no container is hit, the result is
		/// null.
		/// </summary>
		private int? IndexFromPoint(ListBox list, DragEventArgs e)
		{
			for (int i = 0; i < list.Items.Count; i++)
			{
				var checkItem = list.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
				if (checkItem != null)
					if (IsMouseOverTarget(checkItem, e.GetPosition(checkItem)))
						return i;
			}

			return null;
		}

		private void list_Drop(object sender, DragEventArgs e)
		{
			if (sender is ListBox list)
				if (DragDropHelpers.GetDragSource(e) == list)
				{
					var target = IndexFromPoint(list, e) ?? list.Items.Count;
					Model.MoveItems(list.SelectedItems, target);
				}
		}

		private void Add_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.AddNewItem();
			}
			catch
			{
			}
		}

		private void Remove_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.DeleteSelection();
			}
			catch
			{
			}
		}

		private void Edit_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.EditSelection();
			}
			catch
			{
			}
		}

		private void Up_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model?.MoveSelection(true);
			}
			catch
			{
			}
		}

		private void Down_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model?.MoveSelection(false);
			}
			catch
			{
			}
		}

		/// <summary>
		/// The preview handlers are attached on Loaded and detached on Unloaded with the same set,
		/// so loading the list again does not attach duplicates.
		/// </summary>
		private void ListBox_Loaded(object sender, RoutedEventArgs e)
		{
			if (sender is ListBox list)
			{
				list.PreviewMouseDown += list_PreviewMouseDown;
				list.PreviewMouseMove += list_MouseMove;
				list.PreviewKeyDown += list_KeyDown;
			}
		}

		private void ListBox_Unloaded(object sender, RoutedEventArgs e)
		{
			if (sender is ListBox list)
			{
				list.PreviewMouseDown -= list_PreviewMouseDown;
				list.PreviewMouseMove -= list_MouseMove;
				list.PreviewKeyDown -= list_KeyDown;
			}
		}
	}
}
