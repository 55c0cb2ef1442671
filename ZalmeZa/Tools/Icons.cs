/*
 * Declares icon and highlight enums for symbols, debug artifacts, reference search results and
 * diff text. Three of them carry IconEnum with a group path and 16, while CommonVectorGlyph,
 * CodeReferenceHighlightKind, DiffTextKind and TextHighlightKind have no attribute.
 */
using MeldeTia.Settings;
using System;
using System.Collections.Generic;

namespace ZalmeZa.Tools
{
	public enum CommonVectorGlyph
	{
		None, Edit, Glasses, Robot, Lightning, Steps,Checkmark, Error
	}

	[IconEnum("Debug/Artifacts", 16)]
	public enum DebugArtifactIcon
	{
		None, Thread, Timer, Edit, Graph, Queue, Flag, Heap, Block, EmptyBlock, Stack,
		Treeview, Class, Structure, Struct, Enumeration, Union, Concept, Delegate, EnumItem, Register
	}

	[IconEnum("Symbols/Common", 16)]
	public enum GeneralizedSymbolType
	{
		None,
		Template,
		Field,
		LocalVariable,
		FunctionArgument,
		Method,
		Type,
		Typedef,
		Constant,
		Namespace,
		Include,
		PreprocessorMacro,
		CodeBlock,
		Comment,
		Brace,
		Module,
		TextFile,
		Reference,
		Event,
		Unknown,
		VGDBFunctionOrVariable,
		VGDBMethod,
		Function,
		Variable,
		Property,
	}

	public enum CodeReferenceHighlightKind
	{
		None, Normal, Write, Macro, MacroWrite, InactiveText
	}

	/// <summary>
	/// Normal is zero, so diff text without a mark defaults to it.
	/// </summary>
	public enum DiffTextKind
	{
		Normal, New, Removed
	}

	[IconEnum("Symbols/References", 16)]
	public enum SymbolFindResultIcon
	{
		None, Write, Declaration, Call, Sizeof, AddressOf, TypeConversion, VariableDeclaration, Size, Macro, Unknown,
	}

	public enum TextHighlightKind
	{
		None, Normal
	}
}
