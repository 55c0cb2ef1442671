/*
 * Lays out a grid on top of the list box: each item becomes a row whose cells follow one shared
 * set of visible columns, with a header row and grid lines drawn over them. Each layout pass works
 * in stages. A SharedLayoutContext first collects every row's desired cell widths.
 * CalculateColumnWidths then resolves pixel, auto and star widths and gives each column an offset.
 * Rows are measured again at those widths and arranged only once the context is Completed. A
 * separate overlay turns the finished pass into vertical and horizontal line positions, leaving
 * gaps beside rows that hold spanning cells.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.Portable.Controls.Trees;

namespace Dravidor.GUI.Portable.Controls.HyperGrid
{
	/// <summary>
	/// Child elements written inside the control in XAML are added to Columns.
	/// </summary>
	[System.Windows.Markup.ContentProperty(nameof(Columns))]
	public class HyperGridBox : HyperListBox
	{
		public HyperGridColumnCollection Columns { get; }
		public event EventHandler<ColumnHeaderClickedEventArgs> HeaderClicked;
		public bool HideBottomGridLine { get; set; }
		/// <summary>
		/// UpdateVisibleColumns runs before the header exists, so _VisibleColumns is never null
		/// when rows or contexts read it. The two thickness fields are seeded from the current
		/// property values because OnPropertyChanged only copies values when they change.
		/// </summary>
		public HyperGridBox()
		{
			Columns = new HyperGridColumnCollection();
			UpdateVisibleColumns();

			Columns.CollectionChanged += Columns_CollectionChanged;
			SetHeader(_Header = new HeaderRowContentControl(this));

			Children.Add(_GridLinesOverlay = new GridLinesOverlay(this));
			_VerticalGridLineThickness = VerticalGridLineThickness;
			_HorizontalGridLineThickness = HorizontalGridLineThickness;
		}

		/// <summary>
		/// Moves the layout-change subscription from removed columns to added ones, so a removed
		/// column no longer triggers relayout. Null OldItems or NewItems, as on a reset, are
		/// treated as empty. Any change rebuilds the visible column list.
		/// </summary>
		private void Columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			foreach (var deleted in e.OldItems?.OfType<HyperGridColumn>() ?? new HyperGridColumn[0])
				deleted.LayoutPropertyChanged -= Item_LayoutPropertyChanged;

			foreach (var added in e.NewItems?.OfType<HyperGridColumn>() ?? new HyperGridColumn[0])
				added.LayoutPropertyChanged += Item_LayoutPropertyChanged;

			UpdateVisibleColumns();
		}

		/// <summary>
		/// A change that alters which columns exist or how they span needs a full rebuild, which
		/// also invalidates layout. Any other change only needs measure, render and a new layout
		/// pass.
		/// </summary>
		private void Item_LayoutPropertyChanged(object sender, HyperGridColumn.LayoutPropertyChangedEventArgs e)
		{
			if (e.RebuildColumnList)
			{
				UpdateVisibleColumns();
				return;
			}
			this.InvalidateMeasure();
			this.InvalidateVisual();
			RequestLayoutPass();
		}

		private void Item_IsVisibleChanged(object sender, EventArgs e)
		{
			UpdateVisibleColumns();
		}

		/// <summary>
		/// Snapshot of the columns with IsVisible set, in collection order. Rows, layout contexts
		/// and width calculation all index cells by position in this array.
		/// </summary>
		HyperGridColumn[] _VisibleColumns;

		/// <summary>
		/// Marks the columns covered by a span so the overlay can break their vertical lines.
		/// Example with spans A=1, B=3, C, D, E: A gets false, B sets remainingSpan to 3, then B, C
		/// and D get true while it counts down to 0, and E gets false.
		/// </summary>
		private void UpdateVisibleColumns()
		{
			_VisibleColumns = Columns.ArrayWhere(a => a.IsVisible);
			int remainingSpan = 0;

			foreach (var c in _VisibleColumns)
			{
				if (c.SpanWidth > 1)
					remainingSpan = c.SpanWidth;
				c.BreakForSpanningCells = remainingSpan > 0;
				if (remainingSpan > 0)
					remainingSpan--;
			}

			OnVisibleColumnsChanged(_VisibleColumns);

			this.InvalidateMeasure();
			this.InvalidateVisual();
			RequestLayoutPass();
		}

		/// <summary>
		/// Hook for derived grids, called with the new visible array before layout is invalidated.
		/// </summary>
		protected virtual void OnVisibleColumnsChanged(HyperGridColumn[] visibleColumns)
		{
		}

		public static readonly TypedProperty<Brush> HeaderForegroundProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<HyperGridBox>(nameof(HeaderForeground), null, PropertyOptions.Cached);
		public Brush HeaderForeground { get => HeaderForegroundProperty.GetValue(this); set => HeaderForegroundProperty.SetValue(this, value); }

		public static readonly TypedProperty<Brush> HeaderBackgroundProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<HyperGridBox>(nameof(HeaderBackground), null, PropertyOptions.Cached);
		public Brush HeaderBackground { get => HeaderBackgroundProperty.GetValue(this); set => HeaderBackgroundProperty.SetValue(this, value); }

		public static readonly TypedProperty<Brush> GridLineBrushProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<HyperGridBox>(nameof(GridLineBrush), null, PropertyOptions.Cached);
		public Brush GridLineBrush { get => GridLineBrushProperty.GetValue(this); set => GridLineBrushProperty.SetValue(this, value); }

		public static readonly TypedProperty<Brush> HeaderGridLineBrushProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<HyperGridBox>(nameof(HeaderGridLineBrush), null, PropertyOptions.Cached);
		public Brush HeaderGridLineBrush { get => HeaderGridLineBrushProperty.GetValue(this); set => HeaderGridLineBrushProperty.SetValue(this, value); }

		public static readonly TypedProperty<Brush> VerticalGridLineBrushProperty = DependencyPropertyFactory<Brush>.RegisterFrameworkProperty<HyperGridBox>(nameof(VerticalGridLineBrush), null, PropertyOptions.None);
		public Brush VerticalGridLineBrush { get => VerticalGridLineBrushProperty.GetValue(this); set => VerticalGridLineBrushProperty.SetValue(this, value); }

		/// <summary>
		/// Layout and drawing code reads the cached fields _HorizontalGridLineThickness,
		/// _VerticalGridLineThickness and _CellPadding, which OnPropertyChanged keeps in step with
		/// these properties.
		/// </summary>
		public static readonly TypedProperty<double> HorizontalGridLineThicknessProperty = DependencyPropertyFactory<double>.RegisterFrameworkProperty<HyperGridBox>(nameof(HorizontalGridLineThickness), 1, PropertyOptions.Persistent | PropertyOptions.Cached);
		public double HorizontalGridLineThickness { get => HorizontalGridLineThicknessProperty.GetValue(this); set => HorizontalGridLineThicknessProperty.SetValue(this, value); }
		public static readonly TypedProperty<double> VerticalGridLineThicknessProperty = DependencyPropertyFactory<double>.RegisterFrameworkProperty<HyperGridBox>(nameof(VerticalGridLineThickness), 1, PropertyOptions.Persistent | PropertyOptions.Cached);
		public double VerticalGridLineThickness { get => VerticalGridLineThicknessProperty.GetValue(this); set => VerticalGridLineThicknessProperty.SetValue(this, value); }

		public static readonly TypedProperty<Thickness> CellPaddingProperty = DependencyPropertyFactory<Thickness>.RegisterFrameworkProperty<HyperGridBox>(nameof(CellPadding), new Thickness(), PropertyOptions.Persistent | PropertyOptions.Cached);
		public Thickness CellPadding { get => CellPaddingProperty.GetValue(this); set => CellPaddingProperty.SetValue(this, value); }

		public static readonly TypedProperty<VerticalAlignment> VerticalCellAlignmentProperty = DependencyPropertyFactory<VerticalAlignment>.RegisterFrameworkProperty<HyperGridBox>(nameof(VerticalCellAlignment), VerticalAlignment.Center, PropertyOptions.None);
		public VerticalAlignment VerticalCellAlignment { get => VerticalCellAlignmentProperty.GetValue(this); set => VerticalCellAlignmentProperty.SetValue(this, value); }

		public static readonly TypedProperty<double> VerticalHeaderPaddingProperty = DependencyPropertyFactory<double>.RegisterFrameworkProperty<HyperGridBox>(nameof(VerticalHeaderPadding), 0.0, PropertyOptions.None);
		public double VerticalHeaderPadding { get => VerticalHeaderPaddingProperty.GetValue(this); set => VerticalHeaderPaddingProperty.SetValue(this, value); }

		/// <summary>
		/// Holds the state of one column-edge drag: the column being sized, its width when the drag
		/// began, and the pointer X at that moment.
		/// </summary>
		public class ResizeContext
		{
			readonly HyperGridColumn _Column;
			readonly double _StartingWidth;
			readonly double _BaseX;
			readonly bool _Invert;

			public ResizeContext(HyperGridColumn column, double x, bool invert)
			{
				_Column = column;
				_StartingWidth = column.ActualWidth;
				_BaseX = x;
				_Invert = invert;
			}
			/// <summary>
			/// The new width is the starting width plus the pointer's travel, negated when
			/// inverted, and clamped at zero. Example: width 120, base X 300, pointer at 290 gives
			/// delta -10 and width 110; inverted, it gives 130.
			/// </summary>
			public void Update(double x)
			{
				double deltaX = x - _BaseX;
				if (_Invert)
					deltaX = -deltaX;

				double proposedWidth = Math.Max(0, _StartingWidth + deltaX);
				_Column.Width = new GridLength(proposedWidth);
			}
		}

		/// <summary>
		/// Returns null when the column is not among the visible columns. When a star column is
		/// followed by a non-star column, that neighbour is resized with the drag inverted.
		/// Dragging right by 20 then shrinks the neighbour by 20, and the star column takes up the
		/// freed space.
		/// </summary>
		public ResizeContext CreateResizeContext(HyperGridColumn column, double x)
		{
			var index = _VisibleColumns.IndexOf(a => a == column).GetValueOrDefault(-1);
			if (index < 0)
				return null;

			//When resizing a star column, resize the next non-star column to the right instead, if there is one
			var destinationColumn = _VisibleColumns.TryGet(index + 1);
			if (destinationColumn != null && !destinationColumn.Width.IsStar && column.Width.IsStar)
				return new ResizeContext(destinationColumn, x, true);

			return new ResizeContext(column, x, false);
		}

		/// <summary>
		/// Extra row size that cell padding and vertical lines add beyond the cells' own content.
		/// Example: cell padding 4 left and 4 right, 3 columns, line thickness 1 gives (4+4)*3 +
		/// 2*1 = 26 wide. Height gets only the top plus bottom cell padding.
		/// </summary>
		private Size ComputeRowPaddingFromCellsAndGridLines()
		{
			double extraWidth = 0;
			double extraHeight = 0;
			if (_CellPadding != new Thickness() || _VerticalGridLineThickness > 0)
			{
				var cp = _CellPadding;
				int columnCount = _VisibleColumns.Length;
				extraWidth = (cp.Left + cp.Right) * columnCount;
				if (columnCount > 1)
					extraWidth += _VerticalGridLineThickness * (columnCount - 1);
				extraHeight = cp.Top + cp.Bottom;
			}
			return new Size(extraWidth, extraHeight);
		}

		/// <summary>
		/// Shared base for the header row and the item rows. It keeps one Cell per visible column,
		/// builds presenters through CreateCellPresenter, and reports desired widths to the layout
		/// context it was last added to.
		/// </summary>
		abstract class GridRowContentBase : PortableSimpleControlWithChildren, IItemContentPresenter
		{
			protected readonly HyperGridBox _Box;
			protected List<Cell> _Cells = new List<Cell>();
			/// <summary>
			/// Set by OnAddedToConstructedLayout. Its Stage decides how MeasureOverride measures
			/// and whether ArrangeOverride places any cells.
			/// </summary>
			SharedLayoutContext _LastLayoutContext;
			HyperTreeListBox.TreeNodeContentControl _TreeContentControl;

			public GridRowContentBase(HyperGridBox box)
			{
				_Box = box;
			}

			protected virtual Thickness Padding => new Thickness();

			/// <summary>
			/// Measures every presenter with unbounded space to learn its natural size. The row
			/// height is the tallest cell; the width is the sum of the cells plus row padding and
			/// grid-line extras. Each cell's PreviouslyReportedSize is updated here.
			/// </summary>
			private Size DoMeasureCellsDirectly(out bool allCellsAreCurrent)
			{
				ProvideCellsForAllColumns();

				double maxHeight = 0;
				double totalWidth = 0;
				allCellsAreCurrent = false;
				foreach (var c in _Cells)
				{
					if (c.Presenter != null)
					{
						c.Presenter.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
						if (c.Presenter.DesiredSize != c.PreviouslyReportedSize)
							allCellsAreCurrent = true;

						c.PreviouslyReportedSize = c.Presenter.DesiredSize;

						maxHeight = Math.Max(maxHeight, c.Presenter.DesiredSize.Height);
						totalWidth += c.Presenter.DesiredSize.Width;
					}
				}
				var padding = Padding;
				var extraDimensions = _Box.ComputeRowPaddingFromCellsAndGridLines();
				return new Size(totalWidth + padding.Left + padding.Right + extraDimensions.Width, maxHeight + padding.Top + padding.Bottom + extraDimensions.Height);
			}

			/// <summary>
			/// In the re-measure stage, column widths are already fixed. Each cell gets its column
			/// width minus its effective horizontal padding, and the row's available height minus
			/// its vertical padding. The row then reports exactly the size it was offered.
			/// </summary>
			protected override Size MeasureOverride(Size availableSize)
			{
				if (_LastLayoutContext?.Stage == SharedLayoutContext.SharedLayoutStage.ReMeasuringCells)
				{
					//Remeasure cells with the final available size (constant width - variable height - for HyperGridBox)
					for (int i = 0; i < _Cells.Count; i++)
					{
						var colBounds = _LastLayoutContext.GetColumnBounds(i);
						var padding = GetEffectiveCellPadding(i);
						var cellAvailableSize = new Size(colBounds.Width - padding.Left - padding.Right, availableSize.Height - padding.Top - padding.Bottom);
						_Cells[i].Presenter?.Measure(cellAvailableSize);
					}

					return availableSize;
				}

				var directSize = DoMeasureCellsDirectly(out var allCellsAreCurrent);

				//Some layout passes will yield zero available width. Faking a zero size prevents the grid rows from taking more space than they need.
				//(They will take care with resizing the columns later on.)
				directSize = new Size(0, directSize.Height);

				return directSize;
			}

			/// <summary>
			/// Cells are placed only after the shared context is Completed, because column bounds
			/// are meaningless before that. A spanning cell's bounds run from its own column's
			/// start to the end of its last covered column. It takes left and top padding from the
			/// first column and right and bottom padding from the last.
			/// </summary>
			protected override Size ArrangeOverride(Size finalSize)
			{
				var remainingSize = finalSize.Width;
				var padding = Padding;
				double dx = DeltaX;
				if (_LastLayoutContext != null && _LastLayoutContext.Completed)
				{
					for (int i = 0; i < _Cells.Count; i++)
					{
						var bounds = _LastLayoutContext.GetColumnBounds(i);
						var cellPadding = GetEffectiveCellPadding(i);

						int cellSpan = _Cells[i].CellSpan;

						if (cellSpan > 1)
						{
							var rightBounds = _LastLayoutContext.GetColumnBounds(i + cellSpan - 1);
							var rightCellPadding = GetEffectiveCellPadding(i + cellSpan - 1);

							bounds = new SharedLayoutContext.ColumnBounds(bounds.Start, rightBounds.Start + rightBounds.Width - bounds.Start);
							cellPadding = new Thickness(cellPadding.Left, cellPadding.Top, rightCellPadding.Right, rightCellPadding.Bottom);
						}

						// dx starts at the row's DeltaX. The row's left padding is added only
						// after the first cell, since that cell already has it in its effective
						// padding. Each cell then adds one vertical line thickness.
						_Cells[i].Arrange(bounds, finalSize.Height, cellPadding, dx, ref remainingSize);
						if (i == 0)
							dx += padding.Left;
						dx += _Box._VerticalGridLineThickness;
					}
				}
				// Arrange records the rightmost cell edge in remainingSize, so a value above the
				// final width tells the context that the cells overran the row.
				if (remainingSize > finalSize.Width)
					_LastLayoutContext?.OnOverrunDetected();

				return new Size(finalSize.Width, finalSize.Height);
			}

			/// <summary>
			/// The row padding's left edge goes only to the first cell, its right edge only to the
			/// last, and its top and bottom to every cell. The box's CellPadding is then added on
			/// all four sides.
			/// </summary>
			Thickness GetEffectiveCellPadding(int cellIndex)
			{
				var padding = Padding;
				Thickness edgeThickness;
				if (cellIndex == 0)
					edgeThickness = new Thickness(padding.Left, padding.Top, 0, padding.Bottom);
				else if (cellIndex == _Cells.Count - 1)
					edgeThickness = new Thickness(0, padding.Top, padding.Right, padding.Bottom);
				else
					edgeThickness = new Thickness(0, padding.Top, 0, padding.Bottom);

				if (_Box._CellPadding != new Thickness())
				{
					var cp = _Box._CellPadding;
					edgeThickness = new Thickness(edgeThickness.Left + cp.Left, edgeThickness.Top + cp.Top, edgeThickness.Right + cp.Right, edgeThickness.Bottom + cp.Bottom);
				}
				return edgeThickness;
			}

			/// <summary>
			/// Cells are rebuilt only when the visible columns differ from those the existing cells
			/// were made for, so repeated measures keep the same presenters. remainingColumns
			/// starts at -1 so the first column always gets a presenter. Example: 5 columns where
			/// column 1 spans 3 sets remainingColumns to 4 and cellSpan to 3. Columns 2 and 3 then
			/// get cells with no presenter, and column 4 gets one again.
			/// </summary>
			private void ProvideCellsForAllColumns(bool forceInvalidation = false)
			{
				var columns = _Box._VisibleColumns;
				if (_Cells.Select(gv => gv.Column).SequenceEqual(columns))
					return;
				Children.Clear();
				_Cells.Clear();
				_TreeContentControl = null;

				HasSpanningCells = false;
				int remainingColumns = -1;

				for (int i = 0; i < columns.Length; i++)
				{
					var c = columns[i];
					FrameworkElement presenter = null;
					int cellSpan = -1;
					if (i >= remainingColumns)
					{
						presenter = CreateCellPresenter(c, out var presenterSpansMultipleCells);
						if (presenterSpansMultipleCells)
						{
							remainingColumns = Math.Min(columns.Length, i + c.SpanWidth);
							cellSpan = remainingColumns - i;
							HasSpanningCells = true;
						}
					}
					var newCell = new Cell(c, presenter, this, cellSpan);
					if (presenter is HyperTreeListBox.TreeNodeContentControl treeNodeContentControl)
						_TreeContentControl = treeNodeContentControl;

					_Cells.Add(newCell);
					if (presenter != null)
						Children.Add(presenter);
				}

				// The measure invalidation is reached only when the cells were actually rebuilt,
				// because the unchanged case returns earlier.
				if (forceInvalidation)
					this.InvalidateMeasure();
			}

			protected abstract FrameworkElement CreateCellPresenter(HyperGridColumn a, out bool presenterSpansMultipleCells);
			public bool HasSpanningCells { get; private set; }

			internal HyperTreeListBox.TreeNodeContentControl ExtractTreeNodeContentControl()
			{
				return _TreeContentControl;
			}

			/// <summary>
			/// One width per cell, in visible-column order: the presenter's desired width plus
			/// CellPadding left and right. A cell covered by a span reports padding only. The row's
			/// left and right padding are added to the first and last entries.
			/// RecalculateColumnWidths takes the maximum of these across rows.
			/// </summary>
			public double[] DesiredColumnWidths
			{
				get
				{
					var columns = _Cells.ArraySelect(GetDesiredCellWidth);

					var colPadding = Padding;
					if (columns.Length > 0)
					{
						columns[0] += colPadding.Left;
						columns[columns.Length - 1] += colPadding.Right;
					}
					return columns;
				}
			}

			double GetDesiredCellWidth(Cell a) => (a.Presenter?.DesiredSize.Width ?? 0) + _Box._CellPadding.Left + _Box._CellPadding.Right;


			/// <summary>
			/// Horizontal shift applied to every cell at arrange time. Item rows use zero; the
			/// header overrides it to follow horizontal scrolling.
			/// </summary>
			protected virtual double DeltaX => 0;

			internal void OnAddedToConstructedLayout(SharedLayoutContext context)
			{
				_LastLayoutContext = context;
			}

			/// <summary>
			/// Ignores completions of any context other than the one this row was last added to. If
			/// any column's bounds differ from those the cell was last arranged with, the row
			/// re-arranges so cells pick up the final widths.
			/// </summary>
			internal void OnLayoutPassCompleted(SharedLayoutContext context, double totalRowWidth)
			{
				if (context != _LastLayoutContext)
					return;
				for (int i = 0; i < _Cells.Count; i++)
				{
					if (context.GetColumnBounds(i) != _Cells[i].LastUsedColumnRange)
					{
						InvalidateArrange();
						return;
					}
				}
			}

			/// <summary>
			/// Rebuilding the cells here, before measuring, makes sure a changed column set reaches
			/// the row ahead of the next measure.
			/// </summary>
			public void PrepareForMeasure()
			{
				ProvideCellsForAllColumns(true);
			}

			public void InvalidateIfNeeded()
			{
				_TreeContentControl?.InvalidateIfNeeded();
			}

			/// <summary>
			/// One column's slot in a row. Presenter is null for columns covered by an earlier
			/// spanning cell. CellSpan is the number of columns covered, or -1 when the cell does
			/// not span.
			/// </summary>
			protected class Cell
			{
				public readonly HyperGridColumn Column;
				public readonly FrameworkElement Presenter;
				public readonly GridRowContentBase Owner;
				public readonly int CellSpan;

				public Cell(HyperGridColumn c, FrameworkElement p, GridRowContentBase owner, int cellSpan)
				{
					Column = c;
					Presenter = p;
					Owner = owner;
					CellSpan = cellSpan;
				}

				/// <summary>
				/// Example: bounds start 101 and width 80, padding 4 left, 2 top, 4 right, 2
				/// bottom, deltaX 0 and height 30 give a rect of (105, 2, 72, 26). Width and height
				/// are clamped at zero. remainingSpace keeps the largest right edge seen.
				/// </summary>
				public void Arrange(SharedLayoutContext.ColumnBounds columnBounds, double availableHeight, Thickness effectiveCellPadding, double deltaX, ref double remainingSpace)
				{
					LastUsedColumnRange = columnBounds;
					ArrangedBounds = new Rect(columnBounds.Start + effectiveCellPadding.Left + deltaX,
						effectiveCellPadding.Top,
						Math.Max(0, columnBounds.Width - (effectiveCellPadding.Left + effectiveCellPadding.Right)),
						Math.Max(0, availableHeight - (effectiveCellPadding.Top + effectiveCellPadding.Bottom)));
					Presenter?.Arrange(ArrangedBounds);
					remainingSpace = Math.Max(remainingSpace, ArrangedBounds.Right);
				}

				public Rect ArrangedBounds { get; private set; }
				public SharedLayoutContext.ColumnBounds LastUsedColumnRange { get; private set; }
				public Size PreviouslyReportedSize { get; internal set; }

				bool _IsPressed;
				/// <summary>
				/// Pressed feedback moves the presenter 1 pixel right and down by arranging it
				/// again directly from ArrangedBounds, without a layout pass. Releasing puts it
				/// back.
				/// </summary>
				public bool IsPressed
				{
					get => _IsPressed;
					set
					{
						if (value == _IsPressed)
							return;
						_IsPressed = value;
						if (Presenter != null)
						{
							var offset = _IsPressed ? new Point(1, 1) : new Point(0, 0);
							Presenter.Arrange(new Rect(ArrangedBounds.Left + offset.X, ArrangedBounds.Top + offset.Y, ArrangedBounds.Width, ArrangedBounds.Height));
						}
					}
				}
			}
		}


		/// <summary>
		/// Header row of the grid. Its cells show each column's Header, and its mouse handling
		/// covers hovering, column-edge resizing and header clicks.
		/// </summary>
		class HeaderRowContentControl : GridRowContentBase
		{
			Cell _HoveredCell;
			bool _IsHoveredCellResizing;
			ResizeContext _ResizeContext;

			public HeaderRowContentControl(HyperGridBox box) : base(box)
			{
				// Header cells inherit their foreground from the box's HeaderForeground through
				// this binding.
				SetBinding(Control.ForegroundProperty, new Binding(nameof(HeaderForeground)) { Source = box });
			}

			/// <summary>
			/// Moves the header against the box's horizontal scroll offset so header cells stay
			/// over their columns.
			/// </summary>
			protected override double DeltaX => -_Box.XOffset;

			/// <summary>
			/// _HeaderPadding is recomputed in OnPropertyChanged from the padding, margin and
			/// header padding properties.
			/// </summary>
			protected override Thickness Padding => _Box._HeaderPadding;

			/// <summary>
			/// The header separator is drawn 2 line thicknesses above the bottom. MeasureOverride
			/// reserves one thickness of extra height for it.
			/// </summary>
			protected override void OnRender(DrawingContext drawingContext)
			{
				base.OnRender(drawingContext);
				drawingContext.DrawRectangle(_Box.HeaderBackground, null, new Rect(0, 0, ActualWidth, ActualHeight));
				var gridpen = _Box.HeaderGridLineBrush;
				if (gridpen != null)
					DrawingContextExtensions.DrawHorizontalLine(drawingContext, new Pen(gridpen, 1), 0, ActualWidth, ActualHeight - (_Box._HorizontalGridLineThickness * 2), false);
			}

			protected override Size MeasureOverride(Size availableSize)
			{
				var size = base.MeasureOverride(availableSize);
				return new Size(size.Width, size.Height + _Box._HorizontalGridLineThickness);
			}

			/// <summary>
			/// A FrameworkElement header is used as the presenter itself. Any other header is shown
			/// as centred text from its ToString, and null gives an empty TextBlock. Header cells
			/// never span.
			/// </summary>
			protected override FrameworkElement CreateCellPresenter(HyperGridColumn a, out bool presenterSpansMultipleCells)
			{
				presenterSpansMultipleCells = false;
				if (a.Header is FrameworkElement fe)
					return fe;
				return new TextBlock { Text = a.Header?.ToString(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
			}

			/// <summary>
			/// X is measured from the start of the cell area by removing the left padding. During a
			/// drag, it only drives the resize. Otherwise, cells are checked in order: within 3
			/// pixels of a cell's right edge counts as a resize hover, even just past it. Example:
			/// an edge at 150 and X at 152 picks resizing that cell. Cursor and visuals change only
			/// when the hover state changes.
			/// </summary>
			protected override void OnMouseMove(MouseEventArgs e)
			{
				double x = e.GetPosition(this).X - Padding.Left;

				if (_ResizeContext != null)
					_ResizeContext.Update(x);
				else
				{
					Cell newHoveredCell = null;
					bool isResizing = false;

					foreach (var c in _Cells)
					{
						var end = c.LastUsedColumnRange.Start + c.LastUsedColumnRange.Width;

						if (Math.Abs(end - x) <= 3)
						{
							//Resizing
							newHoveredCell = c;
							isResizing = true;
							break;
						}
						if (x >= c.LastUsedColumnRange.Start && x <= end)
						{
							newHoveredCell = c;
							isResizing = false;
							break;
						}

					}
					if (newHoveredCell != _HoveredCell || isResizing != _IsHoveredCellResizing)
					{
						_HoveredCell = newHoveredCell;
						_IsHoveredCellResizing = isResizing;
						Cursor = _IsHoveredCellResizing ? Cursors.SizeWE : null;
						this.InvalidateVisual();
					}
				}
				base.OnMouseMove(e);

			}

			/// <summary>
			/// A left press on a hovered cell captures the mouse so moves outside the header keep
			/// reaching it. On an edge, a double click sets the column to Auto width and a single
			/// press starts a resize. The resize context stays null if the column is not visible.
			/// Elsewhere the cell shows as pressed.
			/// </summary>
			protected override void OnMouseDown(MouseButtonEventArgs e)
			{
				if (WpfExtensions.GetClickedButtonAction(e) == ClickedButtonAction.LeftPressed && _HoveredCell != null)
				{
					WpfExtensions.SetMouseCapture(e, this, true);
					if (_IsHoveredCellResizing)
					{
						double x = e.GetPosition(this).X - Padding.Left;

						if (e.ClickCount == 2)
						{
							_HoveredCell.Column.Width = GridLength.Auto;
						}
						else
							_ResizeContext = _Box.CreateResizeContext(_HoveredCell.Column, x);

					}
					else
						_HoveredCell.IsPressed = true;
				}


				base.OnMouseDown(e);
			}

			/// <summary>
			/// A release raises HeaderClicked only when no resize was in progress. The index passed
			/// is the column's position in Columns, which counts hidden columns too. The resize
			/// state and mouse capture are always cleared.
			/// </summary>
			protected override void OnMouseUp(MouseButtonEventArgs e)
			{
				if (WpfExtensions.GetClickedButtonAction(e) == ClickedButtonAction.LeftReleased)
				{
					if (_HoveredCell != null)
						_HoveredCell.IsPressed = false;
					if (_ResizeContext == null)
					{
						var column = _HoveredCell?.Column;
						if (column != null)
							_Box.HeaderClicked?.Invoke(_Box, new ColumnHeaderClickedEventArgs(column, _Box.Columns.IndexOf(column)));
					}
					_ResizeContext = null;
					WpfExtensions.SetMouseCapture(e, this, false);
				}
				base.OnMouseUp(e);
			}
		}


		/// <summary>
		/// Row for one data item. The item becomes the row's DataContext, which the cells'
		/// bindings, such as DisplayMemberBinding, resolve against.
		/// </summary>
		class ItemRowContentControl : GridRowContentBase
		{
			readonly object _Item;

			public ItemRowContentControl(HyperGridBox box, object item) : base(box)
			{
				_Item = item;
				DataContext = item;
			}

			protected override FrameworkElement CreateCellPresenter(HyperGridColumn a, out bool presenterSpansMultipleCells)
			{
				return _Box.CreateCellPresenter(a, _Item, out presenterSpansMultipleCells);
			}
		}

		/// <summary>
		/// Content presenter for spanning templates. Both interface calls do nothing.
		/// </summary>
		class SimpleItemContentPresenter : ContentPresenter, IItemContentPresenter
		{
			public void InvalidateIfNeeded()
			{
			}

			public void PrepareForMeasure()
			{
			}
		}


		/// <summary>
		/// The template argument is not used; every item is shown as a grid row built from the
		/// columns.
		/// </summary>
		internal override IItemContentPresenter CreateItemContentPresenter(DataTemplate template, object item)
		{
			return new ItemRowContentControl(this, item);
		}

		/// <summary>
		/// Returns the tree node presenter a row created for one of its cells, or null when the
		/// item's content is not a grid row or has no such cell.
		/// </summary>
		protected static HyperTreeListBox.TreeNodeContentControl ExtractTreeNodeContentControl(HyperGridBoxItem item)
		{
			if (item.Content is ItemRowContentControl rowContent)
				return rowContent.ExtractTreeNodeContentControl();
			return null;
		}

		/// <summary>
		/// A column's spanning templates are tried first. The first rule that matches and yields a
		/// FrameworkElement becomes the cell and marks it as spanning. Otherwise the cell shows
		/// DisplayMemberBinding as text, or the item through CellTemplate. Either way its vertical
		/// alignment follows VerticalCellAlignment.
		/// </summary>
		protected virtual FrameworkElement CreateCellPresenter(HyperGridColumn a, object item, out bool presenterSpansMultipleCells)
		{
			presenterSpansMultipleCells = false;

			foreach (var rule in a.SpanningRowPresenterTemplates ?? new ConditionalDataTemplateCollection())
			{
				if (rule.IsMatch(item, this))
				{
					if (CreateCustomRowPresenter(item, rule) is FrameworkElement rc)
					{
						presenterSpansMultipleCells = true;
						return rc;
					}
				}
			}

			FrameworkElement control;
			if (a.DisplayMemberBinding != null)
			{
				var t = new TextBlock();
				t.SetBinding(TextBlock.TextProperty, a.DisplayMemberBinding);
				control = new ContentPresenter() { Content = t };
			}
			else
				control = new ContentPresenter() { Content = item, ContentTemplate = a.CellTemplate };

			control.SetBinding(FrameworkElement.VerticalAlignmentProperty, new Binding(nameof(VerticalCellAlignment)) { Source = this });
			return control;
		}

		private double[] CalculateColumnWidths(double[] columnWidths)
		{
			if (columnWidths.Length != _VisibleColumns.Length)
				return columnWidths;


			var result = (double[])columnWidths.Clone();

			//Handle MaxWidth
			for (int i = 0; i < _VisibleColumns.Length; i++)
			{
				if (!double.IsNaN(_VisibleColumns[i].MaxWidth))
					result[i] = Math.Min(result[i], _VisibleColumns[i].MaxWidth);
			}

			double totalPortions = 0;
			double remainingWidth = VisibleItemsAreaWidth - _HeaderPadding.Left - _HeaderPadding.Right;
			if (_VisibleColumns.Length > 1)
				remainingWidth -= (_VisibleColumns.Length - 1) * _VerticalGridLineThickness;

			for (int i = 0; i < _VisibleColumns.Length; i++)
			{
				var width = _VisibleColumns[i].Width;
				if (width.GridUnitType == GridUnitType.Pixel)
					result[i] = width.Value;
				if (width.GridUnitType == GridUnitType.Star)
					totalPortions += width.Value;
				else
					remainingWidth -= result[i];
			}


			// With no star columns, no space left, or an unbounded area, star columns keep their
			// capped desired width. When the space is shared, a 1* and a 2* column split 298 into
			// about 99.3 and 198.7. A column with IgnoreComputedMinimumWidth may end up narrower
			// than its content.
			if (totalPortions > 0 && remainingWidth > 0 && !double.IsInfinity(remainingWidth))
			{
				for (int i = 0; i < _VisibleColumns.Length; i++)
				{
					var width = _VisibleColumns[i].Width;
					if (width.GridUnitType == GridUnitType.Star)
					{
						if (_VisibleColumns[i].IgnoreComputedMinimumWidth)
							result[i] = width.Value / totalPortions * remainingWidth;
						else
							result[i] = Math.Max(width.Value / totalPortions * remainingWidth, columnWidths[i]);
					}
				}
			}

			for (int i = 0; i < result.Length; i++)
				_VisibleColumns[i].ActualWidth = result[i];

			return result;
		}

		/// <summary>
		/// Each pass gets a new context for the current visible columns. The header is prepared,
		/// measured with unbounded space and added as the first row, so its desired widths take
		/// part in sizing the columns.
		/// </summary>
		protected override HyperListBox.ISharedLayoutContext CreateSharedLayoutContext(int layoutGeneration)
		{
			var context = new SharedLayoutContext(layoutGeneration, this, _HorizontalGridLineThickness);

			_Header.PrepareForMeasure();
			_Header.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			context.AddRow(_Header);

			return context;
		}

		private IItemContentPresenter CreateCustomRowPresenter(object item, DataTemplate template)
		{
			return new SimpleItemContentPresenter() { Content = item, ContentTemplate = template };
		}


		/// <summary>
		/// Layout reads _HeaderPadding and the cached thickness and padding fields, so each
		/// relevant change is copied here. Horizontally the header padding adds Padding, ItemMargin
		/// and ItemPadding. Vertically it adds ItemMargin, ItemPadding and VerticalHeaderPadding
		/// but not the control's own top and bottom padding. Thickness and brush changes rebuild
		/// the overlay pens, and a new DataContext is passed to every column.
		/// </summary>
		protected override void OnPropertyChanged(PortablePropertyChangedEventArgs e)
		{
			if (e.DPChanged(Control.PaddingProperty) || e.DPChanged(HyperListBox.ItemMarginProperty) || e.DPChanged(HyperListBox.ItemPaddingProperty) || e.DPChanged(VerticalHeaderPaddingProperty))
			{
				var p = Padding;
				var im = ItemMargin;
				var ip = ItemPadding;
				var vp = VerticalHeaderPadding;

				_HeaderPadding = new Thickness(p.Left + im.Left + ip.Left, im.Top + ip.Top + vp, p.Right + im.Right + ip.Right, im.Bottom + ip.Bottom + vp);
				_Header.InvalidateMeasure();
			}
			else
			{
				if (e.DPChanged(CellPaddingProperty) && e.NewValue is Thickness ho)
					_CellPadding = ho;
				else if (e.DPChanged(HorizontalGridLineThicknessProperty) && e.NewValue is double h1)
				{
					_HorizontalGridLineThickness = h1;
					_GridLinesOverlay.RebuildPens();
				}
				else if (e.DPChanged(VerticalGridLineThicknessProperty) && e.NewValue is double h2)
				{
					_VerticalGridLineThickness = h2;
					_GridLinesOverlay.RebuildPens();
				}
				else if (e.DPChanged(GridLineBrushProperty) || e.DPChanged(HeaderGridLineBrushProperty) || e.DPChanged(VerticalGridLineBrushProperty))
					_GridLinesOverlay.RebuildPens();
				else if (e.DPChanged(DataContextProperty))
				{
					foreach (var c in Columns)
						c.ApplyDataContext(this, e.NewValue);
				}
			}
			base.OnPropertyChanged(e);
		}

		/// <summary>
		/// Column layout shared by all rows in one pass. Stage starts at ComputingHeights, the
		/// enum's default value. ComputeFinalRowWidthFromAllRows moves it through ComputingWidths
		/// to ReMeasuringCells. Complete notifies rows and then sets Completed, and only then do
		/// rows arrange their cells.
		/// </summary>
		class SharedLayoutContext : HyperListBox.ISharedLayoutContext
		{
			int _LayoutGeneration;
			readonly HyperGridBox _Box;
			readonly double _InterRowSpacing;
			readonly ColumnContext[] _ColumnContexts;

			List<GridRowContentBase> _AllRows = new List<GridRowContentBase>();
			bool _HasOverrun;

			public SharedLayoutStage Stage { get; private set; }

			public bool Completed => Stage == SharedLayoutStage.Completed;

			public double? TotalRowWidth { get; private set; }

			public double InterRowSpacing => _InterRowSpacing;

			public SharedLayoutContext(int layoutGeneration, HyperGridBox box, double interRowSpacing)
			{
				_LayoutGeneration = layoutGeneration;
				_Box = box;
				_InterRowSpacing = interRowSpacing;
				_ColumnContexts = box._VisibleColumns.ArraySelect(a => new ColumnContext(a));
			}

			/// <summary>
			/// Only grid rows are kept. Each row is told about this context so it can read column
			/// bounds from it.
			/// </summary>
			public void AddRow(object row)
			{
				if (row is GridRowContentBase gr)
				{
					_AllRows.Add(gr);
					gr.OnAddedToConstructedLayout(this);
				}
			}

			/// <summary>
			/// Example: widths 100, 80 and 298, header padding 10+10 and two lines of thickness 1
			/// give a total of 478 + 20 + 2 = 500. Setting ReMeasuringCells before returning makes
			/// the rows' next measure use the fixed column widths.
			/// </summary>
			public double ComputeFinalRowWidthFromAllRows()
			{
				Stage = SharedLayoutStage.ComputingWidths;
				RecalculateColumnWidths();

				var finalWidth = _ColumnContexts.Sum(a => a.Width) + _Box._HeaderPadding.Left + _Box._HeaderPadding.Right;
				if (_ColumnContexts.Length > 0)
					finalWidth += (_ColumnContexts.Length - 1) * _Box._VerticalGridLineThickness;

				TotalRowWidth = finalWidth;
				Stage = SharedLayoutStage.ReMeasuringCells;
				return finalWidth;
			}

			/// <summary>
			/// Rows are notified before Stage becomes Completed.
			/// </summary>
			public void Complete()
			{
				foreach (var c in _AllRows)
					c.OnLayoutPassCompleted(this, TotalRowWidth.GetValueOrDefault());
				Stage = SharedLayoutStage.Completed;
			}

			private bool RecalculateColumnWidths()
			{
				var padding = 0d;
				var maxColumnWidths = new double[_ColumnContexts.Length];
				bool changed = false;

				foreach (var r in _AllRows)
				{
					var cw = r.DesiredColumnWidths;
					if (cw?.Length == _ColumnContexts.Length)
					{
						for (int i = 0; i < _ColumnContexts.Length; i++)
							maxColumnWidths[i] = Math.Max(maxColumnWidths[i], cw[i]);
					}
				}

				var result = _Box.CalculateColumnWidths(maxColumnWidths);

				for (int i = 0; i < _ColumnContexts.Length; i++)
				{
					if (_ColumnContexts[i].Width != result[i])
						changed = true;

					var padded = result[i];

					_ColumnContexts[i].Offset = padding;
					_ColumnContexts[i].Width = padded;

					// Each offset is the sum of the earlier widths plus one vertical grid line
					// thickness per earlier column, as in the final width.
					padding += _ColumnContexts[i].Width + _Box._VerticalGridLineThickness;
				}

				return changed;
			}

			struct ColumnContext
			{
				public readonly HyperGridColumn Column;
				public double Offset;
				public double Width;
				public double Right => Offset + Width;

				public ColumnContext(HyperGridColumn column) : this()
				{
					Column = column;
				}
			}

			/// <summary>
			/// A column index out of range returns default bounds with zero start and width.
			/// </summary>
			internal ColumnBounds GetColumnBounds(int column)
			{
				if (column < 0 || column >= _ColumnContexts.Length)
					return default;
				var cc = _ColumnContexts[column];
				return new ColumnBounds(cc.Offset, cc.Width);
			}

			internal void OnOverrunDetected()
			{
				_HasOverrun = true;
			}

			public bool IsStale { get; private set; }

			public int ColumnCount => _ColumnContexts.Length;

			public void MarkStale()
			{
				IsStale = true;
			}

			/// <summary>
			/// One line per column start, flagged when that column lies under a span. The overlay
			/// skips the first entry, since column 0 needs no line on its left.
			/// </summary>
			public IEnumerable<VerticalLine> ColumnStartGridLines => _ColumnContexts.Select(a => new VerticalLine(a.Offset, a.Column.BreakForSpanningCells));

			public enum SharedLayoutStage
			{
				ComputingHeights,
				ComputingWidths,
				ReMeasuringCells,
				Completed
			}

			public record struct ColumnBounds(double Start, double Width);
			public record struct VerticalLine(double X, bool BreakForSpans)
			{
				public VerticalLine WithXOffset(double deltaX)
				{
					return new VerticalLine(X + deltaX, BreakForSpans);
				}
			}
		}

		private readonly HeaderRowContentControl _Header;
		private readonly GridLinesOverlay _GridLinesOverlay;
		Thickness _HeaderPadding;
		Thickness _CellPadding;
		double _HorizontalGridLineThickness;
		double _VerticalGridLineThickness;

		/// <summary>
		/// After items are arranged, the overlay gets the pass's rows and columns. Its X origin is
		/// the header's left padding minus the horizontal scroll offset, and its Y origin starts
		/// below the header.
		/// </summary>
		protected override void OnItemsArranged(ItemsArea.LayoutPassSummary summary, double xOffset, ISharedLayoutContext ctx)
		{
			base.OnItemsArranged(summary, xOffset, ctx);
			if (ctx is SharedLayoutContext slc)
				_GridLinesOverlay.ProcessLayoutPass(summary, slc, _HeaderPadding.Left - xOffset, _Header.ActualHeight);
		}

		/// <summary>
		/// The overlay covers the whole control and is redrawn after every arrange.
		/// </summary>
		protected override void ArrangeOverlays(Rect itemsRect, Size totalSize)
		{
			_GridLinesOverlay.Arrange(new Rect(0, 0, totalSize.Width, totalSize.Height));
			_GridLinesOverlay.InvalidateVisual();
			base.ArrangeOverlays(itemsRect, totalSize);
		}

		/// <summary>
		/// Draws grid lines above the rows without taking input and clipped to its bounds. Line
		/// positions come from ProcessLayoutPass, and pens come from RebuildPens. Null pens or null
		/// arrays draw nothing.
		/// </summary>
		class GridLinesOverlay : PortableSimpleControl
		{
			private readonly HyperGridBox _Box;
			double[] _HorizontalLines;
			SharedLayoutContext.VerticalLine[] _VerticalLines;
			ExcludedVerticalRange[] _ExcludedVerticalRanges;
			double _HeaderHeight;

			public GridLinesOverlay(HyperGridBox box)
			{
				IsHitTestVisible = false;
				ClipToBounds = true;
				_Box = box;
			}

			Pen _Pen, _HeaderPen, _HorizontalPen;

			/// <summary>
			/// Vertical lines outside the visible width are skipped. Each line is drawn with the
			/// header pen down to the header's height and with the body pen below it. A line
			/// flagged for spans skips every excluded range. Example: header 24, ranges 100–140 and
			/// 200–220, height 300 give segments 24–100, 140–200 and 220–300. Horizontal lines are
			/// drawn only between the header bottom and the full height.
			/// </summary>
			protected override void OnRender(DrawingContext drawingContext)
			{
				base.OnRender(drawingContext);
				double totalHeight = ActualHeight;
				double totalWidth = ActualWidth;
				if (_VerticalLines != null)
				{
					foreach (var line in _VerticalLines)
					{
						double v = line.X;
						if (v < 0 || v > totalWidth)
							continue;

						if (_HeaderHeight > 0 && _HeaderPen != null)
							drawingContext.DrawLine(_HeaderPen, new Point(v, 0), new Point(v, _HeaderHeight));

						if (_Pen != null)
						{
							double lastBlockEnd = _HeaderHeight;
							if (line.BreakForSpans && _ExcludedVerticalRanges != null)
							{
								foreach (var range in _ExcludedVerticalRanges)
								{
									if (range.StartY > lastBlockEnd)
										drawingContext.DrawLine(_Pen, new Point(v, lastBlockEnd), new Point(v, Math.Min(totalHeight, range.StartY)));
									lastBlockEnd = Math.Max(lastBlockEnd, range.EndY);
								}
							}
							if (lastBlockEnd < totalHeight)
								drawingContext.DrawLine(_Pen, new Point(v, lastBlockEnd), new Point(v, totalHeight));
						}
					}
				}

				if (_HorizontalLines != null && _HorizontalPen != null)
				{
					foreach (var h in _HorizontalLines)
					{
						if (h >= _HeaderHeight && h <= totalHeight)
							drawingContext.DrawLine(_HorizontalPen, new Point(0, h), new Point(totalWidth, h));
					}
				}
			}



			/// <summary>
			/// Vertical lines come from the column starts, shifted by xOffset plus half a thickness
			/// plus 1. Each horizontal line sits at a presented item's bottom plus 1, the header
			/// height, the box's top padding and half the horizontal thickness. With
			/// HideBottomGridLine, the last one is dropped. A zero thickness leaves that array
			/// null. The overlay redraws only when some array or the header height has changed.
			/// </summary>
			internal void ProcessLayoutPass(ItemsArea.LayoutPassSummary ctx, SharedLayoutContext gridLayoutContext, double xOffset, double headerHeight)
			{
				double thickness = _Box._VerticalGridLineThickness;
				double hThickness = _Box._HorizontalGridLineThickness;
				double[] hLines = null;
				SharedLayoutContext.VerticalLine[] vLines = null;
				ExcludedVerticalRange[] excludedRanges = null;

				double yOffset = _Box.Padding.Top;

				if (thickness > 0)
					vLines = gridLayoutContext.ColumnStartGridLines.Skip(1).ArraySelect(a => a.WithXOffset(xOffset + (thickness / 2) + 1));
				if (hThickness > 0)
				{
					hLines = ctx.PresentedItems.EnsureNotNull().ArraySelect(a => a.ItemBounds.Bottom + 1 + headerHeight + yOffset + hThickness / 2);
					if (_Box.HideBottomGridLine && hLines.Length > 0)
						Array.Resize(ref hLines, hLines.Length - 1);
				}

				if (ctx.PresentedItems != null)
				{
					var builder = new ExcludedVerticalRangeBuilder();
					foreach (var i in ctx.PresentedItems)
						builder.ProcessRow(i.Content, i.ItemBounds.Top + headerHeight + yOffset, i.ItemBounds.Bottom + headerHeight + yOffset);
					excludedRanges = builder.GetRanges();
				}

				if (!EnumerableExtensions.ArrayEquals(vLines, _VerticalLines, null) || !EnumerableExtensions.ArrayEquals(hLines, _HorizontalLines, null) || !EnumerableExtensions.ArrayEquals(excludedRanges, _ExcludedVerticalRanges, null) || _HeaderHeight != headerHeight)
				{
					_VerticalLines = vLines;
					_HorizontalLines = hLines;
					_ExcludedVerticalRanges = excludedRanges;
					_HeaderHeight = headerHeight;
					InvalidateVisual();
				}
			}

			/// <summary>
			/// A zero thickness clears the matching pens, which turns those lines off. The vertical
			/// body pen uses VerticalGridLineBrush, or GridLineBrush when that is null. Header
			/// vertical lines use HeaderGridLineBrush.
			/// </summary>
			internal void RebuildPens()
			{
				var box = (HyperGridBox)Parent;
				if (box._VerticalGridLineThickness > 0)
				{
					_Pen = new Pen(box.VerticalGridLineBrush ?? box.GridLineBrush, box._VerticalGridLineThickness);
					_HeaderPen = new Pen(box.HeaderGridLineBrush, box._VerticalGridLineThickness);
				}
				else
					_Pen = _HeaderPen = null;

				if (box._HorizontalGridLineThickness > 0)
					_HorizontalPen = new Pen(box.GridLineBrush, box._HorizontalGridLineThickness);
				else
					_HorizontalPen = null;

			}

			public record struct ExcludedVerticalRange(double StartY, double EndY);

			/// <summary>
			/// Merges runs of adjacent rows that hold spanning cells into single vertical ranges.
			/// Example: spanning rows at 100–120 and 120–140 followed by a plain row give one
			/// range, 100–140. Rows that are not item rows end a run.
			/// </summary>
			class ExcludedVerticalRangeBuilder
			{
				double? _CurrentStart;
				double _CurrentEnd;

				public void ProcessRow(object rcc, double top, double bottom)
				{
					if ((rcc as ItemRowContentControl)?.HasSpanningCells == true)
					{
						if (!_CurrentStart.HasValue)
							_CurrentStart = top;
						_CurrentEnd = bottom;
					}
					else
						Flush();
				}

				private void Flush()
				{
					if (_CurrentStart != null)
						_Ranges.Add(new ExcludedVerticalRange(_CurrentStart.Value, _CurrentEnd));
					_CurrentStart = null;
				}

				/// <summary>
				/// Closes any open run first. An empty result is returned as null, the same value
				/// used when no rows were presented.
				/// </summary>
				public ExcludedVerticalRange[] GetRanges()
				{
					Flush();
					if (_Ranges.Count == 0)
						return null;
					return _Ranges.ToArray();
				}

				private readonly List<ExcludedVerticalRange> _Ranges = new List<ExcludedVerticalRange>();
			}
		}

		public static object GetUpdateLayoutOnChange(DependencyObject obj)
		{
			return obj.GetValue(UpdateLayoutOnChangeProperty);
		}

		public static void SetUpdateLayoutOnChange(DependencyObject obj, object value)
		{
			obj.SetValue(UpdateLayoutOnChangeProperty, value);
		}

		/// <summary>
		/// A change in this attached value on a FrameworkElement passes the element to
		/// RequestLayoutPassIfContains. Other dependency objects are ignored.
		/// </summary>
		public static readonly DependencyProperty UpdateLayoutOnChangeProperty =
			DependencyProperty.RegisterAttached("UpdateLayoutOnChange", typeof(object), typeof(HyperGridBox), new PropertyMetadata(null, OnUpdateLayoutOnChangeChanged));

		private static void OnUpdateLayoutOnChangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is FrameworkElement fe)
				RequestLayoutPassIfContains(fe);
		}
	}
}
