/*
 * A grid variant of the tree box that binds its rows to the assigned tree's flattened node list
 * and selected node, and pushes selection changes back to the tree. Cells of tree columns are
 * wrapped in a presenter that indents content and draws an expander, and a private overlay draws
 * the dotted connector lines. After each layout pass the overlay rebuilds its line segments from
 * the arranged items, then ArrangeOverlays sizes and repaints it. Double-click, or Right and Left
 * on the selected node, toggle expansion.
 */
namespace Dravidor.GUI.Portable.Controls.Trees
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Data;
	using System.Windows.Markup;
	using GUI.Portable.Controls.HyperGrid;
	using ObjectSystem.Keyboard;
	using Dravidor;

	[ContentProperty("Columns")]
	public class HyperTreeGridBox : HyperGridBox
	{
		private readonly TreeGridLinesOverlay _TreeGridLinesOverlay;

		/// <summary>
		/// Grid rows may hold the tree presenter directly as Content; when they do not, the base
		/// grid's lookup is used to find it.
		/// </summary>
		private class TreeGridLinesOverlay : HyperTreeListBox.TreeGridLinesOverlay
		{
			protected override HyperTreeListBox.TreeNodeContentControl ExtractInnerPresenter(HyperGridBoxItem item)
			{
				var pres = item.Content as HyperTreeListBox.TreeNodeContentControl;
				if (pres != null)
					return pres;
				return HyperGridBox.ExtractTreeNodeContentControl(item);
			}
		}

		public HyperTreeGridBox()
		{
			// RelativeSource Self makes both paths resolve through this control's own Tree
			// property, so replacing Tree rebinds the rows and the selection.
			SetBinding(ItemsSourceProperty, new Binding("Tree.LinearNodeCollection") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
			SetBinding(SelectedItemProperty, new Binding("Tree.SelectedNode") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
			Children.Add(_TreeGridLinesOverlay = new TreeGridLinesOverlay());
			// With no Tree assigned, selection changes are not forwarded anywhere.
			SelectionChanged += (sender, e) => Tree?.SetChildren(SelectedItems);
		}

		/// <summary>
		/// Adapts a TypedProperty to the WPF SetBinding by passing its underlying
		/// DependencyProperty.
		/// </summary>
		private BindingExpressionBase SetBinding<T>(TypedProperty<T> property, Binding binding)
		{
			return base.SetBinding(property.Property, binding);
		}

		public static readonly TypedProperty<ITreeNode3> TreeProperty = DependencyPropertyFactory<ITreeNode3>.RegisterFrameworkProperty<HyperTreeGridBox>("Tree", null, PropertyOptions.None);

		public ITreeNode3 Tree
		{
			get { return TreeProperty.GetValue(this); }
			set { TreeProperty.SetValue(this, value); }
		}

		protected override void OnMouseDoubleClick(System.Windows.Input.MouseButtonEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			// Double-click toggles expansion only when no earlier handler claimed the event and
			// the clicked element's DataContext is a tree node (IFlatTreeNode) with children.
			if (!e.Handled)
			{
				var item = (e.OriginalSource as FrameworkElement)?.DataContext as IFlatTreeNode;

				if (item != null && item.HasChildren)
				{
					item.SetIsExpandedFromGUIThread(!item.IsExpanded, ExpansionChangeSource.User);
				}
			}
		}

		protected override void OnPortableKeyboardEvent(KeyboardEventArgs evt)
		{
			base.OnPortableKeyboardEvent(evt);
			// Only key chords are handled here; Right expands and Left collapses the selected
			// node, and the key is marked handled only when that node has children, so on leaves
			// the keys stay free for other handlers.
			var pressEvt = evt as KeyboardEventArgs.KeyChord;
			if (pressEvt != null)
			{
				var node = SelectedItem as IFlatTreeNode;
				if (node != null && node.HasChildren)
				{
					if (pressEvt.Key == PortableKeyCode.Right || pressEvt.Key == PortableKeyCode.Left)
					{
						node.SetIsExpandedFromGUIThread(pressEvt.Key == PortableKeyCode.Right, ExpansionChangeSource.User);
						pressEvt.SetHandled(true);
					}
				}
			}
		}

		protected override void OnItemsArranged(ItemsArea.LayoutPassSummary summary, double scheduledParentColumnOffset, ISharedLayoutContext context)
		{
			base.OnItemsArranged(summary, scheduledParentColumnOffset, context);
			// The overlay reads item bounds produced by this pass, so it must run after the base
			// arrangement.
			_TreeGridLinesOverlay.ProcessLayoutPass(summary, scheduledParentColumnOffset);
		}

		protected override void ArrangeOverlays(Rect finalVisualRect, Size availableSize)
		{
			// The overlay positions lines relative to the first visible row, which can move
			// without the line set changing, so it is repainted on every arrange.
			_TreeGridLinesOverlay.Arrange(finalVisualRect);
			_TreeGridLinesOverlay.InvalidateVisual();
			base.ArrangeOverlays(finalVisualRect, availableSize);
		}

		protected override FrameworkElement CreateCellPresenter(HyperGridColumn column, object itemContent, out bool preferSynchronousUpdate)
		{
			// The base cell is always built; it is wrapped only for a HyperTreeGridColumn whose
			// item is an ITreeRow, and preferSynchronousUpdate keeps the base's value.
			var baseCtl = base.CreateCellPresenter(column, itemContent, out preferSynchronousUpdate);
			if (column is HyperTreeGridColumn)
			{
				var node = itemContent as ITreeRow;
				if (node != null)
					return new HyperTreeListBox.TreeNodeContentControl(_TreeGridLinesOverlay, node, baseCtl);
			}
			return baseCtl;
		}
	}
}
