/*
 * Edits a list of strings that is held two ways, as one separator-joined Text and as a string
 * array (Array), and keeps the two in step whichever side changes. When IsExpanded turns true, and
 * on later Text or Array changes while expanded, ModelImpl builds a new ListEditorModel. It hands
 * that model three callbacks: UpdateText to write edits back, TransformPath to rebase paths
 * through resources found by key, and DoCreateCustomItem to let subscribers supply custom items.
 * Every sync write sets _OriginalTextUpdateInProgress so the property changes it causes are not
 * echoed back. List box handlers pass add, remove, edit, reorder, selection and drag-and-drop
 * moves on to the current model.
 */
using MeldeTia.Tools;
using Dravidor.GUI;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.ObjectSystem.Keyboard;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.FilesAndLists
{
	public partial class ExpandableListEditor : UserControl
	{
		#region Public text/list property

		public static void SetHeightLimit(DependencyObject target, double value)
		{
			target.SetValue(HeightLimitProperty, value);
		}

		public static double GetHeightLimit(DependencyObject target)
		{
			return (double)target.GetValue(HeightLimitProperty);
		}

		/// <summary>
		/// Attached and inheritable, with owner type Control and default double.MaxValue. A value
		/// set on an ancestor reaches this control, and OnPropertyChanged copies it into MaxHeight.
		/// </summary>
		public static readonly DependencyProperty HeightLimitProperty = DependencyProperty.RegisterAttached("HeightLimit", typeof(double), typeof(Control), new FrameworkPropertyMetadata(double.MaxValue, FrameworkPropertyMetadataOptions.Inherits));

		public static readonly TypedProperty<string> TextProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<ExpandableListEditor>("Text", null, PropertyOptions.Required);
		public static readonly TypedProperty<string> InitialDirectoryProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<ExpandableListEditor>("InitialDirectory", null, PropertyOptions.None);
		public static readonly TypedProperty<ArrayWrapper> ArrayProperty = DependencyPropertyFactory<ArrayWrapper>.RegisterFrameworkProperty<ExpandableListEditor>("Array", null, PropertyOptions.Required);
		/// <summary>
		/// Resource key that TransformPath passes to TryFindResource to locate an
		/// IFileSystemAccessor.
		/// </summary>
		public static readonly TypedProperty<string> FSAccessorKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<ExpandableListEditor>("FSAccessorKey", DefaultProviderKeys.DefaultFSAccessorKey, PropertyOptions.None);
		public static readonly TypedProperty<VerticalAlignment> VerticalTextBoxAlignmentProperty = DependencyPropertyFactory<VerticalAlignment>.RegisterFrameworkProperty<ExpandableListEditor>("VerticalTextBoxAlignment", VerticalAlignment.Center, PropertyOptions.None);
		public static readonly TypedProperty<AutoPathTransformationTypes> AllowedPathTransformationsProperty = DependencyPropertyFactory<AutoPathTransformationTypes>.RegisterFrameworkProperty<ExpandableListEditor>("AllowedPathTransformations", AutoPathTransformationTypes.SubstituteVariables, PropertyOptions.None);
		public static readonly TypedProperty<bool?> EnableCompletionPopupsProperty = DependencyPropertyFactory<bool?>.RegisterFrameworkProperty<ExpandableListEditor>("EnableCompletionPopups", null, PropertyOptions.None);
		public static readonly TypedProperty<bool> IsExpandedProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<ExpandableListEditor>("IsExpanded", false, PropertyOptions.None);
		public static readonly TypedProperty<bool> ShowReorderingButtonsProperty = DependencyPropertyFactory<bool>.RegisterFrameworkProperty<ExpandableListEditor>("ShowReorderingButtons", true, PropertyOptions.None);
		/// <summary>
		/// Resource key that TransformPath uses to locate the IPathTransformer; if no resource is
		/// found, paths pass through unchanged.
		/// </summary>
		public static readonly TypedProperty<string> PathTransformerKeyProperty = DependencyPropertyFactory<string>.RegisterFrameworkProperty<ExpandableListEditor>("PathTransformerKey", DefaultProviderKeys.DefaultPathTransformerKey, PropertyOptions.None);
		/// <summary>
		/// Used both to split Text into items and to join items back into Text, so both directions
		/// agree on the same character.
		/// </summary>
		public static readonly TypedProperty<char> SeparatorProperty = DependencyPropertyFactory<char>.RegisterFrameworkProperty<ExpandableListEditor>("Separator", ';', PropertyOptions.None);

		/// <summary>
		/// Holds the current ListEditorModel. Each rebuild replaces the model with a new instance
		/// and raises a change notification, so bound views switch to the new list.
		/// </summary>
		public class ModelImpl : NotifyPropertyChangedImpl
		{
			readonly ExpandableListEditor _Owner;
			private ListEditorModel _ListEditingModel;
			public ListEditorModel ListEditingModel
			{
				get
				{
					return _ListEditingModel;
				}
				private set
				{
					_ListEditingModel = value;
					OnPropertyChanged(nameof(ListEditingModel));
				}
			}

			public ModelImpl(ExpandableListEditor owner)
			{
				_Owner = owner;
			}

			public void OnExpanded()
			{
				// Builds from Array, not Text; a null Array is passed on as null.
				ListEditingModel = new ListEditorModel(Unwrap(_Owner.Array), _Owner.Type, _Owner.Separator, _Owner.UpdateText, _Owner.TransformPath, _Owner.DoCreateCustomItem);
			}

			public void RebuildFromText(string txt)
			{
				// Null or empty text gives zero items. Split keeps empty entries, so "a;;b" gives
				// three items with an empty middle one.
				ListEditingModel = new ListEditorModel(string.IsNullOrEmpty(txt) ? new string[0] : txt.Split(_Owner.Separator), _Owner.Type, _Owner.Separator, _Owner.UpdateText, _Owner.TransformPath, _Owner.DoCreateCustomItem);
			}

			public void RebuildFromArray(string[] value)
			{
				ListEditingModel = new ListEditorModel(value, _Owner.Type, _Owner.Separator, _Owner.UpdateText, _Owner.TransformPath, _Owner.DoCreateCustomItem);
			}
		}

		public ModelImpl Model { get; }

		/// <summary>
		/// Lets WPF convert any IEnumerable&lt;string&gt; into an ArrayWrapper and convert a
		/// wrapper back to string[].
		/// </summary>
		[System.ComponentModel.TypeConverter(typeof(ArrayWrapperConverter))]
		public class ArrayWrapper
		{
			public readonly string[] Data;
			public ArrayWrapper(string[] data)
			{
				Data = data;
			}
		}

		public class ArrayWrapperConverter : TypeConverter
		{
			public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
			{
				if (destinationType == typeof(string[]))
					return true;
				return false;
			}
			public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
			{
				// A plain string is rejected here, because string implements IEnumerable<char>,
				// not IEnumerable<string>.
				if (typeof(IEnumerable<string>).IsAssignableFrom(sourceType))
					return true;
				return false;
			}

			public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
			{
				var w = value as ArrayWrapper;
				if (w == null)
					return null;
				if (destinationType == typeof(string[]))
					return w.Data;
				// Returns null, not an exception, when the value is not a wrapper or the target
				// type is not string[].
				return null;
			}

			public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
			{
				var v = value as IEnumerable<string>;
				if (v == null)
					return null;
				// ToArray copies the sequence, so later changes to the source collection do not
				// reach the wrapper.
				return new ArrayWrapper(v.ToArray());
			}
		}

		static string[] Unwrap(ArrayWrapper wrapper)
		{
			if (wrapper == null)
				return null;
			return wrapper.Data;
		}

		public ExpandableListEditor()
		{
			// Model is created before InitializeComponent because XAML values applied during
			// loading can raise OnPropertyChanged, which calls into Model.
			Model = new ModelImpl(this);
			InitializeComponent();
		}

		public event EventHandler TextChanged;
		public string Text { get { return TextProperty.GetValue(this); } set { TextProperty.SetValue(this, value); } }
		public string InitialDirectory { get { return InitialDirectoryProperty.GetValue(this); } set { InitialDirectoryProperty.SetValue(this, value); } }
		public ArrayWrapper Array { get { return ArrayProperty.GetValue(this); } set { ArrayProperty.SetValue(this, value); } }
		public string FSAccessorKey { get { return FSAccessorKeyProperty.GetValue(this); } set { FSAccessorKeyProperty.SetValue(this, value); } }
		public VerticalAlignment VerticalTextBoxAlignment { get { return VerticalTextBoxAlignmentProperty.GetValue(this); } set { VerticalTextBoxAlignmentProperty.SetValue(this, value); } }
		public AutoPathTransformationTypes AllowedPathTransformations { get { return AllowedPathTransformationsProperty.GetValue(this); } set { AllowedPathTransformationsProperty.SetValue(this, value); } }
		public bool? EnableCompletionPopups { get { return EnableCompletionPopupsProperty.GetValue(this); } set { EnableCompletionPopupsProperty.SetValue(this, value); } }
		public bool IsExpanded { get { return IsExpandedProperty.GetValue(this); } set { IsExpandedProperty.SetValue(this, value); } }
		public bool ShowReorderingButtons { get { return ShowReorderingButtonsProperty.GetValue(this); } set { ShowReorderingButtonsProperty.SetValue(this, value); } }
		public string PathTransformerKey { get { return PathTransformerKeyProperty.GetValue(this); } set { PathTransformerKeyProperty.SetValue(this, value); } }

		/// <summary>
		/// Dispatches on which property changed: expansion builds the model, Text and Array are
		/// mirrored into each other, and HeightLimit is copied into MaxHeight.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (IsExpandedProperty.IsProperty(e.Property))
			{
				// Only a change to true builds a model; collapsing keeps the existing one.
				if (e.NewValue is bool && (bool)e.NewValue)
					Model.OnExpanded();
			}
			else if (TextProperty.IsProperty(e.Property))
			{
				// A null Text is treated as an empty string from here on.
				var value = e.NewValue as string ?? "";
				if (value != null && !_OriginalTextUpdateInProgress)
				{
					// The visible list is rebuilt before the array is synced, so it reflects the
					// new text even if the sync below fails.
					if (IsExpanded)
						Model.RebuildFromText(value);
					try
					{
						_OriginalTextUpdateInProgress = true;
						// Empty text maps to a null array, not an empty one; "a;b" maps to
						// ["a","b"].
						var arr = string.IsNullOrEmpty(value) ? null : value.Split(Separator);
						if (!ArraysEqual(Unwrap(Array), arr))
						{
							// The write goes through the Array binding first; only if the writer
							// reports failure is a new wrapper assigned directly.
							if (!new BindingValueWriter(GetBindingExpression(ArrayProperty.Property), null).TrySetValue(arr))
								Array = new ArrayWrapper(arr);
						}
						// Raised for every accepted Text change, even when the array already
						// matched.
						TextChanged?.Invoke(this, EventArgs.Empty);
					}
					finally
					{
						// Cleared in finally so an exception cannot leave syncing switched off.
						_OriginalTextUpdateInProgress = false;

					}
				}
			}
			else if (ArrayProperty.IsProperty(e.Property))
			{
				// Accepts either a raw string[] or an ArrayWrapper; anything else, including null,
				// is ignored, so setting Array to null leaves Text as it is.
				var value = ExtractStringArray(e.NewValue);
				if (value != null && !_OriginalTextUpdateInProgress)
				{
					if (IsExpanded)
						Model.RebuildFromArray(value);

					try
					{
						_OriginalTextUpdateInProgress = true;

						// For example, ["a","b"] becomes "a;b", and an empty array becomes "".
						var newText = string.Join(new string(Separator, 1), value);

                        // Text is written only when it differs, trying the binding first and
                        // falling back to a local assignment.
                        if (Text != newText && !new BindingValueWriter(GetBindingExpression(TextProperty.Property), null).TrySetValue(newText))
                            Text = newText;

                        TextChanged?.Invoke(this, EventArgs.Empty);
					}
					finally
					{
						_OriginalTextUpdateInProgress = false;
					}
				}
			}
			else if (ReferenceEquals(HeightLimitProperty, e.Property))
			{
				if (e.NewValue is double)
				{
					var value = (double)e.NewValue;
					this.MaxHeight = value;
				}
			}
		}

		/// <summary>
		/// Raises CreateCustomItem and returns whatever a handler put in CreatedItem; with no
		/// handler, or none that sets it, the result is null.
		/// </summary>
		ListEditorModel.Item.CustomItemBase DoCreateCustomItem(string path, ListEditorModel theList)
		{
			var e = new CreateCustomItemEventArgs { String = path, ListContext = theList};
			CreateCustomItem?.Invoke(this, e);
			return e.CreatedItem;
		}

		string[] ExtractStringArray(object value)
		{
			if (value is string[])
				return (string[])value;
			var aw = value as ArrayWrapper;
			if (aw != null)
				return aw.Data;
			return null;
		}

		/// <summary>
		/// Looks up both services by key on each call. The transformer edits ResolvedPath in place
		/// on the event args; when it is missing, the input path is returned as is.
		/// </summary>
		string TransformPath(string path, bool nameOnly)
		{
			var fsAccessor = TryFindResource(FSAccessorKey) as IFileSystemAccessor;
			var resolved = TryFindResource(PathTransformerKey) as IPathTransformer;
			var cur = new PathResolutionEventArgs { FSAccessor = fsAccessor, PathKind = nameOnly ? WrapMode.NameOnly : WrapMode.FullPath, ResolvedPath = path };
			resolved?.RebasePath(cur);
			return cur.ResolvedPath;
		}

		/// <summary>
		/// Compares element by element with ordinal string equality. Null equals only null, so a
		/// null array and an empty array count as different.
		/// </summary>
		static bool ArraysEqual(string[] a1, string[] a2)
		{
			if (a1 == null && a2 == null)
				return true;
			if (a1 == null || a2 == null)
				return false;
			if (a1.Length != a2.Length)
				return false;
			for (int i = 0; i < a2.Length; i++)
				if (a1[i] != a2[i])
					return false;
			return true;
		}

		/// <summary>
		/// Callback the ListEditorModel uses to push edits out. It writes Text first and then
		/// Array, under the guard flag so neither write triggers a model rebuild.
		/// </summary>
		private void UpdateText(string[] arr)
		{
			try
			{
				_OriginalTextUpdateInProgress = true;
				// A null or empty array gives "", and ["x","y"] gives "x;y".
				var result = arr == null || arr.Length == 0 ? "" : string.Join(new string(Separator, 1), arr);
                if (Text != result && !new BindingValueWriter(GetBindingExpression(TextProperty.Property), null).TrySetValue(result))
					Text = result;
                if (!ArraysEqual(Unwrap(Array), arr))
                    if (!new BindingValueWriter(GetBindingExpression(ArrayProperty.Property), null).TrySetValue(arr))
                        Array = new ArrayWrapper(arr);
            }
            catch
			{
			}
			finally
			{
				_OriginalTextUpdateInProgress = false;
			}
		}

        #endregion

        #region Template/event handling

        public event EventHandler<CreateCustomItemEventArgs> CreateCustomItem;
		public DataTemplate CustomItemTemplate { get; set; }

		/// <summary>
		/// A plain property, read only when a model is built, so changing it does not rebuild an
		/// existing list.
		/// </summary>
		public ListType Type { get; set; }
		public char Separator { get { return SeparatorProperty.GetValue(this); } set { SeparatorProperty.SetValue(this, value); } }

		/// <summary>
		/// Null until a model has been built; the handlers below use ?. so clicks before that do
		/// nothing.
		/// </summary>
		ListEditorModel List => Model.ListEditingModel;

		private void Add_Click(object sender, RoutedEventArgs e)
		{
			List?.AddNewItem();
		}

		private void Remove_Click(object sender, RoutedEventArgs e)
		{
			List?.RemoveSelected();
		}

		private void Edit_Click(object sender, RoutedEventArgs e)
		{
			List?.BeginEditSelected();
		}

		private void Up_Click(object sender, RoutedEventArgs e)
		{
			List?.MoveSelected(true);
		}

		private void Down_Click(object sender, RoutedEventArgs e)
		{
			List?.MoveSelected(false);
		}

		private void list_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Hands over both the current selection and the items just deselected.
			List?.SetSelection(list.SelectedItems, e.RemovedItems);
		}

		/// <summary>
		/// Starts editing the item under the click, found through the DataContext of the element
		/// that was hit.
		/// </summary>
		private void list_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			(((e.OriginalSource as FrameworkElement)?.DataContext) as ListEditorModel.Item)?.BeginEdit();
		}

		private void TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				var item = ((sender as TextBox)?.DataContext) as ListEditorModel.Item;
				if (item != null)
					item.IsEditing = false;
			}
		}

		private void list_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
				List?.RemoveSelected();
		}

		private void list_MouseMove(object sender, MouseEventArgs e)
		{
			if (!WpfExtensions.IsLeftButtonDown(e, this))
				return;

			var lb = sender as ListBox;
			// A drag starts only while the left button is down, the selection is not empty, and
			// the pointer has moved more than 5 pixels from the press point (squared distance over
			// 25).
			if (lb != null && lb.SelectedItems.Count > 0 && WpfTreeHelper.SquaredDistance(_MouseDownPos, e.GetPosition(list)) > 25)
			{
				// Compared with false so a null List also blocks the drag, and no drag begins
				// while an item is being edited.
				if (List?.HasEditingItem() == false)
					DragDropHelpers.StartDragOperation(lb, _MouseDownEvent, DataFormats.FileDrop, DragDropEffects.Move, null);
			}
		}

		/// <summary>
		/// The point must be in the target's own coordinates, which IndexFromPoint ensures by
		/// calling GetPosition on each container.
		/// </summary>
		static bool IsMouseOverTarget(Visual target, Point mouseEventPoint)
		{
			Rect bounds = VisualTreeHelper.GetDescendantBounds(target);
			return bounds.Contains(mouseEventPoint);
		}

		/// <summary>
		/// Scans the item containers in order and returns the first index whose bounds contain the
		/// pointer. Containers that are not generated come back null and are skipped, and null is
		/// returned when no item is hit.
		/// </summary>
		private int? IndexFromPoint(DragEventArgs e)
		{
			for (int i = 0; i < list.Items.Count; i++)
			{
				var lbi = list.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
				if (lbi != null)
				{
					var p = e.GetPosition(lbi);
					if (IsMouseOverTarget(lbi, p))
						return i;
				}
			}
			return null;
		}

		private void list_Drop(object sender, DragEventArgs e)
		{
			// Only drags that began in this list reorder it; a drop that hits no item moves the
			// selection to the end.
			if (DragDropHelpers.GetDragSource(e) == list)
				List?.MoveItems(list.SelectedItems, IndexFromPoint(e) ?? list.Items.Count);
		}

		/// <summary>
		/// The press position and event are recorded by list_MouseDown, then read by list_MouseMove
		/// for the distance check and to start the drag.
		/// </summary>
		Point _MouseDownPos;
		MouseButtonEventArgs _MouseDownEvent;
		/// <summary>
		/// Set during any sync write so the Text and Array change handlers skip their own echoes.
		/// </summary>
		bool _OriginalTextUpdateInProgress;

		private void list_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!WpfExtensions.IsLeftButtonDown(e, this))
				return;

			_MouseDownPos = e.GetPosition(list);
			_MouseDownEvent = e;
		}
		#endregion

		/// <summary>
		/// Marks Return as handled before other handlers see it, and ends editing of the item bound
		/// to the sender.
		/// </summary>
		private void txtMain_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				e.Handled = true;
				var item = ((sender as FrameworkElement)?.DataContext) as ListEditorModel.Item;
				if (item != null)
					item.IsEditing = false;
			}
		}

		/// <summary>
		/// Same Enter handling for controls that report keys through PreviewKeyArgs.
		/// </summary>
		private void Selector_PreviewEditKeyDown(object sender, PreviewKeyArgs key)
		{
			if (key.KeyCode == PortableKeyCode.Enter)
			{
				key.Handled = true;
				var item = (sender as FrameworkElement)?.DataContext as ListEditorModel.Item;
				if (item != null)
					item.IsEditing = false;
			}
		}

		/// <summary>
		/// Attaches the key handlers when an edit box loads; EditTextBox_Unloaded removes the same
		/// pair.
		/// </summary>
		private void EditTextBox_Loaded(object sender, RoutedEventArgs e)
		{
			var tb = sender as TextBox;
			if (tb != null)
			{
				tb.KeyDown += TextBox_KeyDown;
				//This is important in order to defocus the edited ListBox element when user presses Enter
				LayoutMetrics.AttachKeyDownPreview(tb, txtMain_PreviewKeyDown);
			}
		}

		private void EditTextBox_Unloaded(object sender, RoutedEventArgs e)
		{
			var tb = sender as TextBox;
			if (tb != null)
			{
				tb.KeyDown -= TextBox_KeyDown;
				LayoutMetrics.DetachKeyDownPreview(tb, txtMain_PreviewKeyDown);
			}
		}

		/// <summary>
		/// Replaces the template only for items implementing ICustomItem and only when
		/// CustomItemTemplate is set; otherwise the presenter's own choice stands.
		/// </summary>
		private void RuleBasedContentPresenter_SelectManualTemplate(object sender, SelectManualTemplateEventArgs e)
		{
			if (e.Item2 is ICustomItem)
				if (CustomItemTemplate != null)
					e.SelectedTemplate = CustomItemTemplate;
		}

		/// <summary>
		/// A handler reads String and ListContext and sets CreatedItem, which DoCreateCustomItem
		/// returns.
		/// </summary>
		public class CreateCustomItemEventArgs : EventArgs
		{
			public string String;
			public ListEditorModel.Item.CustomItemBase CreatedItem;
			public ListEditorModel ListContext;
		}
	}
}
