/*
 * A list box for flattened trees: each ITreeRow item is wrapped in a TreeNodeContentControl that
 * indents its content by depth, draws an expander, and toggles expansion on a click in it. On
 * measure the wrapper snapshots the node's child summary, and on arrange it turns that into a
 * RowGeometry. After items are arranged, the shared overlay reads every visible row's geometry and
 * feeds one LineSegmentBuilder per depth column, collecting vertical line segments in item
 * coordinates. Its OnRender shifts them by the first visible row's position and draws them with a
 * dotted pen taken from Foreground.
 */
namespace Dravidor.GUI.Portable.Controls.Trees
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Data;
	using System.Windows.Documents;
	using System.Windows.Input;
	using System.Windows.Markup;
	using System.Windows.Media;
	using MeldeTia.Tools;
	using Dravidor.GUI.Portable.Abstractions;
	using Dravidor.GUI.Portable.Controls.HyperGrid;
	using Dravidor.ObjectSystem.Keyboard;

	[ContentProperty("ItemTemplate")]
	public class HyperTreeListBox : HyperListBox
	{
		private readonly TreeGridLinesOverlay _TreeGridLinesOverlay;

		public static readonly TypedProperty<ITreeNode3> TreeProperty = DependencyPropertyFactory<ITreeNode3>.RegisterFrameworkProperty<HyperTreeListBox>("Tree", null, PropertyOptions.None);

		public ITreeNode3 Tree
		{
			get { return TreeProperty.GetValue(this); }
			set { TreeProperty.SetValue(this, value); }
		}

		private BindingExpressionBase SetBinding<T>(TypedProperty<T> property, Binding binding)
		{
			return base.SetBinding(property.Property, binding);
		}

		public HyperTreeListBox()
		{
			SetBinding(ItemsSourceProperty, new Binding("Tree.LinearNodeCollection") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
			SetBinding(SelectedItemProperty, new Binding("Tree.SelectedNode") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
			Children.Add(_TreeGridLinesOverlay = new TreeGridLinesOverlay());
			SelectionChanged += (sender, e) => Tree?.SetChildren(SelectedItems);
		}

		/// <summary>
		/// Items that are not ITreeRow fall back to the base presenter and get no indentation or
		/// lines.
		/// </summary>
		internal override IItemContentPresenter CreateItemContentPresenter(DataTemplate template, object item)
		{
			var node = item as ITreeRow;
			if (node != null)
				return new TreeNodeContentControl(_TreeGridLinesOverlay, node, new ContentPresenter { ContentTemplate = template, Content = node });
			return base.CreateItemContentPresenter(template, item);
		}

		protected override void OnItemsArranged(ItemsArea.LayoutPassSummary summary, double scheduledParentColumnOffset, ISharedLayoutContext context)
		{
			base.OnItemsArranged(summary, scheduledParentColumnOffset, context);
			_TreeGridLinesOverlay.ProcessLayoutPass(summary, scheduledParentColumnOffset);
		}

		protected override void ArrangeOverlays(Rect finalVisualRect, Size availableSize)
		{
			_TreeGridLinesOverlay.Arrange(finalVisualRect);
			_TreeGridLinesOverlay.InvalidateVisual();
			base.ArrangeOverlays(finalVisualRect, availableSize);
		}

		protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			if (!e.Handled)
			{
				var item = (e.OriginalSource as FrameworkElement)?.DataContext as IFlatTreeNode;

				if (item != null && item.HasChildren)
				{
					item.SetIsExpandedFromGUIThread(!item.IsExpanded, ExpansionChangeSource.User);
				}
			}
		}

		protected override void OnPortableKeyboardEvent(global::KeyboardEventArgs evt)
		{
			base.OnPortableKeyboardEvent(evt);
			var pressEvt = evt as global::KeyboardEventArgs.KeyChord;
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

		/// <summary>
		/// Hit testing is off so clicks pass through to the rows beneath, and clipping keeps lines
		/// inside the list area.
		/// </summary>
		public class TreeGridLinesOverlay : PortableSimpleControl
		{
			[Flag]
			private struct ComputedGridLine
			{
				public readonly double X;
				public readonly double YStart;
				public readonly double YEnd;

				public ComputedGridLine(double x, double ystart, double yend)
				{
					X = x;
					YStart = ystart;
					YEnd = yend;
				}

				/// <summary>
				/// Exact floating-point comparison; ProcessLayoutPass uses it to skip repainting
				/// when a pass yields identical lines.
				/// </summary>
				public bool MatchesLine(ComputedGridLine other)
				{
					if (X != other.X)
						return false;
					if (YStart != other.YStart)
						return false;
					if (YEnd != other.YEnd)
						return false;
					return true;
				}

				public override string ToString()
				{
					return string.Format("X = {0}, Y={1}..{2}", X, YStart, YEnd);
				}
			}

			/// <summary>
			/// Tracks one vertical line per depth column: Unknown means no line is open, Root or
			/// Pass opens or continues one, and Closure emits it and resets. Example in list mode:
			/// rows at 0–20 Root, 20–40 Pass and 40–60 Closure open the line at 10 and emit 10..50.
			/// </summary>
			private class LineSegmentBuilder
			{
				double _X;
				List<ComputedGridLine> _PendingLines;
				double _YStart;
				double _LastKnownYEnd;
				NodeStyle _LastKind;
				const int ButtonSize = 8;
				public LineSegmentBuilder(int column, List<ComputedGridLine> pendingLines)
				{
					_X = TreeGridCellHost.TreeLineElement.ComputeLineX(column);
					_PendingLines = pendingLines;
				}
				public void ProcessItem(double itemOffset, double itemHeight, double referenceY, NodeStyle kind, bool isGrid)
				{
					// In grid mode a junction closes the line above the row's button and opens a
					// new one below it; in list mode the line simply passes through.
					if (kind == NodeStyle.Junction)
					{
						if (isGrid)
						{
							ProcessItem(itemOffset, itemHeight, referenceY, NodeStyle.Closure, isGrid);
							ProcessItem(itemOffset, itemHeight, referenceY, NodeStyle.Root, isGrid);
						}
						else
							ProcessItem(itemOffset, itemHeight, referenceY, NodeStyle.Pass, isGrid);
						return;
					}
					double middle = itemOffset + itemHeight / 2;
					_LastKnownYEnd = itemOffset + itemHeight;
					// A line that first appears on a Closure or Pass row comes from above the
					// visible area, so it starts at the row top or 4 below the previous row's
					// bottom (referenceY + ButtonSize/2), whichever is smaller.
					if (_LastKind == NodeStyle.Unknown && kind != NodeStyle.Unknown)
					{
						if (kind == NodeStyle.Closure || kind == NodeStyle.Pass)
							_YStart = Math.Min(itemOffset, referenceY + ButtonSize / 2);
						else
							_YStart = itemOffset;
					}

					if (kind == NodeStyle.Root)
					{
						// In grid mode the line starts 4 below the row middle so it clears the
						// expander button.
						_YStart = (isGrid ? middle + ButtonSize / 2 : middle);
						_LastKind = kind;
						return;
					}
					else if (kind == NodeStyle.Pass)
					{
						_LastKind = kind;
						return;
					}
					else if (kind == NodeStyle.Closure)
					{
						// Grid lines stop 5 above the middle (half the button plus one), e.g. a
						// row 40–60 ends its line at 45 instead of 50.
						var yEnd = isGrid ? middle - ButtonSize / 2 - 1 : middle;
						_PendingLines.Add(new ComputedGridLine(_X, _YStart, yEnd));
						_LastKind = NodeStyle.Unknown;
					}
				}

				/// <summary>
				/// A line still open after the last visible row runs to the bottom of the last row
				/// this builder saw.
				/// </summary>
				public void Complete()
				{
					if (_LastKind == NodeStyle.Root || _LastKind == NodeStyle.Pass)
						_PendingLines.Add(new ComputedGridLine(_X, _YStart, _LastKnownYEnd));
				}
			}

			ComputedGridLine[] _ComputedLines;
			double _LastXOffset;
			TreeNodeContentControl _FirstWrapper;
			HyperGridBoxItem _FirstPresenter;

			struct CoordinateTranslator
			{
				double _XOffset;
				double _YOffset;
				double _YBase;

				public double XOffset { get { return _XOffset; } }
				public double YOffset { get { return _YOffset - _YBase; } }

				public CoordinateTranslator(Point topLeft, HyperGridBoxItem item)
				{
					_XOffset = topLeft.X;
					_YOffset = topLeft.Y;
					_YBase = item.ItemBounds.Top;
				}
			}

			protected override void OnRender(DrawingContext dc)
			{
				if (_ComputedLines == null || GridPen == null)
					return;
				if (_FirstPresenter == null || _FirstWrapper == null)
					return;

				// Lines are stored in item coordinates, so the translator subtracts the first
				// item's top and adds the first wrapper's position on the overlay; e.g. item top
				// 100 and wrapper at y 3 draw a line at 130 at y 33. A failed translation gives
				// (0,0).
				var tr = new CoordinateTranslator(WpfExtensions.TranslatePointNullable(_FirstWrapper, new Point(), this).GetValueOrDefault(), _FirstPresenter);

				foreach (var line in _ComputedLines)
				{
					DrawingContextExtensions.DrawVerticalLine(dc, GridPen, line.X + tr.XOffset, line.YStart + tr.YOffset, line.YEnd + tr.YOffset, true);
				}
			}

			public TreeGridLinesOverlay()
			{
				IsHitTestVisible = false;
				ClipToBounds = true;
			}

			const int MarginBetweenItemAndFirstChildLine = 4;

			public Pen GridPen { get; private set; }

			/// <summary>
			/// Until Foreground holds a Brush, GridPen stays null and OnRender draws nothing; a
			/// non-Brush value keeps the previous pen.
			/// </summary>
			protected override void OnPropertyChanged(PortablePropertyChangedEventArgs args)
			{
				base.OnPropertyChanged(args);
				if (args.IsProperty(ForegroundProperty))
				{
					var brush = args.NewValue as Brush;
					if (brush != null)
					{
						GridPen = new Pen(brush, 1) { DashStyle = DashStyles.Dot };
					}
				}
			}

			protected virtual TreeNodeContentControl ExtractInnerPresenter(HyperGridBoxItem item)
			{
				return item.Content as TreeNodeContentControl;
			}

			/// <summary>
			/// The first pass records the first tree row and the deepest level; the second feeds
			/// each row to the builder of its own level and to every column it passes through,
			/// given by ChildMask bits 0–62 and by ChildLevels.
			/// </summary>
			internal void ProcessLayoutPass(ItemsArea.LayoutPassSummary summary, double scheduledParentColumnOffset)
			{
				var selectionPresenters = new List<TreeNodeContentControl>();
				int maxDepth = -1;
				_FirstPresenter = null;
				_FirstWrapper = null;

				foreach (var item in summary.PresentedItems)
				{
					var pres = ExtractInnerPresenter(item);
					if (pres != null)
					{
						if (selectionPresenters.Count == 0)
						{
							_FirstWrapper = pres;
							_FirstPresenter = item;
						}

						selectionPresenters.Add(pres);
						if (pres.ComputedLayout.Level > maxDepth)
							maxDepth = pres.ComputedLayout.Level;
					}
				}

				// With no tree rows visible, the previous lines are kept, but the cleared first
				// row makes OnRender draw nothing.
				if (selectionPresenters.Count == 0)
					return;

				int nLines = maxDepth + 1;

				var pendingLines = new List<ComputedGridLine>();

				// One builder per column up to the deepest visible level, e.g. levels 0–2 give
				// three builders sharing one output list.
				LineSegmentBuilder[] segmentBuilders = Enumerable.Range(0, nLines).Select(n => new LineSegmentBuilder(n, pendingLines)).ToArray();
				double referenceY = 0;

				foreach (var item in summary.PresentedItems)
				{
					var pres = ExtractInnerPresenter(item);
					if (pres != null)
					{
						var offset = item.ItemBounds.Top;
						var height = LayoutMetrics.GetActualHeight(pres);

						var info = pres.ComputedLayout;
						// Calls go through TryGet and ?., so a level for which TryGet yields null
						// is skipped.
						segmentBuilders.TryGet(info.Level)?.ProcessItem(offset, height, referenceY, info.Style, info.HasChildren);
						for (int column = 0; column < 63; column++)
							if (((long)info.ChildMask & (1L << column)) != 0)
								segmentBuilders.TryGet(column)?.ProcessItem(offset, height, referenceY, NodeStyle.Pass, false);

						if (info.ChildLevels != null)
							foreach (var ptr in info.ChildLevels)
								segmentBuilders.TryGet(ptr)?.ProcessItem(offset, height, referenceY, NodeStyle.Pass, false);

						// referenceY carries the previous tree row's bottom into the next row's
						// start calculation.
						referenceY = offset + height;
					}
				}

				foreach (var sg in segmentBuilders)
					sg.Complete();

				// A repaint is requested only when the line set or the parent column offset
				// changed since the last pass.
				if (_ComputedLines == null || !EnumerableExtensions.SequenceEqual(_ComputedLines, pendingLines, (ix, iy) => ix.MatchesLine(iy)) || _LastXOffset != scheduledParentColumnOffset)
				{
					_ComputedLines = pendingLines.ToArray();
					_LastXOffset = scheduledParentColumnOffset;
					this.InvalidateVisual();
				}
			}
		}

		/// <summary>
		/// Wraps an item presenter for one tree row and is kept out of tab order and focus visuals.
		/// </summary>
		public class TreeNodeContentControl : ContentControl, IItemContentPresenter
		{
			TreeGridLinesOverlay _Overlay;
			ITreeRow _Node;
			NodeSlot _SummaryUsedForLayout;

			public TreeNodeContentControl(TreeGridLinesOverlay overlay, ITreeRow node, FrameworkElement contentPresenter)
			{
				_Overlay = overlay;
				_Node = node;
				_ContentPresenter = contentPresenter;
				Content = _ContentPresenter;
				IsTabStop = false;
				FocusVisualStyle = null;
			}

			public TreeGridCellHost.TreeLineElement.RowGeometry ComputedLayout { get; private set; }

			protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
			{
				base.OnPropertyChanged(e);
				// Dropping the pen makes DoRender rebuild it from the new Foreground.
				if (e.Property == ForegroundProperty)
					_Pen = null;
			}

			int _LeftPadding;
			FrameworkElement _ContentPresenter;
			protected override Size MeasureOverride(Size constraint)
			{
				// This snapshot of the node's child summary is what arrange, render, clicks and
				// InvalidateIfNeeded all work from until the next measure.
				_SummaryUsedForLayout = _Node.GetChildren();
				_LeftPadding = TreeGridCellHost.TreeLineElement.ComputeIndentedWidth(_SummaryUsedForLayout.RecursionDepth);
				_ContentPresenter.Margin = new Thickness(_LeftPadding, 0, 0, 0);

				return base.MeasureOverride(constraint);
			}

			protected override Size ArrangeOverride(Size arrangeBounds)
			{
				// ComputedLayout changes only here, so the overlay sees a row's geometry once that
				// row has been arranged.
				ComputedLayout = TreeGridCellHost.TreeLineElement.BuildRowGeometry(_SummaryUsedForLayout, arrangeBounds);
				return base.ArrangeOverride(arrangeBounds);
			}

			Rect _ExpandButtonRect;

			protected override void OnMouseDown(MouseButtonEventArgs e)
			{
				base.OnMouseDown(e);
				if (e.ChangedButton == MouseButton.Left)
				{
					Point pt = e.GetPosition(this);
					// _ExpandButtonRect comes from the last render; a click inside it is marked
					// handled even when the node has no children.
					if (_ExpandButtonRect.Contains(pt))
					{
						if (_SummaryUsedForLayout.HasChildren)
							_Node.SetIsExpandedFromGUIThread(!_Node.IsExpanded, ExpansionChangeSource.User);
						e.Handled = true;
					}
				}
			}

			protected override void OnRender(DrawingContext dc)
			{
				DoRender(dc);
				base.OnRender(dc);
			}

			private void DoRender(DrawingContext dc)
			{
				if (_Pen == null)
				{
					_Pen = new Pen(Foreground, 1);
				}

				// The drawn area spans the indentation for the row's level; the overlay's pen may
				// be null.
				_ExpandButtonRect = TreeGridCellHost.TreeLineElement.DrawExpander(dc, new Size(TreeGridCellHost.TreeLineElement.ComputeIndentedWidth(ComputedLayout.Level), LayoutMetrics.GetActualHeight(this)), _SummaryUsedForLayout.HasChildren, _SummaryUsedForLayout.IsCollapsed, ComputedLayout.X, _Pen, _Overlay?.GridPen);
			}

			Pen _Pen;

			/// <summary>
			/// The current child summary is compared with the snapshot, and only a difference
			/// triggers a new measure, which recomputes padding and layout, plus a redraw.
			/// </summary>
			public void InvalidateIfNeeded()
			{
				if (_Node.GetChildren().Equals(_SummaryUsedForLayout))
					return;
				this.InvalidateMeasure();
				this.InvalidateVisual();
			}

			public void PrepareForMeasure()
			{
			}
		}
	}
}
