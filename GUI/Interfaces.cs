/*
 * Event-argument and value types shared by the grid code: item, argument and drag event data, the
 * GridEventArgs hierarchy that SelectionModel raises, the scroll and viewport records used in its
 * snapshot math, and navigation targets. All fields are read-only except
 * ArgumentsEventArgs.Arguments.
 */
using System;
using System.Windows;
using MeldeTia.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Controls.HyperGrid;

public class HyperGridItemEventArgs : EventArgs
{
    public readonly HyperGridBoxItem Item;
    public readonly ClickedButtonAction Context;
    public HyperGridItemEventArgs(HyperGridBoxItem item, ClickedButtonAction context)
    {
        Item = item;
        Context = context;
    }
}

public class ArgumentsEventArgs : EventArgs
{
    public object[] Arguments;
    public ArgumentsEventArgs(object[] arguments)
    {
        Arguments = arguments;
    }
}

/// <summary>
/// Pairs raw WPF drag data with the grid item under the drag and offers typed access to both.
/// </summary>
public class DragItemEventArgs : EventArgs
{
    readonly DragEventArgs _d;
    readonly HyperGridBoxItem _item;
    public DragItemEventArgs(DragEventArgs e, HyperGridBoxItem item)
    {
        _d = e;
        _item = item;
    }
    public DragEventArgs DragArgs => _d;
    public HyperGridBoxItem Item => _item;

    /// <summary>
    /// Reads the dropped payload as T through DragDropHelpers.
    /// </summary>
    public T GetDragContext<T>() where T : class => DragDropHelpers.GetDroppedData<T>(DragArgs);
    /// <summary>
    /// Returns null when there is no item or its DataContext is not a T.
    /// </summary>
    public T GetDataContext<T>() where T : class => _item?.DataContext as T;
}

/// <summary>
/// Base for events raised by SelectionModel.Changed; subclasses are nested here.
/// </summary>
public abstract class GridEventArgs : EventArgs
{
    protected GridEventArgs()
    {
    }

    public class ItemsSourceChangedEventArgs : GridEventArgs
    {
        public ItemsSourceChangedEventArgs()
        {
        }
    }

    public abstract class ItemEventArgs : GridEventArgs
    {
        public readonly object Item;
        /// <summary>
        /// Implementations return a scope that keeps following the item; SelectionModel's version
        /// registers a tracker with the model.
        /// </summary>
        public abstract ISuspendScope CreateTracker();
        protected ItemEventArgs(object item)
        {
            Item = item;
        }
    }
}

/// <summary>
/// Result of SelectionModel.CreateSnapshot: first row index, remaining count, offset in rows and
/// whether more items follow.
/// </summary>
public struct ScrollSlice
{
    public readonly double Index;
    public readonly double Remaining;
    public readonly double Offset;
    public readonly bool IsLeading;
    public readonly bool HasMore;
    public ScrollSlice(double index, double remaining, double offset, bool isLeading, bool hasMore)
    {
        Index = index;
        Remaining = remaining;
        Offset = offset;
        IsLeading = isLeading;
        HasMore = hasMore;
    }
}

[Flag]
public struct ViewportRange
{
    public readonly ILayoutElementSource StartItem;
    public readonly ILayoutElementSource EndItem;
    public readonly int ItemsPerLine;
    public readonly double ExtentSize;
    public readonly double ViewportOffset;
    /// <summary>
    /// Input to SelectionModel.CreateSnapshot: the visible start and end items, items per line,
    /// extent size and viewport offset.
    /// </summary>
    public ViewportRange(ILayoutElementSource startItem, ILayoutElementSource endItem, int itemsPerLine, double extentSize, double viewportOffset)
    {
        StartItem = startItem;
        EndItem = endItem;
        ItemsPerLine = itemsPerLine;
        ExtentSize = extentSize;
        ViewportOffset = viewportOffset;
    }
}

/// <summary>
/// Either an edge or a possibly fractional index. SelectionModel.GetItem maps the Left edge to the
/// first item, any other edge to the last, and rounds an index.
/// </summary>
public abstract class NavigationTarget
{
    protected NavigationTarget()
    {
    }

    public sealed class EdgeTarget : NavigationTarget
    {
        public readonly Side Edge;
        public EdgeTarget(Side edge)
        {
            Edge = edge;
        }
    }

    public sealed class IndexTarget : NavigationTarget
    {
        public readonly double Index;
        public IndexTarget(double index)
        {
            Index = index;
        }
    }
}
