using MeldeTia.Settings;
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


	public enum ListType
	{
		String,
		Variable,
		File,
		Folder,
		/// <summary>
		/// Pairs with IExpandableListEditorFolderWithRelFlagItem and its RequestRelativePaths flag.
		/// </summary>
		FolderWithRelFlag,
		StringWithFlag,
		StringWithOptionalMinus,
		/// <summary>
		/// Escape value for lists edited with an editor outside these kinds.
		/// </summary>
		Custom,
	}

	public enum SimpleNumberEditorFormat
	{
		Decimal,
		/// <summary>
		/// Shows the number in hexadecimal with a prefix.
		/// </summary>
		HexWithPrefix,
		Suffixed,
	}
}
