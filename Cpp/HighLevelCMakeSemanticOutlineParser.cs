/*
 * Turns a flat list of parsed CMake commands into an outline. A function or macro command paired
 * with its matching end command becomes a single FunctionOutlineNode spanning both, and every
 * other command becomes a PlainOutlineNode. For indexing, each node becomes a named range, except
 * that nodes on a single line yield a default value.
 */
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.SymbolIndexes;
using ZalmeZa.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

internal abstract class SemanticOutlineNodeBase : ISemanticOutlineNode
{
	private readonly LocalVisitableNodeName _Name;
	private readonly SourceRange _Range;
	private readonly SourceCoordinates _Location;
	private readonly ISemanticOutlineNode[] _ChildNodes;
	private readonly SemanticOutlineNodeFlags _Flags;
	private readonly Enum _Icon;

	public SemanticOutlineNodeBase(LocalVisitableNodeName name, SourceRange range, SourceCoordinates location, Enum icon)
	{
		_Name = name;
		_Range = range;
		_Location = location;
		_Icon = icon;
		// Child nodes are never set, so the outline stays one level deep.
		_ChildNodes = null;
		_Flags = SemanticOutlineNodeFlags.CanAutoSelectFromRange;
	}

	public LocalVisitableNodeName Name => _Name;

	public SourceRange EntireRange => _Range;

	public SourceCoordinates PrimaryLocation => _Location;

	public ISemanticOutlineNode[] ChildNodes => _ChildNodes;

	public SemanticOutlineNodeFlags Flags => _Flags;

	public Enum Icon => _Icon;

	public ExportSnippet BuildQuote(ColorScheme context)
	{
		return default(ExportSnippet);
	}

	public ISemanticOutlineNode[] GetChildNodes()
	{
		return null;
	}

	public IQuoteFormatter CreateScopeEditor()
	{
		return null;
	}

	public bool ComputeIndexableName(ref SymbolPath builder)
	{
		return false;
	}

	/// <summary>
	/// A range that stays on one line yields default(IndexableName). Otherwise the node name's
	/// string form is used as both the name and the display name.
	/// </summary>
	public virtual IndexableName ToIndexableName()
	{
		if (EntireRange.IsSameLine)
			return default(IndexableName);

		return new IndexableName { Range = EntireRange, Name = Name.ToString(), DisplayName = Name.ToString() };
	}

	public IndexableNameSubtype FilterableKind => default(IndexableNameSubtype);
}

internal class CMakeReconstructedOutline : IReconstructedSemanticOutline, IVersionedOutline, IOutlineSnapshot
{
	private readonly int _Version;
	private readonly ISemanticOutlineParser _Parser;
	private readonly SemanticOutlineNodeBase[] _Nodes;

	public ISemanticOutlineNode[] TopLevelNodes => _Nodes;

	public CMakeReconstructedOutline(IEnumerable<CMakeNode.CommandNode> statements, int version, ISemanticOutlineParser parser)
	{
		_Version = version;
		_Parser = parser;
		var allStatements = statements.ToArray();
		var nodes = new List<SemanticOutlineNodeBase>();
		// Moving i to the end command skips the body, so commands inside a function are not listed
		// separately. For example, function(foo) at 0 and endfunction(foo) at 3 give one node, and
		// the loop resumes at 4. Without a matching end, the definition becomes a plain node and
		// its body commands follow one by one.
		for (int i = 0; i < allStatements.Length; i++)
		{
			var statement = allStatements[i];
			// Name comparison ignores case, so "FUNCTION" is also a definition. The end-name
			// argument is likewise compared without regard to case.
			if (string.Equals(statement.Name, "function", StringComparison.OrdinalIgnoreCase) || string.Equals(statement.Name, "macro", StringComparison.OrdinalIgnoreCase))
			{
				// The function name is the first argument's text, or null when there are no
				// arguments.
				string name = statement.Children.FirstOrDefault()?.ValueText;
				int end = FindMatchingEnd(allStatements, i, name);
				if (end != -1)
				{
					nodes.Add(new FunctionOutlineNode(name, statement, allStatements[end]));
					i = end;
					continue;
				}
			}

			nodes.Add(new PlainOutlineNode(statement));
		}

		_Nodes = nodes.ToArray();
	}

	private static int FindMatchingEnd(CMakeNode.CommandNode[] statements, int start, string name)
	{
		// The end name follows the definition's own spelling, so "MACRO" gives "endMACRO".
		// Matching ignores case.
		string endName = "end" + statements[start].Name;
		for (int i = start + 1; i < statements.Length; i++)
		{
			var statement = statements[i];
			if (string.Equals(statement.Name, endName, StringComparison.OrdinalIgnoreCase))
			{
				string endArgument = statement.Children.FirstOrDefault()?.ValueText;
				// An end command with no argument closes any definition. The first qualifying end
				// wins, and no count of nested definitions is kept.
				if (endArgument == null || string.Equals(endArgument, name, StringComparison.OrdinalIgnoreCase))
					return i;
			}
		}

		return -1;
	}

	public int Version => _Version;

	int IOutlineSnapshot.NodeCount => _Version;

	public ISemanticOutlineParser Parser => _Parser;

	public string AILanguageHint => "cmake";

	public IndexableName[] ToIndexableNames()
	{
		// Converts each node and keeps only the entries for which IsValid returns true.
		return _Nodes?.ArraySelect(n => n.ToIndexableName())?.Where(n => n.IsValid()).ToArray();
	}
}

internal class PlainOutlineNode : SemanticOutlineNodeBase
{
	private readonly CMakeNode.CommandNode _Statement;

	/// <summary>
	/// Names the node "command" plus the command name, and uses the command's span as the range and
	/// its start as the location.
	/// </summary>
	public PlainOutlineNode(CMakeNode.CommandNode statement)
		: base(new LocalVisitableNodeName("command", statement.Name), statement.Span, statement.Span.InclusiveStart, GeneralizedSymbolType.CodeBlock)
	{
		_Statement = statement;
	}

	/// <summary>
	/// Uses the raw command name instead of the composite node name; single-line commands still
	/// yield a default value.
	/// </summary>
	public override IndexableName ToIndexableName()
	{
		if (EntireRange.IsSameLine)
			return default(IndexableName);

		return new IndexableName { Range = EntireRange, Name = _Statement.Name, DisplayName = _Statement.Name };
	}
}

internal class FunctionOutlineNode : SemanticOutlineNodeBase
{
	/// <summary>
	/// The command that opens the function or macro. The end command is used only to build the
	/// range.
	/// </summary>
	public readonly CMakeNode.CommandNode Definition;

	/// <summary>
	/// Spans from the definition to the end of its matching end command.
	/// </summary>
	public FunctionOutlineNode(string name, CMakeNode.CommandNode definition, CMakeNode.CommandNode end)
		: base(new LocalVisitableNodeName(definition.Name, name, VisitableNameFlags.IsFunction), new SourceRange(definition.Span.InclusiveStart, end.Span.ExclusiveEnd), definition.Span.InclusiveStart, GeneralizedSymbolType.Method)
	{
		Definition = definition;
	}
}
