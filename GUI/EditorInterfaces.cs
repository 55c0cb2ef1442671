/*
 * Contracts for the editor's docked controls, scroll marks, layout passes and inline element
 * layout. An edge-docked control names a control, the edge it sits on and an Order, and the
 * scroll-bar adorners and positioned adornments build on that. A layout pass starts with
 * ILayoutPassProvider.BeginLayoutPass, which returns a line-layout builder, and
 * ILayoutPassListener receives the IRenderedDocument a finished pass produced. The internal
 * interfaces describe inline element layouts and the hosts they attach to.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

public interface IEdgeDockedControl
{
	FrameworkElement Control { get; }
	Dravidor.GUI.Portable.AdvancedEditor.PortableDirection Edge { get; }
	int Order { get; }
}

public interface IScrollBarAdorner : IEdgeDockedControl
{
	Dravidor.GUI.Portable.AdvancedEditor.AdvancedScrollBar ScrollBar { get; }
	bool ShouldShow { set; }
}

public interface IPositionedAdornment : IEdgeDockedControl
{
	/// <summary>
	/// Receives both the tooltip request arguments and the editor line, so placement can use either
	/// of them.
	/// </summary>
	void Arrange(TooltipRequestedEventArgs args, IEditorLine line);
}

public interface IScrollMarkSource
{
	int Generation { get; }
	/// <summary>
	/// Takes a window of lineCount lines starting at firstLine plus a theme, and returns
	/// OverlaySegment values for that window.
	/// </summary>
	OverlaySegment[] GetScrollMarks(int firstLine, int lineCount, Dravidor.GUI.Portable.AdvancedEditor.ScrollBarTheme theme);
}

public interface ILayoutPassProvider
{
	ILineLayoutBuilder BeginLayoutPass(IEditorRenderContext context);
}

public interface ILayoutPassListener
{
	void OnLayoutPassCompleted(IRenderedDocument document);
}

public interface IPresenterHost : ILineLayoutElement
{
	RenderOnceVisual Context { get; }
}

public interface IRemovableAdornment : ILineLayoutElement
{
	UIElement Control { get; }
	void OnRemovedFromEditor();
}

internal interface IInlineLayoutHost : LayoutDestination
{
	bool TryAttach(IInlineElementLayout layout);
	/// <summary>
	/// Takes a nullable index, so null is a separate case from any wrap position.
	/// </summary>
	void SetWrapIndex(int? index);
}

internal interface IInlineElementLayout : ModelData
{
	/// <summary>
	/// LastLayoutGeneration, InlineX, SubLineIfWrapped and InlineWidth are all settable ints, so
	/// layout code writes them back onto the layout object itself.
	/// </summary>
	int LastLayoutGeneration { get; set; }
	ILineLayoutElement Presenter { get; }
	/// <summary>
	/// Attaching and DetachFromElement form a pair, and the attach call returns a bool result.
	/// </summary>
	bool EnsureIsAttachedToDestination();
	bool IsBroken { get; }
	int InlineX { get; set; }
	int SubLineIfWrapped { get; set; }
	int InlineWidth { get; set; }
	void DetachFromElement();
}

internal interface IPositioned
{
	Vector Offset { get; }
	Size Extent { get; }
}

internal interface IColumnMetrics
{
	double GetColumnOffset(int column);
	int GetColumnIndex(double offset);
	int ColumnCount { get; }
}

public interface IElementFactory
{
	UIElement CreateElement(ElementSpec spec);
}

public interface IElementRegistrar
{
	void Register(IElementFactory factory);
}

public interface ILineRenderContext
{
	IEditorLine Line { get; }
	DisplayKind ViewMode { get; }
	LayoutDestination InteractiveControlsLayer { get; }
	LayoutDestination BelowSelectionHighlightLayer { get; }
	LayoutDestination DebuggerHighlightsLayer { get; }
	LayoutDestination SelectionHighlightLayer { get; }
	LayoutDestination StaticOverlayLayer { get; }
	Rect InlineAreaRelativeToLine { get; }
	Rect EntireAreaRelativeToLine { get; }
	Rect NonWhitespaceTextAreaRelativeToLine { get; }
	WrappedLineInfo SubLines { get; }
	/// <summary>
	/// Takes a subLine index with the position, so each row of a wrapped line can be addressed
	/// separately.
	/// </summary>
	LinePosition StructuredPositionToPixels(IModelHolder position, int subLine);
	IEditorLayoutInvalidator Rebuilder { get; }
}

public interface ILayoutAdjuster
{
	void PerformFinalAdjustments(ILineRenderContext context);
}

public interface IRenderedDocument
{
	ISessionBase Document { get; }
	IInlineTextLine[] RenderedLines { get; }
}

public interface IObservableSuggestionSource : IAutoCompleteSource, INotifyPropertyChanged
{
	event EventHandler<SuggestionUpdateArgs> SuggestionsChanged;
}

public interface IAttributeMerger<T1>
{
	OverlayBlockStyle GetAttributesForType(T1 value);
	/// <summary>
	/// CombineValues merges two T1 values into one, while GetAttributesForType turns a single value
	/// into an OverlayBlockStyle.
	/// </summary>
	T1 CombineValues(T1 first, T1 second);
}
