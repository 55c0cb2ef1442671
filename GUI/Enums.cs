/*
 * Plain enums, constants and small structs shared across the GUI code. Two enums carry [Flags] and
 * use distinct bits so their values combine with |, while the rest are exclusive choices numbered
 * from zero.
 */
using System;

public enum SuggestionTrigger
{
	None = 0,
	Typed = 1,
	Navigated = 2,
	Accepted = 3,
	Dismissed = 4,
}

/// <summary>
/// Each value is a distinct power of two, so Required | Observable is 9 and each option can be
/// tested on its own.
/// </summary>
[Flags]
public enum PropertyOptions
{
	None = 0,
	Required = 1,
	Persistent = 2,
	Cached = 4,
	Observable = 8,
}

/// <summary>
/// Three plain int fields that say where a text change happened and how many characters were added
/// and removed there.
/// </summary>
public struct TextChangeTriple
{
	public int Offset;
	public int AddedLength;
	public int RemovedLength;
}

public struct SuggestionResult
{
	public SuggestionTrigger Trigger;
	public int CaretOffset;
	public bool Handled;
}

public enum VisibilityState
{
	Hidden = 0,
	Shown = 1,
}

public enum LayoutMode
{
	Unset = 0,
	Auto = 1,
	Fixed = 2,
	Stretch = 3,
	Wrap = 4,
}

public enum ActivationState
{
	Inactive = 0,
	Active = 1,
}

public enum EditOperation
{
	None = 0,
	Insert = 1,
	Delete = 2,
	Replace = 3,
	Cut = 4,
	Copy = 5,
	Paste = 6,
	Undo = 7,
}

public enum LetterPositioningMode
{
	KeepSelection = 0,
	CaretAtEnd = 1,
	SelectAll = 2,
}

/// <summary>
/// Flags, so FallBackToSetValue | FallBackToDataContext is 3.
/// </summary>
[Flags]
public enum BindingWriteFlags
{
	None = 0,
	FallBackToSetValue = 1,
	FallBackToDataContext = 2,
}

public enum ExpansionState
{
	Collapsed = 0,
	Expanded = 1,
}

public enum PagePreparationMode
{
	Document = 0,
	Selection = 1,
	Project = 2,
	File = 3,
}

public enum ClickedButtonAction
{
	OtherButton = 0,
	LeftPressed = 1,
	LeftReleased = 2,
	RightPressed = 3,
	RightReleased = 4,
	MiddlePressed = 5,
	MiddleReleased = 6,
}

public enum SortDirection
{
	Ascending = 0,
	Descending = 1,
}

public enum WrapMode
{
	NoWrap = 0,
	Wrap = 1,
	/// <summary>
	/// The path kinds that ExpandableListEditor asks an IPathTransformer for (PathResolutionEventArgs.PathKind).
	/// </summary>
	NameOnly = 2,
	FullPath = 3,
}

/// <summary>
/// A const value is copied into each call site at compile time, so changing it requires rebuilding
/// the code that uses it.
/// </summary>
public static class ViewDefaults
{
	public const int DefaultIndex = 0;
}

public static class RenderDefaults
{
	/// <summary>
	/// Also a const, so the same rebuild rule applies; the d suffix makes the value a double.
	/// </summary>
	public const double DefaultWidth = 120d;
}

public struct IndexHolder
{
	public int Index;
}

public enum FocusState
{
	Unfocused = 0,
	Focused = 1,
}

public enum Side
{
	Left = 0,
	Right = 1,
}

public enum CaretMotion
{
	None = 0,
	Left = 1,
	Right = 2,
	Up = 3,
	Down = 4,
	Home = 5,
}
