/*
 * Detects drags that start on list items. Preview mouse-down records the item's DataContext and
 * the pointer position. Preview mouse-move with the left button held waits until the pointer has
 * moved far enough, then raises DragStarted so handlers can supply data, and starts a drag with
 * that data. Dispose detaches both handlers.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Abstractions;

public class DragStarter : IDisposable
{
	private readonly FrameworkElement _owner;
	private object _draggedItem;
	private Point _startPoint;
	private MouseButtonEventArgs _originalArgs;
	public event EventHandler<DragStartedEventArgs> DragStarted;
	/// <summary>
	/// The distance is compared squared: the threshold is 5 × 5 = 25, so a move of (3, 4) just
	/// reaches it.
	/// </summary>
	private const int MinimumDragDistance = 5;

	public DragStarter(FrameworkElement sourceControl)
	{
		_owner = sourceControl;
		_owner.PreviewMouseDown += ControlMouseDown;
		_owner.PreviewMouseMove += OnOwnerPreviewMouseMove;
	}

	void OnOwnerPreviewMouseMove(object sender, MouseEventArgs e)
	{
		try
		{
			if (_draggedItem != null && WpfExtensions.IsLeftButtonDown(e, _owner))
			{
				if (WpfTreeHelper.SquaredDistance(_startPoint, e.GetPosition(_owner)) >= MinimumDragDistance * MinimumDragDistance)
				{
					var ded = new DragStartedEventArgs(_draggedItem);

					// Clearing the item first means one press starts at most one drag; later moves
					// are ignored until the next mouse-down.
					_draggedItem = null;

					if (DragStarted != null)
						DragStarted(_owner, ded);

					// If no handler filled in Data, no drag operation starts.
					if (ded.Data != null)
						DragDropHelpers.StartDragOperation(_owner, _originalArgs, ded.Data, ded.Effects, ded.DataType);
				}
			}
			else
				_draggedItem = null;
		}
		catch
		{
			// Any exception abandons the pending drag.
			_draggedItem = null;
		}
	}

	void ControlMouseDown(object sender, MouseButtonEventArgs e)
	{
		// Walks up from the clicked element to the first ContentControl that is a ListBoxItem or
		// HyperGridBoxItem; its DataContext becomes the drag candidate.
		var cli = PortableSimpleControl.WalkParentChain(e.OriginalSource as FrameworkElement, true).OfType<ContentControl>().FirstOrDefault(a => a is ListBoxItem || a is HyperGridBoxItem);

		if (cli != null)
		{
			_startPoint = e.GetPosition(_owner);
			_draggedItem = cli.DataContext;
			// The original mouse-down args are kept and handed to the drag operation when it
			// starts.
			_originalArgs = e;
		}
		else
			_draggedItem = null;
	}

	public void Dispose()
	{
		_owner.PreviewMouseDown -= ControlMouseDown;
		_owner.PreviewMouseMove -= OnOwnerPreviewMouseMove;
	}
}

/// <summary>
/// Carries the pressed item as Source; DragStarted handlers set Data, DataType and Effects, and a
/// null Data cancels the drag.
/// </summary>
public class DragStartedEventArgs : EventArgs
{
	public readonly object Source;
	public DragStartedEventArgs(object sourceItem)
	{
		Source = sourceItem;
	}

	Type _dragType;
	object _dragData;
	/// <summary>
	/// Type of the dragged data (required)
	/// </summary>
	public Type DataType { get { return _dragType; } set { _dragType = value; } }
	/// <summary>
	/// The content that will be dragged
	/// </summary>
	public object Data { get { return _dragData; } set { _dragData = value; } }

	DragDropEffects _allowedEffects = DragDropEffects.Link;
	/// <summary>
	/// Drag drop effects.
	/// </summary>
	public DragDropEffects Effects { get { return _allowedEffects; } set { _allowedEffects = value; } }

	/// <summary>
	/// Set the data to drag
	/// </summary>
	/// <typeparam name="T">type of the data</typeparam>
	/// <param name="data">the data itself</param>
	/// <param name="effects">Drag drop effects.</param>
	public void SetData<T>(T data, DragDropEffects effects)
	{
		// DataType comes from the compile-time T, not the runtime type: SetData<object>(list, …)
		// records typeof(object).
		Data = data;
		DataType = typeof(T);
		Effects = effects;
	}
}
