/*
 * Declares the item contracts an expandable list editor works with, plus enums for the list type
 * and simple number formatting. Every item contract extends IEditingState; all except the
 * key-value and custom items also extend IEditableText, and the two flagged string items add
 * IFlaggedEditable.
 */
using System;

namespace Dravidor.GUI.Portable.FilesAndLists
{
	public interface IExpandableListEditorFolderWithRelFlagItem : IEditableText, IEditingState
	{
		bool RequestRelativePaths { get; set; }
	}

	public interface IExpandableListEditorKeyValueItem : IEditingState
	{
		string Key { get; set; }
		string Value { get; set; }
	}

	public interface IExpandableListEditorPlainStringItem : IEditableText, IEditingState
	{
	}

	public interface IExpandableListEditorFileItem : IEditableText, IEditingState
	{
	}

	public interface IExpandableListEditorFolderItem : IEditableText, IEditingState
	{
	}

	public interface IExpandableListEditorStringWithFlagItem : IFlaggedEditable, IEditableText, IEditingState
	{
	}

	public interface IExpandableListEditorStringWithOptionalMinusItem : IFlaggedEditable, IEditableText, IEditingState
	{
	}

	/// <summary>
	/// An item of a Custom list; the editor leaves its editing to the list's own handler.
	/// </summary>
	public interface ICustomItem : IEditingState
	{
	}


	/// <summary>
	/// String is the zero value, so an unset ListType reads as String.
	/// </summary>
	public enum ListType
	{
		String,
		Variable,
		File,
		Folder,
		FolderWithRelFlag,
		StringWithFlag,
		StringWithOptionalMinus,
		Custom,
	}

	/// <summary>
	/// Decimal is the zero value and so the default format.
	/// </summary>
	public enum SimpleNumberEditorFormat
	{
		Decimal,
		HexWithPrefix,
		Suffixed,
	}
}
