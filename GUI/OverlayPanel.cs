/*
 * Places adornment controls over the editor for inline layout elements whose presenter is an
 * IRemovableAdornment. TryAttach adds the presenter's control as a child, or holds the element as
 * pending when there is no control yet. Accepts records the bounds offered for a known control and
 * schedules an arrange, which positions each control that has bounds. SetWrapIndex removes entries
 * and pending elements not laid out in the given generation and tells their presenters they were
 * removed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Dravidor.GUI.Portable.Abstractions;

internal class OverlayPanel : PortableSimpleControlWithChildren, IInlineLayoutHost, LayoutDestination, IRectHitFilter
{
	/// <summary>
	/// Set by Accepts and cleared by ArrangeOverride, so many Accepts calls between arranges
	/// trigger only one InvalidateArrange.
	/// </summary>
	private bool _ArrangePending;
	private Dictionary<UIElement, OverlayEntry> _Entries = new Dictionary<UIElement, OverlayEntry>();
	private HashSet<IInlineElementLayout> _PendingElements = new HashSet<IInlineElementLayout>();

	public OverlayPanel()
	{
	}

	public bool Accepts(UIElement element, Rect bounds)
	{
		OverlayEntry entry;
		// Bounds for an unknown control are dropped, yet true is still returned and an arrange is
		// still requested.
		if (_Entries.TryGetValue(element, out entry))
			entry.Bounds = bounds;

		if (!_ArrangePending)
		{
			_ArrangePending = true;
			InvalidateArrange();
		}
		return true;
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		foreach (var entry in _Entries.Values)
		{
			if (entry.Bounds.HasValue)
				entry.Control.Arrange(entry.Bounds.Value);
		}
		_ArrangePending = false;
		return finalSize;
	}

	public bool TryAttach(IInlineElementLayout element)
	{
		var adornment = element.Presenter as IRemovableAdornment;
		if (adornment == null)
			return false;

		UIElement control = adornment.Control;
		if (control != null)
		{
			_Entries[control] = new OverlayEntry(element, adornment, control);
			Children.Add(adornment.Control);
		}
		else
			_PendingElements.Add(element);
		return true;
	}

	public void SetWrapIndex(int? generation)
	{
		// Iterates over a copy because entries are removed inside the loop; the pending loop below
		// does the same.
		foreach (var pair in _Entries.ToArray())
		{
			if (pair.Value.Element.LastLayoutGeneration != generation)
			{
				Children.Remove(pair.Value.Control);
				pair.Value.Element.DetachFromElement();
				_Entries.Remove(pair.Key);
				pair.Value.Presenter.OnRemovedFromEditor();
			}
		}

		foreach (var element in _PendingElements.ToArray())
		{
			if (element.LastLayoutGeneration != generation)
			{
				(element.Presenter as IRemovableAdornment)?.OnRemovedFromEditor();
				_PendingElements.Remove(element);
			}
		}
	}

	private class OverlayEntry
	{
		public IInlineElementLayout Element;
		public IRemovableAdornment Presenter;
		public UIElement Control;
		public Rect? Bounds;

		public OverlayEntry(IInlineElementLayout element, IRemovableAdornment presenter, UIElement control)
		{
			Element = element;
			Presenter = presenter;
			Control = control;
		}
	}
}
