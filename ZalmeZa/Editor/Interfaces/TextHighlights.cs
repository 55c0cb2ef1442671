/*
 * Defines the enums and small interfaces that describe line status marks, highlights, diff
 * overlays, scroll bar tags and clickable annotation links in the editor. Each enum here starts
 * with None, so a zero-initialized value means no mark. Annotation elements share
 * IUniversalCodeAnnotationElement, with a text variant and a glyph variant, and a clickable link
 * groups several of them behind one HandleClick call that receives the held key modifiers.
 */
using ZalmeZa.SymbolIndexes;
using System.ComponentModel;

namespace ZalmeZa.Editor.Interfaces
{
	public enum TextLineStatusKind
	{
		None, RecentlyEdited, Unsaved, Uncommitted
	}

	public enum AdvancedTextHighlightKind
	{
		None,
		SearchMatch,
		NewLine,
		NewBlock,
		RemovedLine,
		RemovedBlock,
		ReplacedLine,
		ReplacedBlock,
		MovedLine,
		MovedBlock,
		ScopePreview,
		SecondaryScopePreview,
		HighlightedReference
	}

	public enum DiffLineStatus
	{
		None,
		Added,
		Removed,
		IndentationIncreased,
		IndentationDecreased,
		Multiple
	}

	public enum DiffLineOverlayType
	{
		None,
		Added,
		Removed,
		AddedElements,
		RemovedElements,
		ReplacedElements,
		Mixed,
		Conflict,
		ThisLineChanged,
		FollowingLineChanged,
		PreviousLineChanged
	}

	public interface IClickableCodeAnnotationLink
	{
		IUniversalCodeAnnotationElement[] Elements { get; }
		void HandleClick(Dravidor.ObjectSystem.Keyboard.PortableKeyModifiers mods);
	}

	public interface IClickableCodeAnnotationLinkWithHighlightHiding
	{
		bool HideHighlight { get; }
	}

	public interface ITextBasedCodeAnnotationElement : IUniversalCodeAnnotationElement
	{
		string Text { get; }
	}

	public interface IGlyphAnnotationElement : IUniversalCodeAnnotationElement
	{
		object Glyph { get; }
	}

	public enum ScrollBarTagType
	{
		None, SearchMatch, Error, Warning
	}

	/// <summary>
	/// IsChecked is settable and the type raises PropertyChanged, so a bound view can follow the
	/// toggle state.
	/// </summary>
	public interface INavigationBarToggleButton : INotifyPropertyChanged, INavigationBarAttachment
	{
		object Icon { get; }
		bool IsChecked { get; set; }
		string ToolTip { get; }
	}

	public enum HexElementStatus
	{
		None, Edited
	}
}
