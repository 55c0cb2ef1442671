/*
 * Shows a flattened tree as the rows of a grid-view ListView and reports clicks on column headers.
 * GridTreeView binds its items and selection to the Tree property's LinearNodeCollection and
 * SelectedNode. It keeps the selected row scrolled into view and turns header clicks into
 * HeaderClicked events that carry a ColumnHeaderClickedEventArgs. That args class can also be
 * built from a HyperGridColumn, and only that constructor fills SortKey.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using MeldeTia.Trees.Presentable;

using Dravidor.GUI.Portable.Controls.HyperGrid;

public class ColumnHeaderClickedEventArgs : EventArgs
{
    public readonly int ColumnIndex;
    public readonly CommonColumnSortKey SortKey;
    public readonly string HeaderText;
    public readonly string ColumnName;

    public ColumnHeaderClickedEventArgs(GridViewColumnHeader header, int index)
    {
        ColumnIndex = index;
        // ColumnName is the path of the column's DisplayMemberBinding when that is a Binding, and
        // null otherwise; SortKey keeps its default for plain grid headers.
        ColumnName = (header?.Column?.DisplayMemberBinding as Binding)?.Path?.Path;
        HeaderText = header?.Content?.ToString();
    }
    public ColumnHeaderClickedEventArgs(HyperGridColumn header, int index)
    {
        ColumnIndex = index;
        SortKey = header.CommonSortKey;
        HeaderText = header.Header?.ToString();
        ColumnName = (header?.DisplayMemberBinding as Binding)?.Path?.Path;
    }
}

namespace Dravidor.GUI.Portable.Controls.Trees
{
    /// <summary>
    /// Columns written inside the element in XAML go straight into the inner GridView.
    /// </summary>
    [ContentProperty(nameof(Columns))]
    public class GridTreeView : ListView
    {
        public bool AutoScrollSelectionIntoView { get; set; } = true;
        public static readonly TypedProperty<ITreeNode3> TreeProperty = DependencyPropertyFactory<ITreeNode3>.RegisterFrameworkProperty<GridTreeView>("Tree", null, PropertyOptions.None);
        public static readonly TypedProperty<Style> ColumnHeaderContainerStyleProperty = DependencyPropertyFactory<Style>.RegisterFrameworkProperty<GridTreeView>("ColumnHeaderContainerStyle", null, PropertyOptions.None);

        readonly GridView _GridView;
        public GridTreeView()
        {
            View = _GridView = new GridView();
            // Both bindings are relative to the control itself, so replacing Tree rebinds the
            // items and the selection.
            SetBinding(ItemsSourceProperty, new Binding("Tree.LinearNodeCollection") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
            SetBinding(SelectedItemProperty, new Binding("Tree.SelectedNode") { RelativeSource = new RelativeSource(RelativeSourceMode.Self) });
            // Every button click that bubbles up through the list reaches this handler, and the
            // handler keeps only column headers.
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ColumnHeader_Click));
        }

        private void ColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is GridViewColumnHeader header)
            {
                // A header whose column is not in Columns gives -1; for example, the filler header
                // to the right of the last column has no column.
                int index = Columns.IndexOf(header.Column);
                HeaderClicked?.Invoke(this, new ColumnHeaderClickedEventArgs(header, index));
            }
        }

        public event EventHandler<ColumnHeaderClickedEventArgs> HeaderClicked;

        public ITreeNode3 Tree { get => TreeProperty.GetValue(this); set => TreeProperty.SetValue(this, value); }

        public GridViewColumnCollection Columns => _GridView.Columns;

        public Style ColumnHeaderContainerStyle
        {
            get => ColumnHeaderContainerStyleProperty.GetValue(this);
            set => ColumnHeaderContainerStyleProperty.SetValue(this, value);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (ColumnHeaderContainerStyleProperty.IsProperty(e.Property))
                _GridView.ColumnHeaderContainerStyle = ColumnHeaderContainerStyle;
            else if (e.Property == ItemsSourceProperty)
            {
                try
                {
                    // A new item source scrolls to the selection even when
                    // AutoScrollSelectionIntoView is off, and failures from ScrollIntoView are
                    // ignored.
                    var newSelection = SelectedItem;
                    ScrollIntoView(newSelection);
                }
                catch { }
            }
            else if (AutoScrollSelectionIntoView && (e.Property == SelectedItemProperty || e.Property == IsVisibleProperty) && IsVisible)
                try
                {
                    // Selection and visibility changes scroll only while the control is visible,
                    // so becoming visible catches up on a selection made while it was hidden.
                    var si = SelectedItem;
                    ScrollIntoView(si);
                }
                catch (Exception) { }
        }
    }
}
