/*
 * Adapts any WPF UIElement to the line layout element contract: measuring defers to WPF Measure
 * and DesiredSize, and arranging passes the control to ArrangeSlot.ApplyLayout with the layer's
 * fixed destination.
 */
using System.Windows;
using Dravidor.GUI.Portable.Abstractions;

public class ElementLayer<T> : ILineLayoutElement, IRemovableAdornment where T : UIElement
{
	private T control;
	private readonly LayoutMode _layoutKind;
	private readonly LayoutDestination _destination;

	public ElementLayer(LayoutDestination destination, T control, LayoutMode layoutKind = LayoutMode.Unset)
	{
		_destination = destination;
		this.control = control;
		_layoutKind = layoutKind;
	}

	public UIElement Control { get { return control; } }

	public LayoutMode LayoutKind { get { return _layoutKind; } }

	public LayoutDestination Destination { get { return _destination; } }

	public void ArrangeOnLayer(ILineRenderContext layout, ArrangeSlot arrangeParameters)
	{
		arrangeParameters.ApplyLayout(control, Destination);
	}

	public System.Windows.Size Measure(System.Windows.Size availableSizeForLayer)
	{
		control.Measure(availableSizeForLayer);
		return control.DesiredSize;
	}

	/// <summary>
	/// Nothing is released here; the wrapped control is left as it is.
	/// </summary>
	public void OnRemovedFromEditor()
	{
	}
}
