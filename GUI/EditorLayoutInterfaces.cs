/*
 * Declares contracts for editor layout and rendering. A render context supplies selection,
 * auto-scroll delta, theme, overrides and token-type brushes; line layout elements measure
 * themselves against an available size and arrange on a layer through a line render context;
 * builders wrap a base element into a line-related one. Smaller contracts start completion
 * sessions, invalidate layout, own a layer and place inline text lines.
 */
using System;
using System.Windows;
using System.Windows.Media;

public interface IInlineTextLine
{
	IEditorLine Line { get; }
	Rect InlineRectangleRelativeToTextArea { get; }
}

public interface ICompletionSessionStarter
{
	/// <summary>
	/// The position is passed by ref, so a starter can move it; a returned source represents the
	/// started session.
	/// </summary>
	IAutoCompleteSource TryStartCompletionSession(IPathServiceLocator locator, string text, ref int position, char typedChar);
}

public interface IEditorLayoutInvalidator
{
	void InvalidateEditorLayout();
}

public interface IEditorRenderContext
{
	TextRange SelectionRange { get; }
	int AutoScrollDelta { get; }
	Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorTheme Theme { get; }
	ThemeOverrideSet ThemeOverrides { get; }
	IOutlineCursor View { get; }
	bool HasLineLinkedOverlay { get; }
	Brush TryGetBrushForTokenType(IPresentable tokenType);
}

public interface ILayerOwner
{
	AppHost Layer { get; }
}

public interface ILineLayoutElement
{
	LayoutMode LayoutKind { get; }
	LayoutDestination Destination { get; }
	Size Measure(Size availableSize);
	void ArrangeOnLayer(ILineRenderContext context, ArrangeSlot slot);
}

public interface ILayoutNodeWithDestination : IEdgeDockedControl
{
	ILayoutPassProvider HostElement { get; }
	LayoutDestination Target { get; }
}

/// <summary>
/// Value type carrying only a background brush override for the render context.
/// </summary>
public struct ThemeOverrideSet
{
	public Brush Background;
}

public interface ILineLayoutBuilder : IDisposable
{
	ILineLayoutElement CreateLineRelatedElement(ILineRenderContext context, ILineLayoutElement baseElement);
	ExpansionState Pass { get; }
}
