using System;
using System.ComponentModel;
using System.Xml.Serialization;
using ZalmeZa.Tools;
using ZalmeZa.Editor.Coordinates;
using System.Windows;
using MeldeTia.Settings;
using Dravidor.ObjectSystem.Keyboard;
using EditCoords = ZalmeZa.Editor.Coordinates.SourceCoordinates;
using System.CodeDom.Compiler;
using System.Security.Cryptography;
using ZalmeZa.Editor;
using Dravidor.ObjectSystem;
using ZalmeZa.GUI;
using MeldeTia;
using ZalmeZa.SymbolIndexes;

namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// Bit flags; values must stay distinct powers of two to combine.
	/// </summary>
	[Flags]
	public enum VisitableNameFlags
	{
		None = 0,
		/// <summary>
		/// This flag determines if all items with a given name should be grouped by their node type.
		/// Use this flag for functions and polymorphic methods.
		/// </summary>
		IsFunction = 1,
		/// <summary>
		/// This flag determines if items with a given name should be always visible as is, even if the GUI feature suggests otherwise.
		/// </summary>
		NodeTypeAlwaysVisible = 2,
		/// <summary>
		/// The disambiguation is shown greyed out beside the name.
		/// </summary>
		DisambiguationGreyedOutInSquirrel = 4,
	}

	public enum ActionableReferenceKind : int
	{
		Unknown, Error, Warning
	}

	/// <summary>
	/// Limits applied when trimming code; SnippetSizeLimit caps the snippet size.
	/// </summary>
	public struct CodeTrimmingSettings
	{
		public string[] IgnoredDirectories;
		public string[] IgnoredSymbolSpecifiers;
		public int SnippetSizeLimit;
		public bool IgnoreSymbolsFromSystemDirectories;
	}

	public interface IReconstructedSemanticOutline
	{
		ISemanticOutlineNode[] TopLevelNodes { get; }
		ISemanticOutlineParser Parser { get;  }

		string AILanguageHint { get; }
	}

	/// <summary>
	/// One node of a semantic outline tree, with its ranges, flags and children.
	/// </summary>
	public interface ISemanticOutlineNode
	{
		Enum Icon { get; }
		SemanticOutlineNodeFlags Flags { get; }
		LocalVisitableNodeName Name { get; }
		SourceRange EntireRange { get; }
		SourceCoordinates PrimaryLocation { get; }

		/// <summary>
		/// Each call creates a new scope editor for this node.
		/// </summary>
		IQuoteFormatter CreateScopeEditor();

		/// <summary>Returns the child items of this node. They will form a subcontrol tree (or flat list) of items that belong to this node.</summary>
		ISemanticOutlineNode[] ChildNodes { get; }

		/// <summary>Used by the symbol index engine.</summary>
		bool ComputeIndexableName(ref SymbolPath group);

		/// <summary>Returns the index type for this node or None.</summary>
		IndexableNameSubtype FilterableKind { get; }

		/// <summary>
		/// Builds a quote of this node's code using the given color scheme.
		/// </summary>
		ExportSnippet BuildQuote(ColorScheme ctx);
	}
}
