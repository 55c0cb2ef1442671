/*
 * Declares contracts shared across the MeldeTia libraries and a Dravidor command namespace:
 * virtual path elements, presentable setting nodes, running tasks, text and path options, keyboard
 * modifiers, and two COM interfaces for a native regular-expression engine. Almost all of the
 * types are interfaces or enums with no code. The flags enums combine bit values. The COM
 * interfaces fix their layout and marshaling through attributes, so member order and parameter
 * attributes matter there.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace MeldeTia
{
	public interface IVirtualItemWithChildren
	{
		IEnumerable<IVirtualPathElement> DirectChildren { get; }
	}

	public interface IVirtualPathElement
	{
		VirtualFolder Parent { get; }
		string NameOnly { get; }
		/// <summary>
		/// Its parameters have the same types as the Parent and NameOnly properties: a folder and a
		/// string name.
		/// </summary>
		void OnAttachedToParent(VirtualFolder parent, string name);
	}

	[MeldeTia.Settings.IconEnum("Status", 16)]
	public enum StatusReportType
	{
		None = 0,
		Progress = 1,
		Info = 2,
		Warning = 3,
		Error = 4,
		Hint = 5,
		Checkmark = 6,
	}
}

namespace MeldeTia.Settings
{
	using MeldeTia.Trees.Presentable;

	public interface IBoundSettingNode
	{
		string Name { get; }
	}

	public interface IObservableSettingsChunk
	{
		ReflectedSettingChunkWrapper Chunk { get; }
		string RegisteredPath { get; }
		void OnEditedByUser();
	}

	public interface IPresentableEnumSetting : ISettingBase, IBoundSettingNode, IPresentableSettingNode, IPresentableTreeNodeWithHighlightBlocks, IFlatTreeNode, ITreeRow
	{
		DisplayPair[] Values { get; }
		DisplayPair SelectedValue { get; set; }
	}

	public interface IPresentableEnumSettingWithCustomText : IPresentableEnumSetting, ISettingBase, IBoundSettingNode, IPresentableSettingNode, IPresentableTreeNodeWithHighlightBlocks, IFlatTreeNode, ITreeRow
	{
		string TextValue { get; set; }
	}

	public interface IPresentableListSetting : ISettingValueNode<string[]>, ISettingBase, IBoundSettingNode, IPresentableSettingNode, IPresentableTreeNodeWithHighlightBlocks, IFlatTreeNode, ITreeRow
	{
		string ValueAsString { get; set; }
	}

	public interface IPresentableSettingNode : IPresentableTreeNodeWithHighlightBlocks, IFlatTreeNode, ITreeRow
	{
		bool IsBold { get; }
		bool IsReadOnly { get; }
	}

	public enum YesNoAsk
	{
		Ask = 0,
		Yes = 1,
		No = 2,
	}
}

namespace MeldeTia.Tasks
{
	public interface IRunningTask : INotifyPropertyChanged
	{
		bool IsRunning { get; }
		StatusMessage StatusMessage { get; }
		void Cancel();
		bool TryWait(int timeout);
	}
}

namespace MeldeTia.Text
{
	public enum CSVSeparatorType
	{
		Auto = 0,
		Comma = 1,
		Semicolon = 2,
	}

	public interface ISettingTreeValueFormatter
	{
		string NodeValueToString(MeldeTia.Settings.IBoundSettingNode node);
		void TrySetNodeValue(MeldeTia.Settings.IBoundSettingNode node, string value);
	}

	public enum IndentationMode
	{
		Tabs = 0,
		Spaces = 1,
	}
}

namespace MeldeTia.Tools
{
	[Flags]
	public enum PathSemanticsFlags
	{
		None = 0,
		PreferBackwardSlashes = 1,
		PreferPlatformSlash = 2,
		DetectSlashTypeFromInputs = 4,
		CaseSensitiveUnixPaths = 8,
		/// <summary>
		/// Default is 6, the bits of PreferPlatformSlash (2) and DetectSlashTypeFromInputs (4).
		/// Neither the backslash preference nor case sensitivity is set.
		/// </summary>
		Default = 6,
	}

	/// <summary>
	/// The constraint means only EventArgs and its subclasses can serve as the argument type.
	/// </summary>
	public delegate void TypedEventHandler<TSender, TArgs>(TSender sender, TArgs args) where TArgs : EventArgs;
}

namespace MeldeTia.Trees.Presentable
{
	public interface IEditableTreeNode : IFlatTreeNode, ITreeRow
	{
		string RenameLabel { get; set; }
		bool IsRenaming { get; }
		bool IsUnsaved { get; }
		object Icon { get; }
		TextStyle Container { get; }
		MeldeTia.Text.ColoredTextBlockCollection HighlightBlocks { get; }
		bool? VisibleCheckState { get; set; }
		void Commit();
		void MoveTo(IEditableTreeNode target);
		void BeginRename(AltKind kind);
	}

	public interface IPresentableTreeNodeWithHighlightBlocks : IFlatTreeNode, ITreeRow
	{
		MeldeTia.Text.ColoredTextBlockCollection HighlightBlocks { get; }
	}
}

namespace Dravidor.ObjectSystem
{
	/// <summary>
	/// An object whose commands are found by reflection and run through the command executor.
	/// </summary>
	public interface ISystematicCommandTarget
	{
	}

	public interface ISystematicCommandTargetWithStatus : ISystematicCommandTarget
	{
		event TextWriterAction<ISystematicCommandTargetWithStatus> CommandStatusChanged;
	}
}

namespace Dravidor.ObjectSystem.Keyboard
{
	/// <summary>
	/// ControlOrAlt shares Control's value of 2, so a bit test cannot tell the two apart, and
	/// converting 2 to a name may give either one.
	/// </summary>
	[Flags]
	public enum PortableKeyModifiers
	{
		None = 0,
		Alt = 1,
		Control = 2,
		Shift = 4,
		Meta = 8,
		/// <summary>
		/// The modifier that toggles items in a multi-selection list; on Windows it is Control.
		/// </summary>
		ControlOrAlt = Control,
	}
}

namespace MeldeTia
{
	/// <summary>
	/// With InterfaceIsIUnknown, the members map to vtable slots after the three IUnknown methods
	/// in declaration order. Reordering them changes which native method each call reaches.
	/// </summary>
	[Guid("9B79C231-5877-4AF5-87A9-94F487F80CC4")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface INativeRegex
	{
		int GroupCount { get; }

		/// <summary>
		/// The I1 return marshals bool as a single byte, and LPWStr passes the text as a
		/// null-terminated UTF-16 string.
		/// </summary>
		[return: MarshalAs(UnmanagedType.I1)]
		bool IsMatch([MarshalAs(UnmanagedType.LPWStr)] string text);

		/// <summary>
		/// SizeParamIndex = 2 ties the length of groups to groupCount, the third parameter,
		/// counting text as 0. [Out] copies the filled groups back to the caller.
		/// </summary>
		[return: MarshalAs(UnmanagedType.I1)]
		bool Match([MarshalAs(UnmanagedType.LPWStr)] string text, [Out] [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] BasicRegexGroup[] groups, int groupCount);
	}

	[Guid("B9104CE1-0050-4FBD-AA14-9A46BA36C40C")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface INativeRegexEngine
	{
		/// <summary>
		/// The flags travel as a 32-bit integer.
		/// </summary>
		INativeRegex CreateRegexObject([MarshalAs(UnmanagedType.LPWStr)] string pattern, [MarshalAs(UnmanagedType.I4)] SaveFlags flags);
	}
}
